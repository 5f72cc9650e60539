/*
 * End-to-end tests that start the built Emailer binary inside util-linux script, so the tool sees
 * a terminal, then type keys on its input and check the exit code and everything the terminal
 * showed. Start builds that process, Finish types the keys and collects the result, and Run chains
 * the two. Each test then checks what the shared SmtpFixture recorded in its Messages and Logins
 * queues. The constructor empties both queues, because xUnit builds a new test class instance for
 * each test but keeps one fixture for the whole class. The final test calls ArgumentsParser.Parse
 * directly, without starting a process.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MimeKit;
using Xunit;

namespace SyroNor.Utils.Emailer.Tests
{
    /// <summary>Runs the built tool as a process under a terminal (util-linux script) against a real SMTP server.</summary>
    public class EmailerTests : IClassFixture<SmtpFixture>
    {
        private readonly SmtpFixture server;

        public EmailerTests(SmtpFixture server)
        {
            this.server = server;
            server.Messages.Clear();
            server.Logins.Clear();
        }

        /// <summary>
        /// Builds the switches for a valid send to the fixture on the given port, with the extra
        /// switches after them; for example, Mail(port, "/body:Hi") yields five arguments.
        /// </summary>
        private static string[] Mail(int port, params string[] switches) =>
            new[] { "/server:localhost", "/port:" + port, "/from:me@example.com", "/to:a@example.com" }.Concat(switches).ToArray();

        private Process Start(params string[] switches)
        {
            // Wraps each argument in single quotes for the shell and turns an embedded quote into
            // '\'' (close, escaped quote, reopen), so it's becomes 'it'\''s' and reaches the tool
            // unchanged.
            string command = string.Join(" ", switches.Prepend(Path.Combine(AppContext.BaseDirectory, "Emailer")).Select(s => "'" + s.Replace("'", "'\\''") + "'"));
            // The working directory is the fixture folder, so relative paths such as
            // mail/body.html resolve against files the tests write there.
            var info = new ProcessStartInfo("script") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = server.Folder };
            // -q keeps script quiet, -e makes it exit with the child's code, and -c gives the
            // command to run.
            info.ArgumentList.Add("-qec");
            info.ArgumentList.Add(command);
            // The typescript goes to /dev/null, so no log file is written.
            info.ArgumentList.Add("/dev/null");
            info.Environment["TERM"] = "xterm";
            // Points the child's TLS certificate lookup at the fixture's self-signed localhost
            // certificate.
            info.Environment["SSL_CERT_FILE"] = server.CertificateFile;
            return Process.Start(info);
        }

        private static (int Code, string Output) Finish(Process process, string keys)
        {
            // Reading starts before the keys are written and before the wait, so a full output
            // pipe cannot stall the child while the test waits for it to exit.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            process.StandardInput.Write(keys);
            // Closing input marks the end of the typed keys.
            process.StandardInput.Close();
            // Bounds a hung run at 60 seconds and kills the whole tree, both script and the tool.
            // The wait with no timeout that follows makes sure the exit code is set before it is
            // read.
            if (!process.WaitForExit(60_000))
                process.Kill(true);
            process.WaitForExit();
            return (process.ExitCode, output.Result);
        }

        private (int Code, string Output) Run(string keys, params string[] switches)
        {
            using Process process = Start(switches);
            return Finish(process, keys);
        }

        [Fact]
        public void NoSwitchesPrintsTheUsage()
        {
            // Running with no switches prints the usage text and still exits with 0.
            var (code, output) = Run("");
            Assert.Equal(0, code);
            Assert.Contains("EMAILER [command line options]", output);
            Assert.Contains("[/confirm (Confirm arguments before sending)]", output);
        }

        [Fact]
        public void SwitchErrorsAreAllReportedAndNothingIsSent()
        {
            // The switches break several independent rules at once: /server is missing and /port
            // is not a number. All of the errors must appear in a single run, not just the first
            // one.
            var (code, output) = Run("", "/to:a@example.com", "/from:me@example.com", "/body:Hi", "/file:missing.html", "/username:john",
                "/priority:h", "/attachment:missing.bin", "/port:abc");
            Assert.Equal(1, code);
            foreach (string error in new[] { "Cannot use /body and /file together.", "You must use /username and /password together",
                "Unknown value provided for /priority (h), use High, Low or Normal.", "Could not find message file 'missing.html'.",
                "Could not find attachment 'missing.bin'.", "valid number for the /port argument.", "values for mandatory arguments: /server, /to and /from." })
                Assert.Contains(error, output);
            // A send that is otherwise valid must still be refused for a bad priority, and the
            // message echoes the rejected value.
            Assert.Contains("Unknown value provided for /priority (urgent)", Run("", Mail(server.PlainPort, "/priority:urgent")).Output);
            Assert.Empty(server.Messages);
        }

        [Fact]
        public void SendsOneMessageToEveryRecipient()
        {
            // /bcc must reach the envelope but not the headers, and /priority:high is expected to
            // appear as MessagePriority.Urgent.
            var (code, output) = Run("", "/server:localhost", "/port:" + server.PlainPort, "/from:me@example.com", "/to:a@example.com;b@example.com",
                "/cc:c@example.com", "/bcc:d@example.com", "/subject:Hello there", "/body:<b>Hi</b> all", "/priority:high");
            Assert.Equal(0, code);
            Assert.Contains("E-mail sent successfully!", output);
            Received received = Assert.Single(server.Messages);
            // The envelope order is not fixed, so the recipients are sorted before comparing.
            Assert.Equal(new[] { "a@example.com", "b@example.com", "c@example.com", "d@example.com" }, received.Recipients.OrderBy(r => r));
            Assert.Equal(new[] { "a@example.com", "b@example.com" }, received.Message.To.Mailboxes.Select(m => m.Address));
            Assert.Equal("c@example.com", Assert.Single(received.Message.Cc.Mailboxes).Address);
            Assert.Equal("Hello there", received.Message.Subject);
            Assert.Equal(MessagePriority.Urgent, received.Message.Priority);
            // The plain-text body is the HTML with its tags stripped: "<b>Hi</b> all" becomes "Hi
            // all".
            Assert.Equal("Hi all", received.Message.TextBody);
            Assert.Equal("<b>Hi</b> all", received.Message.HtmlBody);
        }

        [Fact]
        public void BodyFileEmbedsEachLocalPictureOnce()
        {
            // Creates mail/img under the fixture folder and keeps the path of mail, where the body
            // file goes.
            string folder = Directory.CreateDirectory(Path.Combine(server.Folder, "mail", "img")).Parent.FullName;
            byte[] picture = { 137, 80, 78, 71, 13, 10, 26, 10 };
            File.WriteAllBytes(Path.Combine(folder, "img", "logo.png"), picture);
            // Two local references differ in letter case and quote style, and a third points to
            // http. The expected result maps both local ones to one Content-Id, keeps each quote
            // style, and leaves the remote one alone.
            File.WriteAllText(Path.Combine(folder, "body.html"),
                "<p><img src=\"img/logo.png\"><img src='IMG/LOGO.png'><img src=\"http://example.com/remote.png\"></p>");
            var (code, output) = Run("", Mail(server.PlainPort, "/file:mail/body.html"));
            Assert.Equal(0, code);
            Assert.DoesNotContain("Could not embed image", output);
            MimeMessage message = Assert.Single(server.Messages).Message;
            // Exactly one body part may carry a Content-Id, which proves the repeated picture was
            // embedded only once.
            MimePart linked = Assert.Single(message.BodyParts.OfType<MimePart>(), p => p.ContentId != null);
            Assert.Equal("Emailer_Embedded_Image_0", linked.ContentId);
            var content = new MemoryStream();
            linked.Content.DecodeTo(content);
            Assert.Equal(picture, content.ToArray());
            Assert.Equal("<p><img src=\"cid:Emailer_Embedded_Image_0\"><img src='cid:Emailer_Embedded_Image_0'><img src=\"http://example.com/remote.png\"></p>",
                message.HtmlBody);
        }

        [Fact]
        public void AttachesEveryFile()
        {
            File.WriteAllText(Path.Combine(server.Folder, "notes.txt"), "notes");
            File.WriteAllText(Path.Combine(server.Folder, "run.log"), "log");
            // Attachment paths are separated by ';' and must arrive in the order given.
            var (code, _) = Run("", Mail(server.PlainPort, "/body:See attached", "/attachment:notes.txt;run.log"));
            Assert.Equal(0, code);
            Assert.Equal(new[] { "notes.txt", "run.log" }, Assert.Single(server.Messages).Message.Attachments.OfType<MimePart>().Select(a => a.FileName));
        }

        [Fact]
        public void LogsInAsDomainUserWithThePassword()
        {
            var (code, _) = Run("", Mail(server.PlainPort, "/body:Hi", "/username:john", "/password:secret", "/domain:CORP"));
            Assert.Equal(0, code);
            // The fixture records each login as user:password, so the domain is expected to appear
            // before the user name, joined by a backslash.
            Assert.Equal(@"CORP\john:secret", Assert.Single(server.Logins));
            Assert.Single(server.Messages);
        }

        [Fact]
        public void SslSendsOverASecuredSession()
        {
            // TlsPort offers STARTTLS, and the fixture marks a message as Secure when its session
            // was secured.
            var (code, _) = Run("", Mail(server.TlsPort, "/body:Hi", "/ssl"));
            Assert.Equal(0, code);
            Assert.True(Assert.Single(server.Messages).Secure);
        }

        [Fact]
        public void ConfirmShowsTheDetailsAndSendsOnlyOnYes()
        {
            string[] switches = Mail(server.PlainPort, "/subject:Check", "/body:Hi", "/confirm");
            // The key x is neither yes nor no, so the prompt repeats, which gives two prompts; n
            // then declines with exit code 0 and nothing is sent.
            var (code, output) = Run("xn", switches);
            Assert.Equal(0, code);
            Assert.Contains("Subject: Check", output);
            Assert.Equal(2, Regex.Matches(output, @"\(Y/N\)\?").Count);
            Assert.Empty(server.Messages);
            Assert.Contains("E-mail sent successfully!", Run("y", switches).Output);
            Assert.Single(server.Messages);
        }

        [Fact]
        public void FailedSendPrintsTheErrorInRedWaitsForAKeyAndFails()
        {
            // /ssl against the plain port fails because that endpoint offers no STARTTLS.
            string[] switches = Mail(server.PlainPort, "/body:Hi", "/ssl");
            using Process process = Start(switches);
            // Under a terminal the tool is still running after 3 seconds, because it waits for a
            // key after the error.
            Assert.False(process.WaitForExit(3000));
            var (code, output) = Finish(process, "k");
            Assert.Equal(1, code);
            // The error must follow the red colour code with no other escape sequence in between.
            Assert.Matches(@"\x1b\[31m[^\x1b]*Server does not support secure connections\.", output);
            // With its input redirected, as in a script, it fails at once without waiting.
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Emailer")) { RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (string argument in switches)
                info.ArgumentList.Add(argument);
            using Process redirected = Process.Start(info);
            (code, output) = Finish(redirected, "");
            Assert.Equal(1, code);
            Assert.Contains("Server does not support secure connections.", output);
            Assert.Empty(server.Messages);
        }

        [Fact]
        public void ParserReadsEveryFormOfSwitch()
        {
            // Switches may start with /, - or -- or have no prefix, and may join name and value
            // with : or =; with --c, the value is the next argument. Only the first colon splits a
            // value, so /file:C:\x gives C:\x. Quotes are stripped, a bare switch reads "true",
            // keys come back in lower case, and a repeated key keeps its first value: /a:second is
            // ignored.
            StringDictionary args = ArgumentsParser.Parse(new[] { "/A:v", "-b=v", "--c", "v", "/flag", "/q:\"quoted\"", "/a:second", "/file:C:\\x", "d:C:\\y", "e=v", "/last" });
            Assert.Equal(new[] { "a", "b", "c", "d", "e", "file", "flag", "last", "q" }, args.Keys.Cast<string>().OrderBy(k => k));
            Assert.Equal(new[] { "v", "v", "v", "C:\\y", "v", "C:\\x", "true", "true", "quoted" }, new[] { "a", "b", "c", "d", "e", "file", "flag", "last", "q" }.Select(k => args[k]));
        }
    }
}
