// Stand-in for a climate-monitor device, used to run and test the console here: its web server.
// It serves the files a run put in its folder, answers alarm updates with an empty 200 and logs
// every request to requests.log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Peers {
    public sealed class DeviceHttp : Peer {
        /// <summary>Serves folder on 127.0.0.1:port (0 picks a free port).</summary>
        public static DeviceHttp Start(string folder, int port) {
            return Open(new DeviceHttp(), folder, port);
        }

        protected override void Serve(TcpClient client, Stream input, Stream output) {
            string[] request = (ReadLine(input) ?? "").Split(' ');
            if (request.Length < 2)
                return;
            string method = request[0], target = request[1], value;
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string line; !string.IsNullOrEmpty(line = ReadLine(input)); ) {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            bool allowed = Allowed(headers.TryGetValue("Authorization", out value) ? Basic(value) : null);
            bool expect = headers.TryGetValue("Expect", out value) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase);
            byte[] body = new byte[0];
            // With "Expect: 100-continue" a refused body is not asked for.
            if (headers.TryGetValue("Content-Length", out value) && (allowed || !expect)) {
                if (expect)
                    Write(output, "HTTP/1.1 100 Continue\r\n\r\n");
                body = new byte[int.Parse(value)];
                for (int read = 0, n; read < body.Length; read += n)
                    if ((n = input.Read(body, read, body.Length - read)) <= 0)
                        throw new EndOfStreamException();
            }
            Log((method + " " + target + " " + Encoding.UTF8.GetString(body)).TrimEnd());

            int query = target.IndexOf('?');
            string folder = Path.GetFullPath(Folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(query < 0 ? target : target.Substring(0, query)).TrimStart('/')));
            // Only GET serves files in this stub; HEAD and every other method fall through to the
            // empty 200, whereas an HTTP server answers HEAD with the headers of the matching GET.
            if (!allowed)
                Respond(output, "401 Unauthorized", "WWW-Authenticate: Basic realm=\"device\"\r\n", null);
            else if (method == "GET" && file.StartsWith(folder) && File.Exists(file))
                Respond(output, "200 OK", "Content-Type: " + ContentType(file) + "\r\n", File.ReadAllBytes(file));
            else if (method == "GET" && query < 0)
                Respond(output, "404 Not Found", "", null);
            else
                Respond(output, "200 OK", "Content-Type: text/html\r\n", null);   // an alarm update
        }

        /// <summary>"user:password" of a Basic Authorization value; null for any other.</summary>
        private static string Basic(string authorization) {
            if (!authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim())); }
            catch (FormatException) { return null; }
        }

        private static void Respond(Stream output, string status, string headers, byte[] body) {
            body = body ?? new byte[0];
            Write(output, string.Format("HTTP/1.1 {0}\r\n{1}Content-Length: {2}\r\nConnection: close\r\n\r\n", status, headers, body.Length));
            output.Write(body, 0, body.Length);
        }

        private static string ContentType(string file) {
            switch (Path.GetExtension(file).ToLowerInvariant()) {
                case ".xml": return "text/xml";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".htm": case ".html": return "text/html";
                default: return "application/octet-stream";
            }
        }
    }
}
