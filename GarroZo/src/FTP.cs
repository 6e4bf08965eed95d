using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using GarroZo.Logging;

namespace GarroZo
{
	// -------------------------------------------------------------------------
	#region FTPException
	public class FTPConnectionTimeoutException : ApplicationException
	{
		public FTPConnectionTimeoutException(string TheMessage) : base(TheMessage) {}
	}
	public class FTPNotReadyException : ApplicationException
	{
		public FTPNotReadyException(string TheMessage) : base(TheMessage) {}
	}
	public class FTPConnectionRefusedException : ApplicationException
	{
		public FTPConnectionRefusedException(string TheMessage) : base(TheMessage) {}
	}
	public class FTPException : ApplicationException
	{
		public FTPException(string TheMessage) : base(TheMessage) {}
	}
	#endregion

	// -------------------------------------------------------------------------
	#region FTP
	public sealed class FTP
	{
		/*
			client commands
				USER	user name
				PASS    password
				QUIT    quit
				PASV	enter passive mode
				TYPE I	image
				STOR	store
		 	
		 	server responses
				200	Command is sucessful
				220	FTP service ready
				221	FTP service closing control connection
				226	Closing data connection
				227	Entring passive mode
				230	User logged in
				331	User name ok, need password
				426	Connection close, transfer aborted
		 
		 */

		// ------------------------------------------------------------------------
		// FTP RESPONSE MESSAGES

		private const string codeXferAbort = @"^426 ";		// Connection close; transfer aborted
		/// <summary>
		/// These patterns are anchored to the start of the received text and need a space after the
		/// code. So only a single-line reply matches, and a "220-" continuation line does not.
		/// </summary>
		private const string codeUserOK = @"^331 ";			// Username ok
		private const string codePassOK = @"^230 ";			// password ok
		private const string codeXferClose = @"^226 ";		// connection close; transfer is sucessfull
		private const string codeConnClose = @"^221 ";		// service closing control connection
		private const string codeConnReady = @"^220 ";		// connection ready
		private const string codeCmdOK = @"^200 ";			// Command okay.
		private const string codeXferOpen = @"^150 ";		// File status okay; about to open file in data connection
		private const string codePasvOK = @"^227 ";		// Entering Passive Mode


		// ------------------------------------------------------------------------
		// FTP SOCKET MESSAGES

		private const string msgUser = "USER ";
		/// <summary>
		/// USER, PASS and STOR get their CRLF appended with msgEOL; the other commands carry it
		/// already.
		/// </summary>
		private const string msgPass = "PASS ";
		private const string msgEOL = "\r\n";
		private const string msgTypeI = "TYPE I\r\n";
		private const string msgRetrAppDesc = "RETR app_desc\r\n";
		private const string msgStorImage = "STOR ";
		private const string msgQuit = "QUIT\r\n";
		private const string msgPasvStr = "PASV\r\n";


		// ------------------------------------------------------------------------
		// WATCHDOG TIMERS (seconds)

		// connection timeout from Begin-EndConnect call
		// xfer timeout from BeginSend call
		private const int timeoutStandard = 5;

		// xfer check timeout from receive message
		private const int timeoutLong = 10;


		#region variables

		// ------------------------------------------------------------------------
		// IS FTP SETTING PASSIVE MODE
		private bool passiveMode;

		// ------------------------------------------------------------------------
		// THE SOCKETS
		private Socket commSock;	// communication socket
		private Socket listSock;	// listening socket
		private Socket sendSock;	// sending socket

		// ------------------------------------------------------------------------
		// FTP OBJECT VARIABLES
		private string theAddress;	// IP address of target platform
		private string localIPAddr;	// our IP address
		/// <summary>
		/// -1 means no port is known yet; Close puts it back.
		/// </summary>
		private int localPort = -1;	// our Port address
		private int remotePort = -1;	// remote port address for Pasv mode

		private bool active;
		private bool loggedIn;
		private bool listening;

		#endregion

		#region accessor methods

		// ------------------------------------------------------------------------
		// ACCESSORS
		public string LocalIPAddr
		{
			get { return localIPAddr; }
		}
		public int LocalPort
		{
			get { return localPort; }
		}
		public int RemotePort
		{
			get { return remotePort; }
		}
		public bool Active
		{
			get { return active; }
		}
		public bool LoggedIn
		{
			// LoggedIn and Listening are only true while the control connection is up, so flags
			// left from an earlier session never count.
			get { return active && loggedIn; }
		}
		public bool Listening
		{
			get { return (active && loggedIn && listening); }
		}
	
		#endregion
		// --------------------------------------------------------------------
		#region utility functions

		// ------------------------------------------------------------------------
		// api functions

		private static void RecvData(Socket Sock,out byte[] Buffer,int DataSize)
		{
			// sock.Receive locks up unless blocking is true.
			Sock.Blocking = true;

			// The reply is read up to the end of its line, and a multi-line reply ("220-" up to
			// "220 ") through its last line, which the buffer keeps; so a reply that is long or
			// comes in pieces leaves nothing behind for the next command. The buffer is always
			// DataSize bytes: bytes past that are dropped, and zero bytes follow a shorter line.
			// This overload reports socket failures through errorCode instead of throwing, so a
			// failed or timed-out read just fails the reply test.
			SocketError errorCode;
			byte[] received = new byte[1];
			string lastLineStart = null;
			int length;
			do
			{
				Buffer = new byte[DataSize];
				length = 0;
				while ((Sock.Receive(received,0,1,SocketFlags.None,out errorCode) == 1) && (received[0] != '\n'))
				{
					if (length < DataSize)
						Buffer[length++] = received[0];
				}
				if (lastLineStart == null && length > 3 && Buffer[3] == '-')
					lastLineStart = Encoding.ASCII.GetString(Buffer, 0, 3) + " ";
			}
			while (lastLineStart != null && length > 0 && !Encoding.ASCII.GetString(Buffer, 0, length).StartsWith(lastLineStart));
		}
	
		private static void SendData(Socket Sock, byte[] Buffer,int DataSize,int Offset)
		{
			// sock.Send hangs unless blocking is true
			Sock.Blocking = true;
			Sock.Send(Buffer,Offset,DataSize,SocketFlags.None);
		}

		// ------------------------------------------------------------------------
		// Buffer message functions

		private static void RecvMsg(Socket Sock,out string Msg)
		{
			Msg = "@#$_NO_DATA_$#@";		// in case the socket message is null for console to query...
			byte[] buf;
			RecvData(Sock,out buf,64);
			ASCIIEncoding encoder = new System.Text.ASCIIEncoding();
			Msg = encoder.GetString(buf);
		}

		private static void SendMsg(Socket Sock, string Msg)
		{
			// convert string to bytes
			ASCIIEncoding encoder = new ASCIIEncoding();
			byte[] buf = encoder.GetBytes(Msg);
		
			// send message
			SendData(Sock,buf,buf.Length,0);
		}

		// ------------------------------------------------------------------------
		// code test functions

		private static bool RecvAndTestForCode(Socket Sock, string Code)
		{
			// retrieve response message
			byte[] buf;
			RecvData(Sock,out buf,64);

			// testCode
			ASCIIEncoding encoder = new ASCIIEncoding();
			string reply;
			reply = encoder.GetString(buf);
			Match match = Regex.Match(reply,Code);

			if (!match.Success)
				return false;

			return true;
		}

		#endregion


		// ------------------------------------------------------------------------
		#region FTP object functions
	
		// Local functions
	
		// This function identifies itself to the FTP server on the platform.

		private bool Login(string username,string password)
		{
			// Returns false on an unexpected reply code but throws FTPException on a socket
			// failure. loggedIn is set only after both USER and PASS succeed.
			try
			{
				// USERNAME
				SendMsg(commSock,msgUser + username + msgEOL);
				if (!RecvAndTestForCode(commSock, codeUserOK))
				{
					return false;
				}

				// PASSWORD
				SendMsg(commSock,msgPass + password + msgEOL);
				if (!(RecvAndTestForCode(commSock, codePassOK)))
				{
					return false;
				}
			}
			catch (Exception)
			{
				throw new FTPException(string.Format("FTP login failed on {0}", theAddress));
			}

			loggedIn = true;
			return true;
		}

		private void Logout(bool isEMfirmwareImage)
		{
			try
			{
				// For EM images QUIT is not sent, but loggedIn is still cleared below.
				if (LoggedIn && !isEMfirmwareImage)
				{
					SendMsg(commSock, msgQuit);
					if (!RecvAndTestForCode(commSock, codeConnClose))
					{
						throw new FTPException(string.Format("FTP logout failed on {0}", theAddress));
					}
				}
			}
			catch (FTPException)
			{
				throw;
			}
			catch
			{
				throw new FTPException(string.Format("FTP logout failed on {0}", theAddress));
			}

			loggedIn = false;
		}

		private void TypeI()
		{
			try
			{
				SendMsg(commSock, msgTypeI);
				if (!RecvAndTestForCode(commSock, codeCmdOK))
				{
					throw new FTPException(string.Format("FTP Type I failed on {0}", theAddress));
				}
			}
			catch (FTPException)
			{
				throw;
			}
			catch
			{
				throw new FTPException(string.Format("FTP Type I failed on {0}", theAddress.ToString()));
			}
		}

		private void Listen()
		{
			try
			{
				// GET US -> FTP IP
				// Example...
				// {192.168.0.102:1421}
				// {ip=0.0.0.0:port=0}
				Match match = Regex.Match(commSock.LocalEndPoint.ToString(), @"^(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})");
				localIPAddr = match.Groups[1].Value;

				// DETERMINE LOCAL DATA PORTS

				// LISTENING PORT
				// retrieve endpoint and set up listen socket
				listSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

				// ensure listen socket doesn't linger; and enable keepAlive
				Util.MakeSocketLinger(listSock, timeoutStandard);
				Util.MakeSocketKeepAlive(listSock);

				// parse the SendBuffer and generate an endpoint
				IPAddress address = IPAddress.Parse(localIPAddr);

				// use 0 to assign the next available ephemeral port...
				IPEndPoint ep = new IPEndPoint(address, 0);	

				// bind listen socket to local endpoint
				listSock.Bind(ep);
				// Backlog 0: only the device's single data connection is expected.
				listSock.Listen(0);		// starts listening...

				// assign Port to local variable for the PORT cmd...
				match = Regex.Match(listSock.LocalEndPoint.ToString(), @":(\d{1,5})$");
				// Port 0 lets the system choose, so the real port is read back from the endpoint
				// text.
				localPort = Convert.ToInt32(match.Groups[1].Value);
			}
			catch
			{
				throw new FTPException(string.Format("FTP Listen failed on {0}", theAddress.ToString()));
			}

			listening = true;
		}

		private void Port()
		{
			// FORMAT THE PORT CMD STRING
			Match match = Regex.Match(localIPAddr, @"^(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})$");
			string i1 = match.Groups[1].Value;
			string i2 = match.Groups[2].Value;
			string i3 = match.Groups[3].Value;
			string i4 = match.Groups[4].Value;

			// PORT sends the port as high and low bytes: 1421 gives p1 = 5 and p2 = 141 (5 * 256 +
			// 141).
			int p1 = localPort / 256;
			int p2 = localPort - (256 * p1);
			string portMsg = "PORT " + i1 + "," + i2 + "," + i3 + "," + i4 + "," +
				p1.ToString() + "," + p2.ToString() + msgEOL;

			// LAST: RESPOND TO CHECK STATUS
			try
			{
				// SEND THE PORT MESSAGE (for connect from the platform)
				SendMsg(commSock, portMsg);
				if (!RecvAndTestForCode(commSock, codeCmdOK))
				{
					throw new FTPException(string.Format("FTP Port failed on {0}", theAddress));
				}
			}
			catch (FTPException)
			{
				throw;
			}
			catch
			{
				throw new FTPException(string.Format("FTP Port failed on {0}", theAddress.ToString()));
			}
		}

		private void Pasv()
		{
			byte[] pasvBuff;
			string pasvReply = "";
			try
			{
				SendMsg(commSock, msgPasvStr);
				RecvData(commSock, out pasvBuff, 64);

				// 227 Entering Passive Mode (127,0,0,1,x,y)
				pasvReply = new ASCIIEncoding().GetString(pasvBuff);

				// We get back in string format a.b.c.d,x,y where a.b.c.d is IP address
				// and x and y are the server's port number. Port number is given by
				// X*256+Y.
				Match match = Regex.Match(pasvReply, @"(\d{1,3},\s*){4}(\d{1,3})\s*,(\d{1,3})");

				// Worked: "(127,0,0,1,4,21)" gives 4 * 256 + 21 = 1045. The host address in the
				// reply is not used; the data connection always goes to theAddress.
				if(match.Success)
				{
					// use DataPort = (x * 256) + y
					remotePort = Convert.ToInt32(match.Groups[2].Value) * 256 + 
						Convert.ToInt32(match.Groups[3].Value);
				}
				else
				{
					throw new Exception(string.Format("Invalid PASV response: {0}",pasvReply));
				}
			
				// set up sendsocket
				sendSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

				// ensure send socket doesn't linger; and enable keepAlive
				Util.MakeSocketLinger(sendSock, timeoutStandard);
				Util.MakeSocketKeepAlive(sendSock);

				// manage timeout and connection here...
				IPAddress address = IPAddress.Parse(theAddress);
				IPEndPoint ep = new IPEndPoint(address, remotePort);
			
				// open: keep track of connect timeout
				TimeSpan timeSpan; 
				// Connect is polled every 1 ms for up to timeoutStandard seconds. The timeout
				// exception is rewrapped as FTPException by the catch below.
				DateTime start = DateTime.Now;
				IAsyncResult connRslt = sendSock.BeginConnect(ep, null, null);
				while(!connRslt.IsCompleted)
				{
					// set connection socket timeout to 5secs
					timeSpan = DateTime.Now - start;
					if(timeSpan.TotalSeconds >= timeoutStandard)
						throw new FTPConnectionTimeoutException(theAddress.ToString());

					// yield to another thread so we don't lock up
					Thread.Sleep(1);
				}
			
				// set timeouts
				Util.SetSocketRecvTimeout(sendSock,timeoutStandard);
				Util.SetSocketSendTimeout(sendSock,timeoutStandard);
			}
			catch (Exception ex)
			{
				throw new FTPException(string.Format("FTP PASV failed on {0} : {1}",theAddress.ToString(), ex.Message));
			}
		}

		private void RetrAppDesc()
		{
			try
			{
				SendMsg(commSock, msgRetrAppDesc);
				if (!RecvAndTestForCode(commSock, codeXferOpen))
				{
					throw new FTPException(string.Format("FTP RetrAppDesc failed on {0}", theAddress));
				}
			}
			catch (FTPException)
			{
				throw;
			}
			catch
			{
				throw new FTPException(string.Format("FTP RetrAppDesc failed on {0}", theAddress.ToString()));
			}
		}

		private void StorImage(string fileName)
		{
			try
			{
				SendMsg(commSock, msgStorImage + fileName + msgEOL);
				if (!RecvAndTestForCode(commSock, codeXferOpen))
				{
					throw new FTPException(string.Format("FTP StorImage failed on {0}", theAddress));
				}
			}
			catch
			{
				// This catches everything, including the FTPException thrown just above, and
				// rethrows it with the same message.
				throw new FTPException(string.Format("FTP StorImage failed on {0}", theAddress.ToString()));
			}
		}


		private void XferCheck()
		{
			// wait for confirmation that xfer is complete
			Util.SetSocketRecvTimeout(commSock, timeoutLong);

			string msg;
			RecvMsg(commSock,out msg);
			// This waits for 226 on the control socket, with the longer timeoutLong receive
			// timeout set just before.
			Match match = Regex.Match(msg,codeXferClose);
			if(!match.Success)
			{
				throw new FTPException(string.Format("FTP XferCheck failed on {0}",theAddress.ToString()));
			}
		}

		// ------------------------------------------------------------------------
		// PUBLIC FTP MEMBER FUNCTIONS

		public bool Open(string TheAddress, string username, string password, bool usePassiveMode)
		{
			// if this object has already been used, cleanup
			Close();

			// set local object variables
			theAddress = TheAddress;
			// Close runs before these assignments because it sets theAddress back to null.
			passiveMode = usePassiveMode;
		
			// OPEN THE CONNECTION ON THE COMM SOCKET
			try
			{
				// create the communication socket
				commSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			
				// ensure socket doesn't linger; and enable keepAlive
				Util.MakeSocketLinger(commSock, timeoutStandard);
				Util.MakeSocketKeepAlive(commSock);

				// parse the address and generate an endpoint
				IPAddress address = IPAddress.Parse(theAddress);
				IPEndPoint ep = new IPEndPoint(address, 21);

				// active stays false until the connect completes, so a failed connect leaves
				// LoggedIn and Listening false.
				active = false;

				// 5 second timeout
				TimeSpan timeSpan;
				DateTime start = DateTime.Now;
				IAsyncResult connRslt = commSock.BeginConnect(ep,null,null);			
				// Polled with Thread.Sleep(timeoutLong), i.e. every 10 ms, until timeoutStandard
				// seconds pass.
				while(!connRslt.IsCompleted)
				{
					// check for timeout
					timeSpan = DateTime.Now - start;
					if(timeSpan.TotalSeconds >= timeoutStandard)
						throw new FTPConnectionTimeoutException(string.Format("Timeout expired on BeginConnect to address '{0}'", theAddress));

					// don't hog the thread
					Thread.Sleep(timeoutLong);
				}

				active = true;

				// RESPOND TO CHECK STATUS MESSAGE
				Util.SetSocketRecvTimeout(commSock, timeoutStandard);
				Util.SetSocketSendTimeout(commSock, timeoutStandard);

				string msg;
				RecvMsg(commSock, out msg);

				Match match = Regex.Match(msg, codeConnReady);
				if (!match.Success)
				{
					throw new FTPNotReadyException(theAddress.ToString());
				}
			
				// THEN RESPOND TO ID PRODUCT AND CHECK STATUS
				if (!Login(username, password))
				{
					// failed authentication;
					// primary cause is that the password is incorrect, or
					// some other marginal detail with the protocol is incorrect
					return false;
				}

				// FIRST THING TO SAY...
				TypeI();

				// In passive mode no listener is opened here; Pasv makes the data connection for
				// each upload.
				if (!passiveMode)
				{
					Listen();
				}
			}
			catch (Exception ex)
			{
				// A failing QUIT must not hide the error that ended the session.
				try { Close(); } catch (Exception) { }

				// Only this exact message wording becomes FTPConnectionRefusedException. Any other
				// failure is rethrown unchanged after the cleanup above.
				if (ex.Message.StartsWith("A request to send or receive data was disallowed"))
				{
					throw new FTPConnectionRefusedException(TheAddress);
				}
				else
				{
					throw;
				}
			}

			return true;
		}

		public void Close()
		{
			Close(false);
		}
		/// <summary>
		/// Sends QUIT first (except for EM images), then kills the control and listening sockets
		/// and resets the state. Open calls this before every session.
		/// </summary>
		public void Close(bool isEMfirmwareImage)
		{
			// The sockets are killed and the state reset even when the logout fails.
			try
			{
				Logout(isEMfirmwareImage);
			}
			finally
			{
				Util.SocketKill(commSock);
				Util.SocketKill(listSock);

				active = false;
				loggedIn = false;
				theAddress = null;
				localIPAddr = null;
				localPort = -1;
				listening = false;
			}
		}

		public string GetTag(bool isFentetor)
		{
			return string.Empty;
		}

		// Upload Handler
		public void UploadImage(byte[] Buffer,string fileName,out double PercentCompleted, bool isEMfirmwareImage)
		{
			PercentCompleted = 0;

			// Order matters: the data channel is prepared (PASV connect or PORT) before STOR. In
			// active mode Accept comes after STOR, because the device connects only once STOR is
			// answered with 150.
			Socket ourSock = null;

			// Open a data channel for upload the data
			if (passiveMode)
			{
				Pasv();
			}
			else
			{
				if (!Listening)
				{
					throw new FTPException("Cannot UploadImage on closed FTP connection");
				}

				// send port to enable the FTP server to connect to this client.
				Port();
			}
			StorImage(fileName);

			// establish data channel to start transfer
			if (passiveMode)
			{
				ourSock = sendSock;
			}
			else
			{
				// Waits until the device opens the data connection, for timeoutStandard seconds.
				if (!listSock.Poll(timeoutStandard * 1000000, SelectMode.SelectRead))
					throw new FTPConnectionTimeoutException(string.Format("Timeout expired on Accept from address '{0}'", theAddress));
				ourSock = listSock.Accept();
			}

			// SEND DATA (ON SOCKET.SEND) IN A STREAM
			int chunkSize = 512;						// number of bytes to send on one socket call
			// Worked: 1300 bytes gives 2 chunks of 512 and a remainder of 276. Progress reads
			// about 39.4, then 78.8, then 100. An exact multiple of 512 reaches 100 on the last
			// chunk. An empty buffer sends nothing and leaves 0.
			int chunks = Buffer.Length / chunkSize;		// number of chunks in image
			int remainder = Buffer.Length - (chunks * chunkSize);	// remainder
			Util.SetSocketSendTimeout(ourSock, 0);//very important, dont remove

			for (int i = 0; i < chunks; i++)
			{
				// PercentCompleted is an out parameter, so each write goes straight to the
				// caller's variable while the loop runs.
				SendData(ourSock, Buffer, chunkSize, i * chunkSize);
				// set a counter here for incremental progress monitoring
				PercentCompleted = Convert.ToDouble((i + 1) * chunkSize) / Convert.ToDouble(Buffer.Length) * 100;
			}
			if (remainder > 0)
			{
				SendData(ourSock, Buffer, remainder, chunks * chunkSize);
				// set a counter here for incremental progress monitoring
				PercentCompleted = 100;
			}
			// Leave this here for a while to make sure our socket closes fine on cs.
			Thread.Sleep(5000);

			// Shutdown our data transfer socket.
			Util.SocketKill(ourSock);

			// Check that the platform confirms the transfer.
			// If this is an EM they are programmed to tell us the results later.
			if (!isEMfirmwareImage)
			{
				// For EM images no 226 is awaited, so returning means only that the bytes were
				// handed to the socket.
				XferCheck();
			}
		}
	#endregion
	}
	#endregion
}
