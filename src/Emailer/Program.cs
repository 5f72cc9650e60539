using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using SyroNor.Utils;

namespace SyroNor.Utils.Emailer
{
    /// <summary>
    /// Entry point: parses switches, validates them, optionally asks for confirmation, then sends
    /// one message over SMTP.
    /// </summary>
    internal class Program
    {
        private const string SERVER = "server";
        private const string TO = "to";
        private const string FROM = "from";
        private const string SUBJECT = "subject";
        private const string BODY = "body";
        private const string FILE = "file";
        private const string PORT = "port";
        private const string DOMAIN = "domain";
        private const string USERNAME = "username";
        private const string PASSWORD = "password";
        private const string ATTACHMENT = "attachment";
        private const string CONFIRM = "confirm";
        private const string PRIORITY = "priority";
        private const string SSL = "ssl";
        private const string CC = "cc";
        private const string BCC = "bcc";
        private const char SPLITTER = ';';

        [STAThread]
        private static int Main(string[] arguments)
        {
            // Result
            int result = 0; // 0 = OK, else fail

            // Make default console colors.
            Console.ResetColor();

            // Program name
            Console.Title = "Command Line E-mailer";

            // Write the header and copyright information
            Console.WriteLine("SyroNor.NET - Command Line E-mailer (Copyright 2008-2013)");
            Console.WriteLine("Send e-mail messages from the command prompt.");
            Console.WriteLine("Created by John Smith - www.tools-author.example");
            Console.WriteLine();

            // Start main process
            try
            {
                // Do we have arguments?
                if (arguments.Length == 0)
                    WriteUsage();
                else
                {
                    // Parse arguments
                    StringDictionary args = ArgumentsParser.Parse(arguments);

                    // Validate arguments
                    if (!ValidateArguments(args))
                        result = 1;
                    else if (args.ContainsKey(CONFIRM))
                    {
                        // Declining the confirmation leaves the result at 0, so the exit code does
                        // not tell a cancel from a send.
                        if (WriteConfirmation(args))
                            result = SendEmail(args);
                    }
                    else
                        result = SendEmail(args);
                }
            }
            catch (Exception ex)
            {
                // A failure while sending is rethrown by SendEmail and ends up here; the result
                // becomes 1 and the tool waits for a key when its input is a terminal.
                result = 1;
                Console.WriteLine(ex.Message);
                if (!Console.IsInputRedirected)
                    Console.ReadKey(true);
            }
            finally
            {
                // Reset console colors
                Console.ResetColor();
            }

            // Return result
            return result;
        }

        /// <summary>
        /// Checks the arguments for errors and to make sure all the mandatory value are present.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private static bool ValidateArguments(StringDictionary args)
        {
            // Set console to error color
            Console.ForegroundColor = ConsoleColor.Red;

            // All checks run before returning so that every problem is reported in one pass.
            bool result = true;

            // Validate
            if (args.ContainsKey(BODY) && args.ContainsKey(FILE))
            {
                Console.WriteLine(string.Format("Cannot use /{0} and /{1} together. You must use one or the other.", BODY, FILE));
                result = false;
            }

            if ((args.ContainsKey(USERNAME) && !args.ContainsKey(PASSWORD)) ||
                (args.ContainsKey(PASSWORD) && !args.ContainsKey(USERNAME)))
            {
                Console.WriteLine("You must use /{0} and /{1} together for mail server authentication.", USERNAME, PASSWORD);
                result = false;
            }

            // The name is rebuilt with a capital first letter because Enum.IsDefined compares
            // case-sensitively ("hIGH" becomes "High"). Only an empty value skips this check.
            if (args.ContainsKey(PRIORITY) && args[PRIORITY].Length > 0 &&
                !Enum.IsDefined(typeof(MailPriority), (args[PRIORITY].Substring(0, 1).ToUpper() + args[PRIORITY].Substring(1).ToLower())))
            {
                Console.WriteLine(string.Format("Unknown value provided for /{0} ({1}), use High, Low or Normal.", PRIORITY, args[PRIORITY]));
                result = false;
            }

            // File checks
            if (args.ContainsKey(FILE) && !File.Exists(args[FILE]))
            {
                Console.WriteLine(string.Format("Could not find message file '{0}'.", args[FILE]));
                result = false;
            }

            // Attachment checks
            if (args.ContainsKey(ATTACHMENT))
            {
                // Attachment paths are separated by ';'. An empty entry (for example from a
                // trailing ';') fails File.Exists and is reported.
                string[] attachments = args[ATTACHMENT].Split(SPLITTER);

                foreach (string attachment in attachments)
                    if (!File.Exists(attachment))
                    {
                        Console.WriteLine(string.Format("Could not find attachment '{0}'.", attachment));
                        result = false;
                    }
            }

            // Port check
            int port = -1;
            // Only checks that the value parses as an int; the range is left to SmtpClient.Port,
            // which throws when it is set.
            if (args.ContainsKey(PORT) && !int.TryParse(args[PORT], out port))
            {
                Console.WriteLine(string.Format("Please provide a valid number for the /{0} argument.", PORT));
                result = false;
            }

            // Mandatory values
            if (!args.ContainsKey(SERVER) || !args.ContainsKey(TO) || !args.ContainsKey(FROM))
            {
                Console.WriteLine(string.Format("You must provide values for mandatory arguments: /{0}, /{1} and /{2}.", SERVER, TO, FROM));
                result = false;
            }

            // Reset console colors
            Console.ResetColor();

            return result;
        }

        /// <summary>
        /// Sends the email.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private static int SendEmail(StringDictionary args)
        {
            // Set console to green color
            Console.ForegroundColor = ConsoleColor.Green;

            // Written message
            Console.WriteLine("Sending e-mail message, please wait for a response...");

            // Send email
            try
            {
                // Create SMTP client
                using SmtpClient client = new SmtpClient();
                // Server, to and from are guaranteed present by ValidateArguments.
                client.Host = args[SERVER];

                if (args.ContainsKey(PORT))
                    client.Port = Convert.ToInt32(args[PORT]);
                if (args.ContainsKey(SSL))
                    client.EnableSsl = true;

                // Network credentials
                if (args.ContainsKey(USERNAME) || args.ContainsKey(PASSWORD))
                {
                    // Validation ensures username and password come together, so both indexers
                    // return values here.
                    client.UseDefaultCredentials = false;
                    if (args.ContainsKey(DOMAIN))
                        client.Credentials = new NetworkCredential(args[USERNAME], args[PASSWORD], args[DOMAIN]);
                    else
                        client.Credentials = new NetworkCredential(args[USERNAME], args[PASSWORD]);
                }

                // Create message
                using (MailMessage msg = new MailMessage(args[FROM], args[TO].Replace(SPLITTER, ',')))
                {
                    // Attachments
                    if (args.ContainsKey(ATTACHMENT))
                    {
                        string[] attachments = args[ATTACHMENT].Split(SPLITTER);

                        foreach (string attachment in attachments)
                            msg.Attachments.Add(new Attachment(attachment));
                    }

                    // Body and file are mutually exclusive after validation; with neither present
                    // the body stays empty and no HTML view is made.
                    string body = string.Empty;

                    // Subject
                    if (args.ContainsKey(SUBJECT))
                        msg.Subject = args[SUBJECT];

                    // File
                    if (args.ContainsKey(FILE))
                        body = File.ReadAllText(args[FILE]);

                    // Body
                    if (args.ContainsKey(BODY))
                        body = args[BODY];

                    // Priority
                    if (args.ContainsKey(PRIORITY))
                        msg.Priority = (MailPriority)Enum.Parse(typeof(MailPriority), args[PRIORITY], true);

                    // CC
                    if (args.ContainsKey(CC))
                        msg.CC.Add(args[CC].Replace(SPLITTER, ','));

                    // BCC
                    if (args.ContainsKey(BCC))
                        msg.Bcc.Add(args[BCC].Replace(SPLITTER, ','));

                    // Plain text version
                    AlternateView plainTextView = AlternateView.CreateAlternateViewFromString(Regex.Replace(body, @"<[^>]+?>", string.Empty), Encoding.UTF8, "text/plain");
                    // The plain view is added first; mail clients usually prefer the last
                    // alternative, so the HTML view added after it is shown when present.
                    msg.AlternateViews.Add(plainTextView);

                    // Html version
                    AlternateView htmlView = GenerateHtmlView(body, args.ContainsKey(FILE) ? args[FILE] : null);
                    // The HTML view is null only for an empty body, so even a plain-text body is
                    // sent as HTML.
                    if (htmlView != null)
                    {
                        msg.AlternateViews.Add(htmlView);
                        msg.IsBodyHtml = true;
                    }

                    // Send message
                    client.Send(msg);
                }

                // Written message
                Console.WriteLine();
                Console.WriteLine("E-mail sent successfully!");

                // All good!
                return 0;
            }
            catch (Exception)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine();
                // The exception is rethrown so Main prints its message; the red color set here
                // still applies while it does so; Main resets the colors.
                throw;
            }
        }

        /// <summary>
        /// Generates the HTML view.
        /// </summary>
        /// <param name="html">The HTML.</param>
        /// <param name="filePath">The file path.</param>
        /// <returns></returns>
        private static AlternateView GenerateHtmlView(string html, string filePath)
        {
            AlternateView result = null;

            // Make sure we have some html
            if (!string.IsNullOrEmpty(html))
            {
                // File path?
                if (!string.IsNullOrEmpty(filePath))
                {
                    // Relative image paths are resolved against the directory of the body file, or
                    // against the working directory when there is no file.
                    filePath = Path.GetDirectoryName(filePath);
                    if (string.IsNullOrEmpty(filePath))
                        filePath = ".";
                }
                else
                    filePath = ".";

                int count = 0;

                // Reference to sanitize
                string sanitizedHtml = html;

                string src = string.Empty;
                // Maps each local src to its content id. Keys compare case-insensitively, so
                // sources differing only in case share one id.
                Hashtable sources = new Hashtable(StringComparer.OrdinalIgnoreCase);
                Match match;

                // First pass: rewrites the src of each local image to "cid:" and builds the
                // src-to-id map; the HTML itself is not changed in this pass.
                foreach (object imgTag in Regex.Matches(html, @"<img[^>]*>", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (imgTag != null)
                    {
                        // Grab the full source path from the img MATCH, and store it as the SRC SourceTag
                        match = Regex.Match(imgTag.ToString(), @"img.*src\s*=\s*('|\"")(?<source>.+?)('|\"")", RegexOptions.Multiline | RegexOptions.IgnoreCase);

                        // Make sure this src is a physical file address
                        if (match != null && match.Success && match.Groups.Count > 0 && match.Groups["source"] != null &&
                             !Regex.IsMatch(match.Groups["source"].Value, @"^(ht|f)tp(s?)\:\/\/[0-9a-zA-Z]([-.\w]*[0-9a-zA-Z])*(:(0-9)*)*(\/?)([a-zA-Z0-9\-\.\?\,\'\/\\\+&amp;%\$#_]*)?$", RegexOptions.IgnoreCase))
                        {
                            // Found a file path for an img SRC
                            src = match.Groups["source"].Value;

                            // Create a unique reference ID for the source
                            string sourceID = "Emailer_Embedded_Image_" + count.ToString();

                            // Replace swaps every occurrence of src inside the tag, including any
                            // in other attributes such as alt.
                            string imgFinal = string.Empty;

                            // Store the name of the img path (src) and the image IDs (cid) we want to
                            // replace it with, in a hashtable for lookup in the next step.
                            if (!sources.ContainsKey(src))
                            {
                                // Ids are numbered in order of first appearance: the first
                                // distinct image is Emailer_Embedded_Image_0, the next _1.
                                sources.Add(src, sourceID);

                                // Replace the src path in the img tag with a referenceID to find it with later
                                imgFinal = imgTag.ToString().Replace(src, "cid:" + sourceID);

                                // Increment total counter
                                count += 1;
                            }
                            else
                                imgFinal = imgTag.ToString().Replace(src, "cid:" + sources[src].ToString());

                            // Update sanitized HTML with parsed tag
                            sanitizedHtml = sanitizedHtml.Replace(imgTag.ToString(), imgFinal);
                        }
                    }
                }

                // Create alternate HTML email  
                result = AlternateView.CreateAlternateViewFromString(sanitizedHtml, Encoding.UTF8, "text/html");
                // Second pass: attaches each mapped source once as a linked resource. Its id must
                // match the cid written in the first pass.
                HashSet<string> processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                LinkedResource img;
                foreach (object imgTag in Regex.Matches(html, @"<img[^>]*>", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (imgTag != null)
                    {
                        // Grab the full source path from the img MATCH, and store it as the SRC SourceTag
                        match = Regex.Match(imgTag.ToString(), @"img.*src\s*=\s*('|\"")(?<source>.+?)('|\"")", RegexOptions.Multiline | RegexOptions.IgnoreCase);

                        // Make sure this src is a physical file address
                        if (match != null && match.Success && match.Groups.Count > 0 && match.Groups["source"] != null &&
                             !Regex.IsMatch(match.Groups["source"].Value, @"^(ht|f)tp(s?)\:\/\/[0-9a-zA-Z]([-.\w]*[0-9a-zA-Z])*(:(0-9)*)*(\/?)([a-zA-Z0-9\-\.\?\,\'\/\\\+&amp;%\$#_]*)?$", RegexOptions.IgnoreCase))
                        {
                            // Found a file path for an img SRC
                            src = match.Groups["source"].Value;

                            // The processed set ignores case like the map, so each id is
                            // embedded once.
                            if (sources.ContainsKey(src) && !processed.Contains(src))
                            {
                                // Keep track of what has been added
                                processed.Add(src);

                                try
                                {
                                    // Create a LinkedResource object for each embedded image  
                                    img = null;
                                    // Tried in order: as given, relative to the base directory,
                                    // then as a file: URI.
                                    if (File.Exists(src))
                                        img = new LinkedResource(src);
                                    else if (File.Exists(Path.Combine(filePath, src)))
                                        img = new LinkedResource(Path.Combine(filePath, src));
                                    else if (src.Trim().StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                                        img = new LinkedResource(new Uri(src).LocalPath);

                                    // When no location matches, img is null and this line throws;
                                    // the catch reports it and the send continues without that
                                    // image.
                                    img.ContentId = sources[src].ToString();
                                    img.TransferEncoding = System.Net.Mime.TransferEncoding.Base64;
                                    // Naming the part after its id gives the attachment a name in
                                    // clients that show inline parts.
                                    img.ContentType.Name = img.ContentId;
                                    img.ContentLink = new Uri("cid:" + img.ContentId);
                                    result.LinkedResources.Add(img);
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("Could not embed image '{0}' into the email. {1}", src, ex.Message);
                                }
                            }
                        }
                    }
                }
            }

            // Null when the body was empty.
            return result;
        }

        /// <summary>
        /// Writes the parameters as a confirmation before sending.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private static bool WriteConfirmation(StringDictionary args)
        {
            Console.WriteLine("Please review the parsed message details and confirm before sending.");
            Console.WriteLine();

            // Message details
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.WriteLine("Server: " + args[SERVER]);
            Console.WriteLine("To: " + args[TO]);
            Console.WriteLine("From: " + args[FROM]);
            if (args.ContainsKey(CC))
                Console.WriteLine("CC: " + args[CC]);
            if (args.ContainsKey(BCC))
                Console.WriteLine("BCC: " + args[BCC]);

            if (args.ContainsKey(SUBJECT))
                Console.WriteLine("Subject: " + args[SUBJECT]);
            if (args.ContainsKey(BODY))
                Console.WriteLine("Body: " + args[BODY]);
            if (args.ContainsKey(PRIORITY))
                Console.WriteLine("Priority: " + Enum.Parse(typeof(MailPriority), args[PRIORITY], true).ToString());
            if (args.ContainsKey(FILE))
                Console.WriteLine("File: " + args[FILE] + string.Format(" \"{0}\"", File.ReadAllText(args[FILE])));

            if (args.ContainsKey(DOMAIN))
                Console.WriteLine("Domain: " + args[DOMAIN]);
            if (args.ContainsKey(USERNAME))
                Console.WriteLine("Username: " + args[USERNAME]);
            if (args.ContainsKey(PASSWORD))
                Console.WriteLine("Password: " + args[PASSWORD]);
            if (args.ContainsKey(ATTACHMENT))
                Console.WriteLine("Attachments: (" + args[ATTACHMENT].Split(SPLITTER).Length + ") " + args[ATTACHMENT]);
            if (args.ContainsKey(SSL))
                Console.WriteLine("SSL: Yes");

            // Reset console colors
            Console.ResetColor();
            Console.WriteLine();

            // Wait on user response
            ConsoleKeyInfo response;
            do
            {
                // Do you wish to continue
                Console.Write("Do you want to continue sending this e-mail (Y/N)? ");
                // Keys other than Y or N repeat the prompt; case is ignored.
                response = Console.ReadKey(false);
                Console.WriteLine();

                // Yes
                if (response.KeyChar.ToString().ToUpperInvariant() == "Y")
                    return true;

                // No
            } while (response.KeyChar.ToString().ToUpperInvariant() != "N");
            return false;
        }

        /// <summary>
        /// Writes the application usage.
        /// </summary>
        private static void WriteUsage()
        {
            Console.WriteLine("EMAILER [command line options]");
            Console.WriteLine(string.Format("/{0}:<server> ", SERVER));
            Console.WriteLine(string.Format("/{0}:<to addresses>", TO));
            Console.WriteLine(string.Format("/{0}:<from address>", FROM));
            Console.WriteLine(string.Format("[/{0}:<CC addresses>]", CC));
            Console.WriteLine(string.Format("[/{0}:<BCC addresses>]", BCC));
            Console.WriteLine(string.Format("[/{0}:<subject text>]", SUBJECT));
            Console.WriteLine(string.Format("[/{0}:<body text> | /{1}:<body text file>]", BODY, FILE));
            Console.WriteLine(string.Format("[/{0}:<High|Normal|Low>]", PRIORITY));
            Console.WriteLine(string.Format("[/{0}:<smtp port>]", PORT));
            Console.WriteLine(string.Format("[/{0}:<domain name>]", DOMAIN));
            Console.WriteLine(string.Format("[/{0}:<server username>]", USERNAME));
            Console.WriteLine(string.Format("[/{0}:<server password>]", PASSWORD));
            Console.WriteLine(string.Format("[/{0}:<file1;file2;file3>]", ATTACHMENT));
            Console.WriteLine(string.Format("[/{0}]", SSL));
            Console.WriteLine(string.Format("[/{0} (Confirm arguments before sending)]", CONFIRM));
            Console.WriteLine();
            Console.WriteLine("Examples:");
            Console.WriteLine(string.Format("1. EMAILER /{0}:mail.server.com /{1}:recipient@mail.com /{2}:sender@mail.com /{3}:\"Hello there!\" /{4}:\"Hi, this is my message...\"", SERVER, TO, FROM, SUBJECT, BODY));
            Console.WriteLine(string.Format("2. EMAILER /{0}:mail.server.com /{1}:recipient@mail.com;recipient2@mail.com /{2}:sender@mail.com /{3}:C:\\Mail\\Message.txt /{4}", SERVER, TO, FROM, FILE, SSL));
            Console.WriteLine(string.Format("3. EMAILER /{0}:mail.server.com /{1}:recipient@mail.com /{2}:sender@mail.com /{3}:C:\\Mail\\Message.txt /{4}:C:\\Pic1.jpg;C:\\Mail\\Logs.log /{5}", SERVER, TO, FROM, FILE, ATTACHMENT, CONFIRM));
            Console.WriteLine();
        }
    }
}
