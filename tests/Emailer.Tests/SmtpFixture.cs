/*
 * An in-process SMTP server for the tests, listening on two loopback ports taken from FreePort: a
 * plain one that allows AUTH LOGIN and one that offers STARTTLS. The constructor writes the public
 * certificate as PEM into a temporary Folder, which tests also use as the tool's working
 * directory. Store appends each accepted message to Messages, and the authenticator accepts any
 * login and appends it to Logins. Dispose stops the server and deletes the folder.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace SyroNor.Utils.Emailer.Tests
{
    /// <summary>A message as the server received it: the parsed message, its envelope recipients and whether the session was secured.</summary>
    public record Received(MimeMessage Message, string[] Recipients, bool Secure);

    /// <summary>
    /// Runs the real SMTP server of the SmtpServer package on loopback: one plain port that allows
    /// AUTH LOGIN, and one that offers STARTTLS with a self-signed certificate for localhost.
    /// </summary>
    public sealed class SmtpFixture : IDisposable
    {
        /// <summary>
        /// Passed to StartAsync and cancelled in Dispose.
        /// </summary>
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly SmtpServer.SmtpServer server;

        public ConcurrentQueue<Received> Messages { get; } = new ConcurrentQueue<Received>();
        public ConcurrentQueue<string> Logins { get; } = new ConcurrentQueue<string>();
        /// <summary>
        /// Both ports are chosen when the fixture is built, before the server binds them in the
        /// constructor.
        /// </summary>
        public int PlainPort { get; } = FreePort();
        public int TlsPort { get; } = FreePort();
        public string Folder { get; } = Directory.CreateTempSubdirectory("emailer").FullName;
        public string CertificateFile => Path.Combine(Folder, "localhost.pem");

        public SmtpFixture()
        {
            // Both the CN and the DNS alternative name are localhost, so a client connecting to
            // localhost finds a matching name. The certificate is valid from one day ago to one
            // day ahead.
            var request = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            // Only the public certificate is written out; the private key stays in the certificate
            // object that the TLS endpoint uses.
            File.WriteAllText(CertificateFile, certificate.ExportCertificatePem());

            ISmtpServerOptions options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, PlainPort)).AllowUnsecureAuthentication(true))
                .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, TlsPort)).Certificate(certificate))
                .Build();
            var services = new ServiceProvider();
            services.Add(new Store(Messages));
            // Accepts every user name and password and records them as user:password, with the
            // user name exactly as the client sent it.
            services.Add(new DelegatingUserAuthenticator((user, password) => { Logins.Enqueue(user + ":" + password); return true; }));
            server = new SmtpServer.SmtpServer(options, services);
            // The start task is discarded, so the constructor returns without waiting; the server
            // runs until the token is cancelled.
            _ = server.StartAsync(stop.Token);
        }

        private static int FreePort()
        {
            // Binding to port 0 makes the system assign a free port, which is read back and then
            // released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            server.Shutdown();
            stop.Cancel();
            Directory.Delete(Folder, true);
        }

        /// <summary>Keeps each message that arrives.</summary>
        private sealed class Store(ConcurrentQueue<Received> messages) : MessageStore
        {
            public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                // Copies the received bytes into memory and parses them with MimeKit.
                var message = MimeMessage.Load(new MemoryStream(buffer.ToArray()));
                // Recipients come from the envelope, not the headers, so Bcc addresses show up.
                // IsSecure records whether STARTTLS secured the session.
                messages.Enqueue(new Received(message, transaction.To.Select(m => m.AsAddress()).ToArray(), context.Pipe.IsSecure));
                return Task.FromResult(SmtpResponse.Ok);
            }
        }
    }
}
