/*
 * Runs an embedded HTTP/HTTPS web server. Static settings (ports, connection type, limits and
 * password use) are checked by the Parse*Str helpers. A port or connection-type change schedules
 * one delayed restart thread, which stops the running instance and builds a new one. The private
 * constructor opens one TcpListener per enabled protocol and starts an accept loop that hands each
 * socket to a RequestHandler on its own thread. RequestHandler reads the request line and headers,
 * handles the login cookie, then dispatches by keypath to static files, registered IPageResponder
 * pages, CSV dumps or camera snapshots. Shared settings, the connection count and the restart flag
 * are guarded by lock(typeof(WebServer)), and every response closes its connection.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Text;
using System.Security.Authentication;
using System.Security;

using GarroZo.Logging;

namespace GarroZo
{
	/// <summary>
	/// Holds one running instance at a time, kept in webserverInstance; all configuration is static
	/// so it outlives restarts.
	/// </summary>
	public class WebServer
	{
		// defaults
		private const int connectionTypeDefault = 1;	// default web server to HTTP on startup
		/// <summary>
		/// The HTTP default is used when connectionType is 1 or 0.
		/// </summary>
		private const int listenPortDefaultHTTP = 8090;
		/// <summary>
		/// The HTTPS default is used when connectionType is 2 or 0.
		/// </summary>
		private const int listenPortDefaultHTTPS = 443;

		// ranges
		private const int maxListenPort = 65535;
		/// <summary>
		/// Valid listen ports run from 1 to 65535 inclusive, as enforced by ParseListenPortStr.
		/// </summary>
		private const int minListenPort = 1;
		/// <summary>
		/// The concurrent request limit defaults to 8 and may be set from 1 to 16;
		/// ParseMaxConnectionsStr enforces the range.
		/// </summary>
		private const int maxConnectionsDefault = 8;
		private const int maxMaxConnections = 16;
		private const int minMaxConnections = 1;
		/// <summary>
		/// The idle timeout is in seconds and may be set from 30 to 300; WaitForIncomingData uses
		/// it.
		/// </summary>
		private const int maxConnectionTimeoutDefault = 30;
		private const int maxMaxConnectionTimeout = 300;
		private const int minMaxConnectionTimeout = 30;

		// our settings
		private static int connectionType = connectionTypeDefault;
		/// <summary>
		/// Records which listeners the running instance opened, because connectionType may already
		/// hold a new value by the time Stop runs.
		/// </summary>
		private static int connectionTypeOld = connectionTypeDefault;	// used when stopping
		private static int listenPortHTTP = listenPortDefaultHTTP;
		private static int listenPortHTTPS = listenPortDefaultHTTPS;
		private static int maxConnections = maxConnectionsDefault;
		private static int maxConnectionTimeout = maxConnectionTimeoutDefault;
		/// <summary>
		/// When true, every non-static page except /login needs a valid login cookie, unless
		/// Util.LockMode is set.
		/// </summary>
		private static bool usePassword = true;	// use password by default

		// Report Resources
		private static string htmlFooter;
		private static string htmlHeader;
		/// <summary>
		/// Built lazily by GetResponders, mapping each IPageResponder.KeyPath to its instance.
		/// </summary>
		private static Hashtable responders;
		/// <summary>
		/// The singleton created by Start and replaced by RestartRoutine.
		/// </summary>
		private static WebServer webserverInstance = null;

		private TcpListener listenerHTTP = null;
		private TcpListener listenerHTTPS = null;
		private Thread requestProcessorHTTP = null;
		private Thread requestProcessorHTTPS = null;
		/// <summary>
		/// Counts RequestHandler.Process calls in progress, including ones about to be refused with
		/// 503.
		/// </summary>
		private static int connectionCount = 0;
		/// <summary>
		/// Set by the port and type setters and cleared by the constructor, so changes that pile up
		/// during the wait share one restart.
		/// </summary>
		private static bool restartInitiated = false;

		/// <summary>
		/// Delay in seconds before RestartRoutine stops the old instance; the constructor adds its
		/// own 5 s wait on top.
		/// </summary>
		private static int restartDelaySecs = 10;	// seconds to wait for restart

		// PUBLIC AREA

		public static int ListenPortDefaultHTTP { get { return listenPortDefaultHTTP; } }
		public static int ListenPortDefaultHTTPS { get { return listenPortDefaultHTTPS; } }
		public static int ConnectionTypeDefault { get { return connectionTypeDefault; } }

		public static int ListenPortHTTP
		{
			get
			{
				// All setting accessors lock on the type object, so reads and writes from request
				// threads and UI threads do not interleave.
				lock (typeof(WebServer))
					return listenPortHTTP;
			}
			set
			{
				lock (typeof(WebServer))
				{
					// Passing 0 as the other port leaves the same-port check with nothing to
					// reject, since 0 already fails the range test. On failure value becomes -1
					// and the assignment is dropped without notice. The nested lock taken inside
					// ParseListenPortStr is re-entrant.
					string msg = ParseListenPortStr(value.ToString(), ref value, 0);
					if (msg == null && value != listenPortHTTP)
					{
						listenPortHTTP = value;
						if (!restartInitiated)	// one restart takes every change made before it
							new Thread(new ThreadStart(RestartRoutine)) {Name = "WebServer delayed restart"}.Start();
						// Stays true until the new instance's constructor clears it.
						restartInitiated = true;
					}
				}
			}
		}

		public static int ConnectionType
		{
			get
			{
				lock (typeof(WebServer))
					return connectionType;
			}
			set
			{
				lock (typeof(WebServer))
				{
					// Any integer is stored; the constructor opens HTTP for 1, HTTPS for 2, both
					// for 0, and no listener for other values.
					if (value != connectionType)
					{
						connectionType = value;
						if (!restartInitiated)	// one restart takes every change made before it
							new Thread(new ThreadStart(RestartRoutine)) {Name = "WebServer delayed restart"}.Start();
						restartInitiated = true;
					}
				}
			}
		}

		public static int ListenPortHTTPS
		{
			get
			{
				lock (typeof(WebServer))
					return listenPortHTTPS;
			}
			set
			{
				lock (typeof(WebServer))
				{
					// Like the HTTP setter, an invalid or busy port leaves listenPortHTTPS
					// unchanged and schedules no restart.
					string msg = ParseListenPortStr(value.ToString(), ref value, 0);
					if (msg == null && value != listenPortHTTPS)
					{
						listenPortHTTPS = value;
						if (!restartInitiated)	// one restart takes every change made before it
							new Thread(new ThreadStart(RestartRoutine)) {Name = "WebServer delayed restart"}.Start();
						restartInitiated = true;
					}
				}
			}
		}

		public static int MinListenPort { get { return minListenPort; } }
		public static int MaxListenPort { get { return maxListenPort; } }

		// tests a port to see if it is in use
		private static bool TestPort(int ThePort)
		{
			// Binds a temporary listener on all interfaces; if Start fails for any reason the port
			// counts as in use.
			TcpListener tmpListener = null;
			bool ret = true;

			try
			{
				tmpListener = new TcpListener(IPAddress.Any, ThePort);
				tmpListener.Start();
			}
			#pragma warning disable 0168
			catch (Exception unknown)
			{
				ret = false;
			}
			#pragma warning restore 0168
			finally
			{
				// Stopping in finally releases the port again, so the probe never keeps it bound.
				if (tmpListener != null)
				{
					tmpListener.Stop();
				}
			}
			return ret;
		}

		// tests a port to see if it is valid and in use
		public static string ParseListenPortStr(string TheListenPortStr, ref int TheResult, int TheOtherPort)
		{
			try
			{
				TheResult = Int32.Parse(TheListenPortStr);
			}
			#pragma warning disable 0168
			catch (Exception unknown)
			{
				TheResult = -1;
				return String.Format("'{0}' is not a number", TheListenPortStr);
			}
			#pragma warning restore 0168

			if (TheResult < minListenPort || TheResult > maxListenPort)
			{
				TheResult = -1;
				return String.Format("The value '{0}' is out of range", TheListenPortStr);
			}

			// Check to see that HTTP and HTTPS are not using the same port.
			if (TheResult == TheOtherPort)
			{
				TheResult = -1;
				return String.Format("HTTP and HTTPS can not have the same port.");
			}

			if(TheResult != ListenPortHTTP && TheResult != ListenPortHTTPS && !TestPort(TheResult))	// not in use and WS not currently try this port
			{
				TheResult = -1;
				return String.Format("The port '{0}' is already in use", TheListenPortStr);
			}
			return null;
		}

		public static int MaxConnectionsDefault { get { return maxConnectionsDefault; } }

		public static int MaxConnections
		{
			get
			{
				lock (typeof(WebServer))
					return maxConnections;
			}
			set
			{
				// Validation runs before the lock is taken; an out-of-range value such as 20 is
				// ignored and the old limit stays.
				if (ParseMaxConnectionsStr(value.ToString(), ref value) == null)
				{
					lock (typeof(WebServer))
						maxConnections = value;
				}
			}
		}

		public static int MinMaxConnections { get { return minMaxConnections; } }
		public static int MaxMaxConnections { get { return maxMaxConnections; } }

		/// <summary>
		/// Called at the start of every Process, and paired with DecrementConnections in its
		/// finally block.
		/// </summary>
		private static void IncrementConnections()
		{
			lock (typeof(WebServer))
				++connectionCount;
		}

		private static void DecrementConnections()
		{
			lock (typeof(WebServer))
				--connectionCount;
		}

		/// <summary>
		/// Same contract as ParseListenPortStr: null on success, otherwise a message and TheResult
		/// set to -1.
		/// </summary>
		public static string ParseMaxConnectionsStr(string TheMaxConnectionsStr, ref int TheResult)
		{
			try
			{
				TheResult = Int32.Parse(TheMaxConnectionsStr);
			}
			#pragma warning disable 0168
			catch (Exception unknown)
			{
				TheResult = -1;
				return String.Format("'{0}' is not a number", TheMaxConnectionsStr);
			}
			#pragma warning restore 0168

			if (TheResult < minMaxConnections || TheResult > maxMaxConnections)
			{
				TheResult = -1;
				return String.Format("The value '{0}' is out of range", TheMaxConnectionsStr);
			}
			return null;
		}

		public static int MaxConnectionTimeoutDefault { get { return maxConnectionTimeoutDefault; } }

		public static int MaxConnectionTimeout
		{
			get
			{
				lock (typeof(WebServer))
					return maxConnectionTimeout;
			}
			set
			{
				// Values outside 30..300 seconds are dropped silently.
				if (ParseMaxConnectionTimeoutStr(value.ToString(), ref value) == null)
				{
					lock (typeof(WebServer))
						maxConnectionTimeout = value;
				}
			}
		}

		public static int MinMaxConnectionTimeout { get { return minMaxConnectionTimeout; } }
		public static int MaxMaxConnectionTimeout { get { return maxMaxConnectionTimeout; } }

		/// <summary>
		/// Same contract as ParseMaxConnectionsStr, for the timeout range.
		/// </summary>
		public static string ParseMaxConnectionTimeoutStr(string TheMaxConnectionTimeoutStr, ref int TheResult)
		{
			try
			{
				TheResult = Int32.Parse(TheMaxConnectionTimeoutStr);
			}
			#pragma warning disable 0168
			catch (Exception unknown)
			{
				TheResult = -1;
				return String.Format("'{0}' is not a number'", TheMaxConnectionTimeoutStr);
			}
			#pragma warning restore 0168

			if (TheResult < minMaxConnectionTimeout || TheResult > maxMaxConnectionTimeout)
			{
				TheResult = -1;
				return String.Format("The value '{0}' is out of range", TheMaxConnectionTimeoutStr);
			}
			return null;
		}

		public static bool UsePassword
		{
			get
			{
				lock (typeof(WebServer))
					return usePassword;
			}
			set
			{
				lock (typeof(WebServer))
					usePassword = value;
			}
		}


		/// <summary>
		/// Private constructor, usable only by Start().
		/// </summary>
		private WebServer()
		{
			// Every construction, including those made by RestartRoutine, waits 5 s before binding
			// the listeners.
			Thread.Sleep(5000);
			// Changes made before this point are read by the listener setup below; later changes
			// schedule a fresh restart.
			restartInitiated = false;
			// The header and footer files are format templates that WriteHtmlHeader and
			// WriteHtmlFooter fill with positional values.
			htmlHeader = Util.ReadStaticFileAsString("header.inc");
			htmlFooter = Util.ReadStaticFileAsString("footer.inc");

			// start listeners
			if (connectionType == 1 || connectionType == 0)
			{
				// Start throws if the port cannot be bound, and the exception leaves the
				// constructor, so no instance is stored.
				listenerHTTP = new TcpListener(IPAddress.Any, ListenPortHTTP);
				listenerHTTP.Start();
				// The accept loop keeps running while requestProcessorHTTP is non-null, so the
				// field has to be set before the thread starts.
				requestProcessorHTTP = new Thread(ProcessRequestsHTTP) { Name = "WebServer Request Processor HTTP" };
				requestProcessorHTTP.Start();
				Event.Register(EventCategory.WebServer, EventMsgType.InformTerse, String.Format("WebServer started on port {0}", ListenPortHTTP));
			}
			if (connectionType == 2 || connectionType == 0)
			{
				listenerHTTPS = new TcpListener(IPAddress.Any, ListenPortHTTPS);
				listenerHTTPS.Start();
				requestProcessorHTTPS = new Thread(ProcessRequestsHTTPS) { Name = "WebServer Request Processor HTTPS" };
				requestProcessorHTTPS.Start();
				Event.Register(EventCategory.WebServer, EventMsgType.InformTerse, String.Format("WebServer started on port {0}", ListenPortHTTPS));
			}
			// Lets Stop tear down exactly what this constructor opened.
			connectionTypeOld = connectionType;
		}

		public static int RestartDelaySecs { get { return restartDelaySecs; } set { restartDelaySecs = value; } }
		public static bool RestartInitiated { get { return restartInitiated; } }

		/// <summary>
		/// Only the first call builds an instance, and it blocks the caller for at least the
		/// constructor's 5 s wait.
		/// </summary>
		public static void Start()
		{
			if (webserverInstance == null)
			{
				webserverInstance = new WebServer();
			}
		}

		/// <summary>
		/// Each processor field is cleared before Abort so the accept loop's while condition fails.
		/// Abort raises ThreadAbortException inside the loop, which breaks out; then the listener
		/// is stopped and released.
		/// </summary>
		private void Stop()
		{
			if(connectionTypeOld == 1 || connectionTypeOld == 0)
			{
				Event.Register(EventCategory.WebServer, EventMsgType.InformTerse, "Stopping WebServer HTTP");
				Thread thread = requestProcessorHTTP;
				requestProcessorHTTP = null;
				thread.Abort();
				listenerHTTP.Stop();
				listenerHTTP = null;
			}
			if (connectionTypeOld == 2 || connectionTypeOld == 0)
			{
				Event.Register(EventCategory.WebServer, EventMsgType.InformTerse, "Stopping WebServer HTTPS");
				Thread thread = requestProcessorHTTPS;
				requestProcessorHTTPS = null;
				thread.Abort();
				listenerHTTPS.Stop();
				listenerHTTPS = null;
			}
		}

		/// <summary>
		/// Does nothing until Start has created an instance. With the default 10 s delay, the new
		/// listeners come up about 15 s after the first setting change, counting the constructor's
		/// 5 s wait.
		/// </summary>
		private static void RestartRoutine()
		{
			if (webserverInstance != null)
			{
				Event.Register(EventCategory.WebServer, EventMsgType.InformTerse, String.Format("Waiting {0} seconds before WebServer Restart", restartDelaySecs));
				Thread.Sleep(restartDelaySecs * 1000);
				// Stop reads connectionTypeOld, so the listeners closed are the old ones even if
				// connectionType has changed.
				webserverInstance.Stop();
				webserverInstance = new WebServer();
			}
		}

		/// <summary>
		/// Built on first use from the responder instances that
		/// Util.GetConstructedClassesByInterface returns. If two responders share a KeyPath, the
		/// first one seen is kept and the rest are ignored.
		/// </summary>
		private static IDictionary GetResponders()
		{
			if (responders == null)
			{
				responders = new Hashtable();
				ICollection coll = Util.GetConstructedClassesByInterface(typeof(IPageResponder));

				foreach (IPageResponder responder in coll)
				{
					if (!responders.ContainsKey(responder.KeyPath))
						responders.Add(responder.KeyPath, responder);
				}
			}
			return responders;
		}

		/// <summary>
		/// Accepts connections until Stop clears requestProcessorHTTP, giving each connection a
		/// type 1 handler on its own thread. Other exceptions are logged and the loop keeps
		/// accepting.
		/// </summary>
		private void ProcessRequestsHTTP()
		{
			while (requestProcessorHTTP != null)
			{
				try
				{
					Socket socket = listenerHTTP.AcceptSocket();
					var rh = new RequestHandler(socket, 1);

					var t = new Thread(rh.Process) { Name = String.Format("RequestHandler {0}", socket.RemoteEndPoint) };
					t.Start();
				}
				catch (ThreadAbortException)
				{
					break;
				}
				catch (Exception ex)
				{
					Logger.Log(LogLevel.Low, ex.ToString());
					Event.Register(EventCategory.WebServer, EventMsgType.Error, ex.Message);
				}
			}
		}

		private void ProcessRequestsHTTPS()
		{
			while (requestProcessorHTTPS != null)
			{
				try
				{
					Socket socket = listenerHTTPS.AcceptSocket();
					// For type 2 the TLS handshake runs inside this constructor on the accept
					// thread. A handshake failure lands in the generic catch below, so it is
					// logged and the loop goes on.
					var rh = new RequestHandler(socket, 2);

					var t = new Thread(rh.Process) { Name = String.Format("RequestHandler {0}", socket.RemoteEndPoint) };
					t.Start();
				}
				catch (ThreadAbortException)
				{
					break;
				}
				catch (Exception ex)
				{
					Logger.Log(LogLevel.Low, ex.ToString());
					Event.Register(EventCategory.WebServer, EventMsgType.Error, ex.Message);
				}
			}
		}

		/// <summary>
		/// Orders responders by ascending Order for the tab bar.
		/// </summary>
		private class TabSorter : IComparer
		{
			public int Compare(object x, object y)
			{
				return ((IPageResponder)x).Order.CompareTo(((IPageResponder)y).Order);
			}
		}

		/// <summary>
		/// For managing one web browser request.
		/// </summary>
		private class RequestHandler : IDisposable
		{
			/// <summary>
			/// Wraps sslStream for HTTPS and rawStream for HTTP; all text output goes through it.
			/// </summary>
			private readonly StreamWriter outbox;
			private readonly int type;
			private readonly NetworkStream rawStream;
			/// <summary>
			/// Always constructed, but authenticated and used only when type is 2.
			/// </summary>
			private readonly SslStream sslStream;
			private readonly Socket socket;
			private string loginCookieKey;
			/// <summary>
			/// Set only by a successful /login POST; WriteHeader then emits Set-Cookie with
			/// loginCookieKey.
			/// </summary>
			private bool setLoginCookie;

			public RequestHandler(Socket s, int t)
			{
				socket = s;
				type = t;
				rawStream = new NetworkStream(socket);
				sslStream = new SslStream(rawStream);
				if (type == 2)
				{
					try
					{
						X509Certificate serverCertificate = WebServer.RequestHandler.GetServerCert();
						sslStream.ReadTimeout = 5000;
						sslStream.WriteTimeout = 5000;
						// Uses TLS 1.2 only, asks for no client certificate and skips revocation
						// checks. Reads and writes time out after 5 s.
						sslStream.AuthenticateAsServer(serverCertificate, false, SslProtocols.Tls12, false);
					}
					catch (SocketException e)
					{
						// A SocketException is only written to the console and construction goes
						// on; any other failure closes the socket and rethrows.
						Console.WriteLine("AuthenticateAsServerException: {0}", e);
					}
					catch (Exception)
					{
						socket.Close();	// a failed handshake has no request to answer
						throw;
					}
					outbox = new StreamWriter(sslStream);
				}
				else {
					outbox = new StreamWriter(rawStream);
				}
			}

			/// <summary>
			/// Resolves both paths to absolute form and requires the target to begin with the base
			/// directory plus a separator, so "..\" segments cannot leave it. Example: base
			/// C:\app\static and path C:\app\static\..\x.txt resolve to C:\app\x.txt, which is
			/// outside, so the result is false. An empty base means the current directory, and any
			/// path error counts as outside.
			/// </summary>
			private static bool IsPathInside(string path, string baseDir)
			{
				try
				{
					string root = Path.GetFullPath(String.IsNullOrEmpty(baseDir) ? "." : baseDir);
					if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
						root += Path.DirectorySeparatorChar;
					string full = Path.GetFullPath(path);
					return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
				}
				catch (Exception)
				{
					return false;
				}
			}

			private static X509Certificate GetServerCert()
			{
				// The certificate file is read from the installation directory on every HTTPS
				// connection.
				string certPath = Util.InstallationDirectory + "\\" + Util.ProductCertificate;
				return new X509Certificate(certPath);
			}

			/// <summary>
			/// Closes the writer first so buffered output is flushed, then the streams, then the
			/// socket.
			/// </summary>
			public void Dispose()
			{
				outbox.Close();
				sslStream.Close();
				rawStream.Close();
				socket.Close();
			}

			/// <summary>
			/// Polls the raw socket every 100 ms. Returns the seconds waited, or -1 once TimeOut
			/// seconds pass with nothing to read. The result is the elapsed time at the last poll
			/// that found no data, so data already waiting gives 0. For HTTPS this tests for
			/// encrypted bytes on the wire.
			/// </summary>
			private double WaitForIncomingData(int TimeOut)
			{
				DateTime start = DateTime.Now;
				TimeSpan delta = new TimeSpan(0);
				while (!rawStream.DataAvailable)
				{
					delta = DateTime.Now - start;
					if (delta.TotalSeconds > TimeOut)
					{
						Event.Register(EventCategory.WebServer, EventMsgType.InformVerbose, String.Format("Client {0} : Request timed out", socket.RemoteEndPoint));
						return -1;
					}
					Thread.Sleep(100);
				}
				return delta.TotalSeconds;
			}

			/// <summary>
			/// Returns only what can be read right now, not a whole request. HTTP copies raw bytes
			/// while DataAvailable holds, up to 8191. HTTPS does one decrypted Read of up to 8192
			/// bytes and cuts at the first zero byte, because the buffer starts zeroed.
			/// </summary>
			public StringReader GetIncomingData()
			{
				byte[] buffer = new byte[8192];
				if(type == 1)
				{
					long ix = 0;
					while (rawStream.DataAvailable && ix < buffer.Length - 1)
					{
						buffer[ix++] = (byte)rawStream.ReadByte();
					}
					return new StringReader(Encoding.UTF8.GetString(buffer,0, (int)ix));
				}
				else
				{
					sslStream.Read(buffer, 0, buffer.Length);
					int ix = 0;
					for (; ix < buffer.Length; ix++)
					{
						if (buffer[ix] == 0) break;
					}
					return new StringReader(Encoding.UTF8.GetString(buffer, 0, ix));
				}
			}

			public void Process()
			{
				TextReader inbox = null;
				string client = socket.RemoteEndPoint.ToString();
				try
				{
					setLoginCookie = false;
					WebServer.IncrementConnections();
					// The count already includes this handler, so with a limit of 8 the ninth
					// concurrent request gets 503.
					if (WebServer.connectionCount > WebServer.MaxConnections)
					{
						WriteError(HttpStatusCode.ServiceUnavailable, "503 Service Unavailable: Try again later!");
						return;
					}

					Event.Register(EventCategory.WebServer, EventMsgType.InformVerbose, String.Format("Client {0} : Accepted connection", socket.RemoteEndPoint));
					// The seconds spent waiting are kept so a POST body read later gets only the
					// rest of the timeout.
					double waitTime = WaitForIncomingData(WebServer.MaxConnectionTimeout);
					if (waitTime < 0)
					{
						WriteError(HttpStatusCode.RequestTimeout, "408 Request timeout.");
						return;
					}

					inbox = GetIncomingData();

					string request = inbox.ReadLine();

					if (request == null)
					{
						WriteError(HttpStatusCode.BadRequest, "Did not see valid HTTP request.");
						return;
					}

					// Takes the first word as the method and the next non-blank run as the path.
					// Example: "GET /status?x=1 HTTP/1.1" gives "GET" and "/status?x=1".
					Match m = Regex.Match(request, @"^(\w+)\s+(\S+).*");

					if (!m.Success)
					{
						WriteError(HttpStatusCode.BadRequest, "Did not see valid HTTP request.");
						return;
					}

					// http://foo.example/bob.html?param1=foo&param1=bar
					//   `--------' `------' `------' `-------------------'
					//      |         |         |             |
					//    method     path    keypath     querystring

					// Grab the method.
					string method = m.Groups[1].Value.ToLower();

					// Grab the keypath.
					string path = m.Groups[2].Value;

					// The local path, without the querystring.
					string keypath;

					// Get the cookie login key.
					string cookie = "";

					// Discard remaining headers.
					string line;
					// Reads headers up to the blank line. From a line like "Cookie: a=1;
					// login=abc; b=2" the regex keeps "abc". A Cookie line without login= leaves
					// an empty value, and the last Cookie line wins.
					while ((line = inbox.ReadLine()) != null)
					{
						if (line.StartsWith("Cookie:"))
						{
							Match loginIDMatch = Regex.Match(line, @"^Cookie: (.*?)login=(.*?)(;.*)?$");
							cookie = loginIDMatch.Groups[2].Value;
						}
						else if (line == "")
							break;
					}

					Dictionary<string, string> querystringParms;

					// Validate GET and POST methods.  POST updates are not allowed in lock mode.
					if (method.Equals("get") || method.Equals("post") && !Util.LockMode)
					{
						querystringParms = new Dictionary<string, string>();

						string parms = null;
						if (method.Equals("get"))
						{
							querystringParms["methodGet"] = string.Empty;

							// "/a?" gives keypath "/a" and no parameters, since the query part is
							// just "?". Only the keypath is lower-cased; query values keep their
							// case.
							int qsIx = path.IndexOf('?');
							if (qsIx >= 0)
							{
								keypath = path.Substring(0, qsIx).ToLower();
								if (path.Substring(qsIx).Length > 1)
									parms = path.Substring(qsIx + 1);
							}
							else
							{
								keypath = path.ToLower();
							}
						}
						else
						{
							querystringParms["methodPost"] = string.Empty;

							keypath = path.ToLower();
							// The body is expected as the first line after the blank header line,
							// from the same read.
							parms = inbox.ReadLine();
							if (parms == null)
							{
								inbox.Close();
								// The remaining timeout is the setting minus the seconds already
								// waited, with the fraction dropped; for example 30 - 2.7 gives
								// 28.
								if (WaitForIncomingData(WebServer.MaxConnectionTimeout - (int)waitTime) < 0)
								{
									WriteError(HttpStatusCode.RequestTimeout, "408 Request timeout.");
									return;
								}
								inbox = GetIncomingData();

								// line still holds the last header read; if that was the blank
								// line the skip does nothing, otherwise headers are skipped up to
								// the blank line in the new chunk.
								while (line != "" && (line = inbox.ReadLine()) != null)	// skip the headers left over from the first packet
								{
									if (line == "")
										break;
								}
								parms = inbox.ReadLine();
								if (parms == null)
								{
									WriteError(HttpStatusCode.BadRequest, "POST data not found.");
									return;
								}
							}
						}

						if (parms != null)
						{
							// Example: "a=1&b&=x" gives a mapped to the decoded "1", b mapped to
							// "", and "=x" as a key with an empty value, since its '=' sits at
							// index 0. Duplicate keys keep the last value, and only values are
							// URL-decoded.
							foreach (string s in parms.Split('&'))
							{
								int eqIx = s.IndexOf('=');
								if (eqIx > 0)
									querystringParms[s.Substring(0, eqIx)] = Util.UrlUTF8Decode(s.Substring(eqIx + 1));
								else
									querystringParms[s] = "";
							}
						}

						// If not LockMode & (method is POST & query looks like login from login form): do cookie detection logic
						if (!Util.LockMode)
						{
							// Both username and password must be in the form; a missing one throws
							// out of the indexer into the generic catch below.
							if (WebServer.UsePassword && parms != null && method.Equals("post") && keypath == "/login")
							{
								string username = querystringParms["username"];
								string password = querystringParms["password"];
								loginCookieKey = Login.Validate(username, password);
								if (loginCookieKey != null)
								{
									setLoginCookie = true; // on the way to //WriteHtmlHeader
									cookie = loginCookieKey;
								}
							}
						}

						// Parameters are left out of the event log for /login, so the submitted
						// credentials are not recorded.
						Event.Register(EventCategory.WebServer, EventMsgType.InformVerbose, String.Format("Client {0} : {1} {2} {3}",
							socket.RemoteEndPoint,
							method.ToUpper(),
							keypath,
							parms != null && keypath != "/login" ? "{ " + parms + " }" : ""));
					}
					else
					{
						WriteError(HttpStatusCode.MethodNotAllowed, "We only respond to GET and POST.");
						return;
					}

					// Each branch ends in break, except the camera fallback, which changes keypath
					// and runs the dispatch again.
					while (true)
					{
						// Image paths are aliased to the manual's images.
						if (keypath.StartsWith("/images/"))
						{
							keypath = keypath.Replace("/images/", "/static/manual/images/");
						}

						// If the file exists, serve it.
						if (keypath.StartsWith("/static/"))
						{
							// Backslashes are used because the installation directory is joined
							// Windows-style. A path that escapes the static folder raises
							// UnauthorizedAccessException and gets 403.
							string localpath = Util.InstallationDirectory + keypath.Replace('/', '\\');
							FileStream fin = null;
							try
							{
								if (!IsPathInside(localpath, Util.InstallationDirectory + "\\static"))
									throw new UnauthorizedAccessException();
								fin = File.OpenRead(localpath);
								// The whole file is read into memory, and its size becomes
								// Content-Length.
								byte[] data = new byte[new FileInfo(localpath).Length];

								bool allowCache = true;
								if (localpath.EndsWith("plot.png") || localpath.EndsWith("cam_red.png"))		// plots already handle caching; demo image never change
									allowCache = false;

								WriteHeader(HttpStatusCode.OK, Util.GetContentTypeFromPath(localpath), allowCache, data.Length);
								fin.Read(data, 0, data.Length);
								if(type == 1)
									rawStream.Write(data, 0, data.Length);
								else
									sslStream.Write(data, 0, data.Length);
								fin.Close();
								Dispose();
							}
							catch (SecurityException)
							{
								WriteError(HttpStatusCode.Forbidden, localpath);
							}
							catch (UnauthorizedAccessException)
							{
								WriteError(HttpStatusCode.Forbidden, localpath);
							}
							catch (FileNotFoundException)
							{
								WriteError(HttpStatusCode.NotFound, localpath);
							}
							catch (DirectoryNotFoundException)
							{
								WriteError(HttpStatusCode.NotFound, localpath);
							}
							catch (ArgumentException)
							{
								WriteError(HttpStatusCode.NotFound, localpath);
							}

							#pragma warning disable 0168
							catch (Exception e)
							{
								WriteError(HttpStatusCode.BadRequest, localpath);
							}
							#pragma warning restore 0168
							finally
							{
								if (fin != null)
								{
									fin.Close();
								}
							}
							break;
						}

						// Without a valid license, show the license page.
						Config.InstalledLicense.Validate();
						if (!Config.InstalledLicense.Valid)
						{
							keypath = "/lic";
						}

						// If there's no cookie being passed from this website, make the login page the website
						if (!Util.LockMode && WebServer.UsePassword && !Login.Validate(cookie))
						{
							if (keypath != "/login")
							{
								keypath = "/login";
							}
						}

						// Check to see if this device is logged into from a cookie
						if (!Util.LockMode && WebServer.UsePassword && Login.Validate(cookie))
						{
							Login.LoggedInWithCookie = true; // used later
						}

						// A cookie was detected when logging out, so go ahead and log out.
						if (!Util.LockMode && WebServer.UsePassword && Login.LoggedInWithCookie && keypath == "/logout")
						{
							Login.Logout(cookie);
						}

						// Check if the device is logged in, so its realm could be passed via GET (Did this device log into Admin or User?)
						int realm = 0;
						if (Login.realm.ContainsKey(cookie)) Login.realm.TryGetValue(cookie, out realm);
						querystringParms["Realm"] = realm.ToString();

						// Do we have a responder for this keypath?
						var responders = (Hashtable)GetResponders();
						// The Hashtable lookup matches case exactly while keypath is lower-cased,
						// so only lower-case KeyPath values can be reached.
						if (responders.ContainsKey(keypath))
						{
							var responder = (IPageResponder)responders[keypath];
							if (responder != null)
							{
								// No Content-Length is sent; the page ends when WriteHtmlFooter
								// disposes the connection.
								WriteHeader(HttpStatusCode.OK, "text/html", false, -1);	// not cacheable
								WriteHtmlHeader(responder.Title, responder);
								responder.WriteResponse(querystringParms, outbox);
								WriteHtmlFooter();
								// This can only be true after validating that I held the cookie I needed to be logged in.
								Login.LoggedInWithCookie = false;
								break;
							}
						}

						if (keypath == null)
						{
							WriteError(HttpStatusCode.NotFound, String.Format("404 Error: {0} does not exist!", keypath));
							break;
						}

						// GET /sensorlog<id>-<last>-<max>.csv
						// GET /sensorlog-all.csv

						Match mcsv = Regex.Match(keypath, @"^/sensorlog(\d+)-(\d+)-(\d+).csv$");		// most recent lines of csv
						if (mcsv.Success)
						{
							// Any failure to parse or look up the id leaves climateObj null, which
							// leads to 404.
							ClimateAddr climateObj;
							try
							{
								climateObj = ClimateAddr.GetById(Int32.Parse(mcsv.Groups[1].Value));
							}
							#pragma warning disable 0168
							catch (Exception e)
							{
								climateObj = null;
							}
							#pragma warning restore 0168
							if (climateObj != null)
							{
								WriteHeader(HttpStatusCode.OK, "text/csv", false, -1);	// Not cacheable
								climateObj.Xml.StreamSensorData(outbox, Int32.Parse(mcsv.Groups[2].Value), Int32.Parse(mcsv.Groups[3].Value));
								Dispose();
								break;
							}

							WriteError(HttpStatusCode.NotFound, String.Format("404 Error: {0} does not exist!", keypath));
							break;
						}

						if (keypath == "/sensorlog-all.csv")
						{
							WriteHeader(HttpStatusCode.OK, "text/csv", false, -1);	// Not cacheable

							// Only ClimateAddrs[0] allowed to dump since it manages the older sensor filess as well as the current one
							if(ClimateAddr.ClimateAddrs.GetLength(0) > 0)
								ClimateAddr.ClimateAddrs[0].Xml.StreamAllSensorData(outbox);
							Dispose();
							break;
						}

						// Get the archive data
						if (keypath.Contains(".csv") && keypath.Contains("archive"))
						{
							string archName = keypath.Substring(1);																// keypath doesn't contain leading '/', so get rid of it
							string archFilePath = Path.Combine(Config.LogArchiveBasePath, archName.Replace("csv", "sdf"));

							if (IsPathInside(archFilePath, Config.LogArchiveBasePath) && File.Exists(archFilePath))
							{
								WriteHeader(HttpStatusCode.OK, "text/csv", false, -1);	// Not cacheable

								// Only ClimateAddrs[0] allowed to dump since it manages the older sensor filess as well as the current one
								if (ClimateAddr.ClimateAddrs.GetLength(0) > 0)
									ClimateAddr.ClimateAddrs[0].Xml.StreamAllArchiveSensorData(outbox, archFilePath);
								Dispose();
								break;
							}
						}
						// GET /eventlog-all.csv
						else if (keypath == "/eventlog-all.csv")
						{
							WriteHeader(HttpStatusCode.OK, "text/csv", false, -1);	// Not cacheable
							Event.StreamRecords(outbox);
							Dispose();
							break;
						}

						// GET /cam<cameraID>-<imageID>
						Match mcam = Regex.Match(keypath, @"^/cam(\d+)-(\d+)$");
						if (mcam.Success)
						{
							CameraAddr cameraObj;
							try
							{
								cameraObj = CameraAddr.GetById(Int32.Parse(mcam.Groups[1].Value));
							}
							#pragma warning disable 0168
							catch (Exception e)
							{
								cameraObj = null;
							}
							#pragma warning restore 0168
							if (cameraObj == null)
							{
								WriteError(HttpStatusCode.NotFound, String.Format("404 Error: {0} does not exist!", keypath));
								break;
							}

							CameraHistory.CameraSnapshot snap = cameraObj.History.GetSnapshotById(Int32.Parse(mcam.Groups[2].Value));
							if (snap != null)
							{
								if (snap.State == CameraState.OK)
								{
									WriteHeader(HttpStatusCode.OK, "image/jpeg", false, snap.Image.Length);
									if (type == 1)
										rawStream.Write(snap.Image, 0, snap.Image.Length);
									else
										sslStream.Write(snap.Image, 0, snap.Image.Length);
									Dispose();
									break;
								}
							}
							// A missing or failed snapshot is answered with the static red image;
							// the /static/ branch always breaks, so this continue runs at most
							// once.
							keypath = "/static/cam_red.png";
							continue;
						}

						WriteError(HttpStatusCode.NotFound, String.Format("404 Error: {0} does not exist!", keypath));
						break;
					}
				}
				catch (IOException ex)
				{
					if (!ex.Message.Equals("Unable to write data to the transport connection."))
						Event.Register(EventCategory.WebServer, EventMsgType.Error, String.Format("Client {0} : {1}", client, ex.Message));
					// ignore broken pipes, these are not really errors
				}
				catch (Exception ex)
				{
					Logger.Log(LogLevel.Low, "{0}", ex.ToString());
					Event.Register(EventCategory.WebServer, EventMsgType.Error, String.Format("Client {0} : {1}", client, ex));
				}
				finally
				{
					if (inbox != null)
					{
						inbox.Close();
					}
					WebServer.DecrementConnections();
				}
			}

			/// <summary>
			/// Fills htmlHeader's placeholders in order: full title, console name HTML, version,
			/// machine name with the demo marker, local time, logo name, and uptime (lock mode
			/// only). The time prints year first, then zero-padded month, day, hour, minute and
			/// second; month 3 and hour 9 appear as 03 and 09.
			/// </summary>
			private void WriteHtmlHeader(string title, IPageResponder actor)
			{
				string moreTitle = "";
				if (Util.LockMode)
					moreTitle = @"<span style='color: red;'>&nbsp;(Demo Mode)</span>";

				string consoleNameHtml = Util.ProductConsoleNameHtml;

				var localNow = TimeKeeper.ConvertUTCToLocalTime(DateTime.UtcNow);
				string currtime = String.Format("{2}-{0:00}-{1:00} at {3:00}:{4:00}:{5:00}", localNow.Month, localNow.Day, localNow.Year, localNow.Hour, localNow.Minute, localNow.Second);

				outbox.Write(htmlHeader, Util.ProductConsoleName + ": " + title,
					consoleNameHtml,
					Util.ProductVersion,
					Environment.MachineName + moreTitle,
					currtime,
					Util.ProductLogoName,
					Util.LockMode ? "Uptime: " + Config.Uptime + @"<br>" : "");

				// Insert the navigation tabs into the yellow column.
				if (-1 != actor.Order)
				{
					var sortedResponders = new ArrayList(GetResponders().Values);
					sortedResponders.Sort(new TabSorter());
					foreach (IPageResponder responder in sortedResponders)
					{
						if (!(-1 == responder.Order))
						{
							outbox.WriteLine(@"<td nowrap='nowrap' class='{0}' onclick=""location='{1}'""><a class=tab href='{1}'>{2}</a></td>",
								(responder != actor
									? "tab"
									: "tabSel"), responder.KeyPath,
								responder.Heading);
						}
					}
				}
				outbox.WriteLine("</tr></table></td><td class=noTab width='100%'>&nbsp;</td></tr></table></td></tr>");

				// And start the white content column.
				outbox.WriteLine(@"<tr><td valign=top class=contents><div class=heading>{0}</div>", title);

				// Flushing here sends the page head before the responder starts writing its body.
				outbox.Flush();
			}

			/// <summary>
			/// Closing the connection here is what ends a responder page, since that page has no
			/// Content-Length.
			/// </summary>
			private void WriteHtmlFooter()
			{
				outbox.Write(htmlFooter, Util.ProductCompanyName,
					Util.ProductCompanyName,
					Util.ProductVersion,
					Environment.MachineName,
					Util.ProductCopyright,
					TimeKeeper.ConvertUTCToLocalTime(DateTime.UtcNow));

				outbox.Flush();
				Dispose();
			}

			/// <summary>
			/// The message is HTML-encoded before it goes into the page, and the connection is
			/// closed afterwards.
			/// </summary>
			private void WriteError(HttpStatusCode code, string message)
			{
				WriteHeader(code, "text/html", false, -1); // Not cacheable
				outbox.Write("<html><head><title>Error {0}</title></head><body>{1}</body></html>\r\n",
					(int)code, WebUtility.HtmlEncode(message));
				outbox.Flush();
				Dispose();
			}

			/// <summary>
			/// Builds an HTTP/1.0 header with the numeric code and the enum name, for example
			/// "HTTP/1.0 404 NotFound". Content-Length is added only when contentLength is 0 or
			/// more; with -1 the body ends when the connection closes. Cacheable responses expire
			/// one day later.
			/// </summary>
			private void WriteHeader(HttpStatusCode code, string contentType, bool allowCache, int contentLength)
			{
				StringBuilder hdrbuf = new StringBuilder(128);

				hdrbuf.AppendFormat("HTTP/1.0 {0} {1}\r\n", (int)code, code);
				hdrbuf.Append("Connection: close\r\n");
				hdrbuf.AppendFormat("Content-Type: {0}\r\n", contentType);

				// Only write login cookie if possible? Always?
				if (!Util.LockMode && WebServer.UsePassword && setLoginCookie)
				{
					hdrbuf.Append("Set-Cookie: login=" + loginCookieKey + "; path=/;\r\n");
				}

				if (contentLength >= 0)
					hdrbuf.AppendFormat("Content-Length: {0}\r\n", contentLength);

				hdrbuf.AppendFormat("Date: {0}\r\n", Util.HTTPDate(DateTime.UtcNow));

				if (allowCache)
				{
					hdrbuf.AppendFormat("Expires: {0}\r\n", Util.HTTPDate(DateTime.UtcNow.AddDays(1)));
					hdrbuf.Append("Pragma: cacheable\r\n");
				}
				else
				{
					hdrbuf.Append("Pragma: no-cache\r\n");
				}
				hdrbuf.Append("\r\n");

				outbox.Write(hdrbuf.ToString());
				outbox.Flush();
			}
		}

		/// <summary>
		/// Implementations are found and instantiated by GetResponders; each one serves the
		/// lower-cased keypath equal to its KeyPath and writes only the body between the shared
		/// header and footer.
		/// </summary>
		public interface IPageResponder
		{
			// Heading in left column
			String Heading { get; }

			// Title in browser
			String Title { get; }

			// URL path after http://<deviceIpAddr>
			String KeyPath { get; }

			// Order in left columns (-1 if we should be hidden from the left column)
			int Order { get; }

			// Write the body of the response.
			void WriteResponse(Dictionary<string, string> querystringParms, StreamWriter body);
		}
	}
}
