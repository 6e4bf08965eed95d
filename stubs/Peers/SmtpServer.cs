// Stand-in for an SMTP server, used to run and test the console's alert e-mail here. Plain SMTP
// only (no STARTTLS): each message is written, below its envelope sender and recipients, to a new
// file mail-<n>.eml in the folder.
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Peers {
    public sealed class SmtpServer : Peer {
        private static readonly object fileLock = new object();

        /// <summary>Stores mail in folder; listens on 127.0.0.1:port (0 picks a free port).</summary>
        public static SmtpServer Start(string folder, int port) {
            return Open(new SmtpServer(), folder, port);
        }

        protected override void Serve(TcpClient client, Stream input, Stream output) {
            string from = null;
            var to = new List<string>();
            Write(output, "220 localhost SMTP ready\r\n");
            for (string line; (line = ReadLine(input)) != null; ) {
                string[] words = line.Split(' ');
                switch (words[0].ToUpperInvariant()) {
                    case "EHLO":
                        Write(output, "250-localhost\r\n250 AUTH LOGIN PLAIN\r\n");
                        break;
                    case "HELO":
                        Write(output, "250 localhost\r\n");
                        break;
                    case "AUTH":
                        // Any user name and password are accepted.
                        string mechanism = words.Length > 1 ? words[1].ToUpperInvariant() : "";
                        if (mechanism == "LOGIN") {
                            if (words.Length < 3) {
                                Write(output, "334 VXNlcm5hbWU6\r\n");
                                ReadLine(input);
                            }
                            Write(output, "334 UGFzc3dvcmQ6\r\n");
                            ReadLine(input);
                        }
                        else if (mechanism == "PLAIN" && words.Length < 3) {
                            Write(output, "334 \r\n");
                            ReadLine(input);
                        }
                        else if (mechanism != "PLAIN") {
                            Write(output, "504 unrecognized authentication type\r\n");
                            break;
                        }
                        Write(output, "235 authenticated\r\n");
                        break;
                    case "MAIL":
                        from = Address(line);
                        to.Clear();
                        Write(output, "250 OK\r\n");
                        break;
                    // RCPT before any MAIL, and DATA with no recipients, are accepted in this
                    // stub, whereas standard SMTP answers both with an error.
                    case "RCPT":
                        to.Add(Address(line));
                        Write(output, "250 OK\r\n");
                        break;
                    case "DATA":
                        Write(output, "354 end data with <CR><LF>.<CR><LF>\r\n");
                        var mail = new StringBuilder("X-Envelope-From: " + from + "\r\n");
                        foreach (string recipient in to)
                            mail.Append("X-Envelope-To: " + recipient + "\r\n");
                        for (string data; (data = ReadLine(input)) != ".";  )
                            mail.Append((data.StartsWith(".") ? data.Substring(1) : data) + "\r\n");
                        Save(mail.ToString());
                        from = null;
                        to.Clear();
                        Write(output, "250 OK message stored\r\n");
                        break;
                    case "RSET":
                        from = null;
                        to.Clear();
                        Write(output, "250 OK\r\n");
                        break;
                    case "NOOP":
                        Write(output, "250 OK\r\n");
                        break;
                    case "QUIT":
                        Write(output, "221 bye\r\n");
                        return;
                    default:
                        Write(output, "502 command not implemented\r\n");
                        break;
                }
            }
        }

        /// <summary>The &lt;address&gt; of a MAIL FROM: or RCPT TO: line, without its parameters.</summary>
        private static string Address(string line) {
            string address = line.Substring(line.IndexOf(':') + 1).Trim();
            int end = address.IndexOf('>');
            return end < 0 ? address : address.Substring(0, end + 1);
        }

        private void Save(string mail) {
            lock (fileLock) {
                int n = 1;
                while (File.Exists(Path.Combine(Folder, "mail-" + n + ".eml")))
                    n++;
                File.WriteAllBytes(Path.Combine(Folder, "mail-" + n + ".eml"), Latin1.GetBytes(mail));
            }
        }
    }
}
