// Part of the stand-ins for a climate-monitor device and an SMTP server, used to run and test the
// console here: the listening loop, the line reading and the request log they share.
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Peers {
    /// <summary>
    /// A TCP server on 127.0.0.1 that serves each connection on its own thread.
    /// </summary>
    public abstract class Peer {
        protected static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private static readonly object logLock = new object();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private TcpListener listener;

        /// <summary>The folder the peer reads its files from and writes what it receives to.</summary>
        public string Folder { get; private set; }
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>Port 0 picks a free port.</summary>
        protected static T Open<T>(T peer, string folder, int port) where T : Peer {
            Directory.CreateDirectory(folder);
            peer.Folder = folder;
            peer.listener = new TcpListener(IPAddress.Loopback, port);
            peer.listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            peer.listener.Start();
            new Thread(peer.AcceptLoop) { IsBackground = true }.Start();
            return peer;
        }

        /// <summary>Stops listening and closes the open connections.</summary>
        public void Stop() {
            listener.Stop();
            lock (clients)
                foreach (TcpClient client in clients)
                    client.Close();
        }

        private void AcceptLoop() {
            while (true) {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (System.ObjectDisposedException) { return; }
                lock (clients)
                    clients.Add(client);
                new Thread(() => {
                    try {
                        client.NoDelay = true;
                        NetworkStream stream = client.GetStream();
                        Serve(client, new BufferedStream(stream), stream);
                    }
                    catch (System.Exception) { }   // the other side went away, or Stop closed it
                    finally {
                        lock (clients)
                            clients.Remove(client);
                        client.Close();
                    }
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>Reads requests from input and writes each reply to output in one write.</summary>
        protected abstract void Serve(TcpClient client, Stream input, Stream output);

        /// <summary>One line without its CR LF, bytes as Latin-1; null at the end of the stream.</summary>
        protected static string ReadLine(Stream input) {
            var line = new MemoryStream();
            int b;
            while ((b = input.ReadByte()) >= 0 && b != '\n')
                line.WriteByte((byte)b);
            if (b < 0 && line.Length == 0)
                return null;
            return Latin1.GetString(line.ToArray()).TrimEnd('\r');
        }

        protected static void Write(Stream output, string text) {
            byte[] bytes = Latin1.GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// True when the folder has no credentials file, or its line is "user:password".
        /// </summary>
        protected bool Allowed(string userPassword) {
            string path = Path.Combine(Folder, "credentials");
            return !File.Exists(path) || File.ReadAllText(path).Trim() == userPassword;
        }

        /// <summary>Appends one line to requests.log in the folder.</summary>
        protected void Log(string line) {
            lock (logLock)
                File.AppendAllText(Path.Combine(Folder, "requests.log"), line.Replace("\r", "\\r").Replace("\n", "\\n") + "\n");
        }
    }
}
