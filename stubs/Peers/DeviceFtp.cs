// Stand-in for a climate-monitor device, used to run and test the console here: its FTP server,
// which takes firmware uploads. Each reply is one short line.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Peers {
    public sealed class DeviceFtp : Peer {
        /// <summary>Stores uploads in folder; listens on 127.0.0.1:port (the console uses 21; 0 picks a free port).</summary>
        public static DeviceFtp Start(string folder, int port) {
            return Open(new DeviceFtp(), folder, port);
        }

        protected override void Serve(TcpClient client, Stream input, Stream output) {
            string user = null;
            TcpListener passive = null;
            int activePort = -1;
            try {
                Write(output, "220 device ready\r\n");
                for (string line; (line = ReadLine(input)) != null; ) {
                    int space = line.IndexOf(' ');
                    string command = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
                    string argument = space < 0 ? "" : line.Substring(space + 1);
                    Log("FTP " + (command == "PASS" ? command : line));
                    switch (command) {
                        case "USER":
                            user = argument;
                            Write(output, "331 password please\r\n");
                            break;
                        case "PASS":
                            // The PASS reply gates nothing in this stub: STOR and the other
                            // commands work with no login or after a 530, whereas standard FTP
                            // answers them with 530 until a login succeeds.
                            Write(output, Allowed(user + ":" + argument) ? "230 logged in\r\n" : "530 login incorrect\r\n");
                            break;
                        case "TYPE":
                            // Every TYPE gets 200 and uploads are always stored byte for byte,
                            // whereas standard FTP converts line endings in an ASCII transfer.
                            Write(output, "200 type set\r\n");
                            break;
                        case "PASV":
                            if (passive != null)
                                passive.Stop();
                            passive = new TcpListener(IPAddress.Loopback, 0);
                            passive.Start();
                            activePort = -1;
                            int port = ((IPEndPoint)passive.LocalEndpoint).Port;
                            Write(output, string.Format("227 passive (127,0,0,1,{0},{1})\r\n", port / 256, port % 256));
                            break;
                        case "PORT":
                            // The data connection goes to the port named here on the control
                            // connection's peer address, whatever address is named.
                            string[] parts = argument.Split(',');
                            activePort = int.Parse(parts[4]) * 256 + int.Parse(parts[5]);
                            Write(output, "200 port set\r\n");
                            break;
                        case "STOR":
                            Write(output, "150 send the data\r\n");
                            var bytes = new MemoryStream();
                            try {
                                using (TcpClient data = DataConnection(client, passive, activePort))
                                    data.GetStream().CopyTo(bytes);
                            }
                            catch (Exception) {
                                Write(output, "425 no data connection\r\n");
                                break;
                            }
                            finally {
                                if (passive != null)
                                    passive.Stop();
                                passive = null;
                                activePort = -1;
                            }
                            File.WriteAllBytes(Path.Combine(Folder, Path.GetFileName(argument)), bytes.ToArray());
                            Write(output, "226 transfer complete\r\n");
                            break;
                        case "QUIT":
                            Write(output, "221 bye\r\n");
                            return;
                        default:
                            Write(output, "502 not implemented\r\n");
                            break;
                    }
                }
            }
            finally {
                if (passive != null)
                    passive.Stop();
            }
        }

        private static TcpClient DataConnection(TcpClient control, TcpListener passive, int activePort) {
            if (passive != null) {
                if (!passive.Server.Poll(10000000, SelectMode.SelectRead))
                    throw new TimeoutException();
                TcpClient accepted = passive.AcceptTcpClient();
                accepted.ReceiveTimeout = 60000;
                return accepted;
            }
            if (activePort < 0)
                throw new InvalidOperationException("no PASV or PORT");
            var data = new TcpClient { ReceiveTimeout = 60000 };
            data.Connect(((IPEndPoint)control.Client.RemoteEndPoint).Address, activePort);
            return data;
        }
    }
}
