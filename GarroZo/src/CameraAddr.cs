/*
 * Keeps a process-wide registry of cameras, each identified by host and web port and holding its
 * image path, description and login. AddCameraAddr parses and resolves the host of an image URI,
 * rejects duplicates and may fill in credentials from the saved XML file. The lookups,
 * SaveCameraAddr and the refresh thread all lock the same shared list. StartRefresh launches one
 * background thread that walks the list round-robin and asks each camera's history to update at
 * most every 30 seconds. Credentials are written to the file as hex-digit strings behind a leading
 * marker character.
 */
using System;
using System.Collections;
using System.Threading;
using System.Text;
using System.IO;
using System.Xml;
using GarroZo.Logging;

namespace GarroZo
{
	/// <summary>
	/// CameraAddrException is thrown when an invalid address is encountered.
	/// </summary>
	public class CameraAddrException : ApplicationException
	{
		public CameraAddrException(string TheMessage): base(TheMessage)
		{
		}
	}

	/// <summary>
	/// CameraAddr sotres a camera address.
	/// If the input address is a host name it resolves the IP Address.
	/// If the input address is an IP Address then it performs a reverse name lookup.
	/// </summary>
	public class CameraAddr
	{
		/// <summary>
		/// Id counter incremented each time an CameraAddr instance is constructed.
		/// </summary>
		static private int				idCounter;
		/// <summary>
		/// Address List containing IP addresses and Host Names
		/// </summary>
		static private readonly ArrayList	addrList = new ArrayList();
		/// <summary>
		/// Base filna ename for the saved list of Camera addresses and usernames
		/// and passwords.
		/// </summary>
		private const string			addrFile = "cameras.xml";

		/// <summary>
		/// retreives an array of Camera Addresses.
		/// </summary>
		static public CameraAddr[] CameraAddrs
		{
			get
			{
				CameraAddr[]		addrs;

				lock(addrList)
				{
					// Copies the list into a new array under the lock, so callers can enumerate
					// the result while other threads add cameras.
					addrs = (CameraAddr[])addrList.ToArray(typeof(CameraAddr));
				}
				return addrs;
			}
		}

		/// <summary>
		/// retreives a Camera address with the given id.
		/// If not found null is returned.
		/// </summary>
		/// <param name="TheId">input id.</param>
		/// <returns>matching Camera address, or null if none exists.</returns>
		static public CameraAddr GetById(int TheId)
		{
			CameraAddr		result;

			lock(addrList)
			{
                // Negative ids never match, because AssignId starts the counter at zero and only
                // increments it.
                if (TheId < 0)
                    result = null;
                else 
                    foreach(CameraAddr cam in addrList)
				        if (cam.Id == TheId)
                        {
                            // Returning from inside the lock block still releases the lock.
                            return cam;
				        }
                result = null;
			}
			return result;
		}

        static public ArrayList GetCamList()
        {
            ArrayList RetCams;

            lock (addrList)
            {
                // Hands back the shared list object itself, not a copy as CameraAddrs does, so the
                // caller sees later additions and holds no lock while reading it.
                RetCams = addrList;
            } 

            return RetCams;
        }
      
		/// <summary>
		/// Retreives a camera address with the given camera image URI.
		/// </summary>
		/// <param name="TheImageURI">the input image URI.</param>
		/// <returns>matching Camera address, or null if none exists.</returns>
		static public CameraAddr GetByImageURI(string TheImageURI)
		{
			Uri					uri;
			CameraAddr			result;

			lock(addrList)
			{
				if (String.IsNullOrEmpty(TheImageURI)) {
					result = null;
				} else {
					try {
						uri = new Uri(TheImageURI);
					} catch {
						return null;
					}
					// The host must equal the stored host name ignoring case, or the stored IP
					// text exactly, and the port must also match; the first such camera in list
					// order is returned.
					foreach(CameraAddr cam in addrList)
						if (uri.Host.ToLower() == cam.HostName.ToLower()
							|| uri.Host == cam.HostIPAddress)
							if (cam.WebPort == uri.Port) {
								return cam;
							}
					result = null;
				}
			}
			return result;
		}

		/// <summary>
		/// Adds a new Camera address to the address list.
		/// </summary>
		/// <param name="TheImageURI">The input IP address or host name.</param>
			/// <param name="TheDescription">Description of Camera</param>
		/// <param name="TheUsername">username for the camera.</param>
		/// <param name="ThePassword">password for the camera.</param>
		/// <returns>the camera address that was created.  If the camera address already exists,
		/// it returns null.</returns>
		static public CameraAddr AddCameraAddr(string TheImageURI, string TheDescription,
			string TheUsername, string ThePassword)
		{
			Uri					uri;
			CameraAddr			addr;
			CameraAddr			result;

			// The whole check, create and add sequence runs under the list lock, so two threads
			// adding the same URI cannot both pass the duplicate check. If the host is invalid or
			// cannot be resolved, the constructor throws CameraAddrException out of this method
			// before anything is added.
			lock(addrList) {
				if (String.IsNullOrEmpty(TheImageURI))
				{
					result = null;
				} else {
					// first verify the image URI
					try {
						uri = new Uri(TheImageURI);
					} catch {
						return null;
					}
					// next see if camera URI already exists
					foreach(CameraAddr cam in addrList)
						if (cam.HostName.ToLower() == uri.Host.ToLower()
							|| cam.HostIPAddress == uri.Host)
							if (cam.WebPort == uri.Port) {
								// An existing camera with the same host and port makes the call
								// return null without changing anything.
								return null;
							}
					// try to create Camera object
					addr = new CameraAddr(uri.Host, uri.Port);
					// camera was created add it to the list.
					addrList.Add(addr);
					// load username and password from the data file if it exists and none were given
					if (TheUsername == null && ThePassword == null && File.Exists(Path.Combine(Util.ProductPreferencePath, addrFile))) {
						// Saved credentials are looked up only when both were passed as null. If
						// the file has no matching entry, both become empty strings, which
						// HasLoginInfo counts as present.
						CameraAddr.LoadCameraAddr (addr.HostName, addr.HostIPAddress, out TheUsername, out ThePassword);
					}
					// set user name and password
					addr.Description = TheDescription;
					addr.Username = TheUsername;
					addr.Password = ThePassword;
					addr.ImagePath = uri.PathAndQuery;
					result = addr;
				}
			}
			return result;
		}

		/// <summary>
		/// Changes only the fields given: a port of zero or less and null strings leave the current
		/// values, while an empty string does replace them. Host and image path cannot be changed
		/// here, and the list lock is not taken.
		/// </summary>
		static public void ChangeInfo(CameraAddr TheAddress, int TheNewWebPort, string TheNewDescription, string TheNewUsername, string TheNewPassword)
		{
			if (TheAddress == null)
				return;

            if (TheNewWebPort > 0)
            {
                TheAddress.webPort = TheNewWebPort;
            }
            if (TheNewDescription != null)
			    TheAddress.Description = TheNewDescription;
            if (TheNewUsername != null)
			    TheAddress.Username = TheNewUsername;
            if (TheNewPassword != null)
			    TheAddress.Password = TheNewPassword;
		}

		/// <summary>
		/// Gets the Id of a Camera Address.
		/// </summary>
		public int Id
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the host name  (which may be empty).
		/// </summary>
		public string HostName
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the host IP address
		/// </summary>
		public string HostIPAddress
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the username of the camera.
		/// </summary>
		public string Username {
			get;
			set;
		}

		/// <summary>
		/// Gets the password of the camera.
		/// </summary>
		public string Password {
			get;
			set;
		}

		/// <summary>
		/// Gets whether the camera has login infomation.
		/// </summary>
		public bool HasLoginInfo {
			// Only null counts as missing, so the empty strings LoadCameraAddr returns when
			// nothing matches still count as login info.
			get { return Username != null && Password != null; }
		}

		/// <summary>
		/// Gets the base web port of the camera.
		/// </summary>
		public int WebPort
        {	get
            { return webPort; }
        }

		/// <summary>
		/// Gets the image path of the camera URI.
		/// This must be an absolute path. (starts with a "/")
		/// </summary>
		public string ImagePath
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the image URI of the camera.
		/// </summary>
		public string ImageURI
		{
			get { return "http://" + HostIPAddress + ":" + webPort
					+ ImagePath;
			}
		}

		/// <summary>
		/// Gets the name of an CameraAddr.  If the description is blank
		/// then the HostIPAddress is reutrned,  otherwise the description
		/// is returned.
		/// </summary>
		public string Name
		{
			get
			{
				if (String.IsNullOrEmpty(Description))
					return HostIPAddress;
				else
					return Description;
			}
		}

		/// <summary>
		/// Gets the Description of a Camera.
		/// </summary>
		public string Description
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the history of the camera address.
		/// </summary>
		public CameraHistory History
		{
			get;
			private set;
		}

        // private last successful refresh attempt time
        private DateTime lastRefreshTime = DateTime.MinValue;
        // private camera refresh thread
        static private Thread refreshThread;
        // the camera refresh index
        static private int refresh_index;

		// private webPort
		private int webPort = 80;

        /// <summary>
        /// Hides the default constructor.
        /// </summary>
        /// <param name="TheAddress">the input address.</param>
		private CameraAddr(string TheAddress, int TheWebPort)
		{
			// Order matters here. The id is taken first, so a later throw from ParseAddress leaves
			// that id unused. History receives this object only after host, IP and port are set.
			AssignId();
			ParseAddress(TheAddress);
			webPort = TheWebPort;
			History = new CameraHistory(this);
		}

		/// <summary>
		/// Retrieves the lock and initializes the Camera address id.
		/// </summary>
		private void AssignId()
		{
			lock(typeof(ClimateAddr)) {
				// Post-increment hands out 0, 1, 2 and so on in construction order, including to
				// objects whose constructor later throws.
				Id = idCounter++;
			}
		}

		/// <summary>
		/// processes the address and determines if it is and IP address or
		/// net name.
		/// </summary>
		/// <param name="TheAddress">the input address</param>
		/// <exception cref="CameraAddrException">if the address is invalid.</exception>
		private void ParseAddress(string TheAddress)
		{
			// verify the IP address
			if (Util.ValidHostIPAddress(TheAddress)) {
				// For an IP address, the reverse lookup result is stored as is without a check. A
				// host name that resolves to nothing is rejected below.
				HostIPAddress = TheAddress;
				HostName = Util.ReverseResolveHostName(HostIPAddress);
			} else if (Util.ValidHostName(TheAddress)) {
				HostName = TheAddress;
				HostIPAddress = Util.ResolveHostName(TheAddress);
				if (String.IsNullOrEmpty(HostIPAddress))
					throw new CameraAddrException(
						String.Format("Unable to resolve IP address for {0}",
						TheAddress));
			} else {
                throw new CameraAddrException(
					String.Format("Invalid Address {0}", TheAddress));
			}
		}

		/// <summary>
		/// Produces the string value of the camera address.
		/// </summary>
		/// <returns>The input IP address.</returns>
		public override string ToString()
		{
			StringBuilder	buf = new StringBuilder(256);
			// With host name 'cam1' and port 8080 this gives 'cam1 / ' followed by the IP and
			// ':8080'. An empty host name leaves just the IP and port.
			if (this.HostName != "")
				buf.AppendFormat("{0} / ", this.HostName);
			buf.AppendFormat("{0}:{1}", this.HostIPAddress, webPort);
			return buf.ToString();
		}

		public static string StringToHexString(string input)
		{
			// Each character becomes two digits taken from its upper and lower four bits, and a
			// '1' is put in front; 'AB' (codes 0x41, 0x42) becomes '14142'.
			char[] values = input.ToCharArray();
			StringBuilder hex = new StringBuilder();
			string hexArray = "0123456789ABCDEF";
			foreach (char letter in values)
			{
				hex.Append(hexArray[letter >> 4]);
				hex.Append(hexArray[letter & 0x0F]);
			}
			hex.Insert(0, "1");
			return hex.ToString();
		}

		public static string HexStringToString(string Hex)
		{
			// Drops the leading marker character, then turns each pair of digits into one
			// character. Each digit is upper-cased and used, as an offset from '0', to index
			// hexValue, so '14142' gives back 'AB'. The loop condition ignores a trailing unpaired
			// digit.
			Hex = Hex.Substring(1);

			char[] chars = new char[Hex.Length / 2];
			int[] hexValue = new int[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 
				0x07, 0x08, 0x09, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
				0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F };

			StringBuilder buf = new StringBuilder();

			int i = 0, j = 0;

			while (j < Hex.Length - 1)
			{
				chars[i] = (char)((hexValue[Char.ToUpper(Hex[j]) - '0'] << 4) | hexValue[Char.ToUpper(Hex[j + 1]) - '0']);
				buf.Append(chars[i]);
				j = j + 2;
				i++;
			}
			return buf.ToString();
		}

		static public void SaveCameraAddr() {
			XmlTextWriter		writer = null;

			// Holds the list lock for the whole write, so the file reflects one consistent list;
			// the file is rewritten from scratch each time. The Address attribute is the host name
			// when known, else the IP, and LoadCameraAddr compares against that value. Any failure
			// is reported through Event.Register rather than thrown.
			lock(addrList) {
				try {
					writer = new XmlTextWriter(
						Path.Combine(Util.ProductPreferencePath, addrFile),
						System.Text.Encoding.UTF8);
					writer.Formatting = Formatting.Indented;
					writer.WriteStartDocument(true);
					writer.WriteStartElement("caemras");
					foreach (CameraAddr addr in addrList) {
						writer.WriteStartElement("camera");
						writer.WriteAttributeString("Address", 
							!String.IsNullOrEmpty(addr.HostName) 
							? addr.HostName : addr.HostIPAddress);
						writer.WriteAttributeString("ImageUrl", addr.ImageURI);
						writer.WriteAttributeString("Username", Util.StringToHexString(addr.Username));
						writer.WriteAttributeString("Password", Util.StringToHexString(addr.Password));
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
					writer.WriteEndDocument();
					writer.Close();
				} catch (Exception e) {
					Event.Register(EventCategory.FileAccess, EventMsgType.Error,
						String.Format("Failed to save climate address file : {0}",
						e.Message));
				} finally {
					if (writer != null)
						writer.Close();
				}
			}
		}

		static public void LoadCameraAddr(string hostname, string ipaddress, out string username, out string password) {
			FileStream				stream = null;
			XmlTextReader			reader = null;

			// These defaults leave both outputs empty when the file is missing, unreadable or has
			// no matching camera. If several entries match, the last one read wins.
			username = String.Empty;
			password = String.Empty;

			try {
				stream = File.OpenRead(Path.Combine(Util.ProductPreferencePath, addrFile));
				reader = new XmlTextReader(
					new StreamReader(stream, System.Text.Encoding.UTF8));
				// Setting XmlResolver to null stops the reader from resolving external resources,
				// such as a DTD the file refers to.
				reader.XmlResolver = null;
				while (reader.Read()) {
					if (reader.NodeType == XmlNodeType.Element) {
						if (reader.Name == "camera") {
							string 	address 	= reader.GetAttribute("Address");
							string	imageUrl	= reader.GetAttribute("ImageUrl");
							string	un			= String.Empty;
							string	pw			= String.Empty;							
							// Both attributes are decoded for every camera element, before it is
							// known whether the element matches.
							un = CameraAddr.HexStringToString(reader.GetAttribute("Username"));
							pw = CameraAddr.HexStringToString(reader.GetAttribute("Password"));
							
							try {
								// Matching is exact and case-sensitive, against either the given
								// host name or the given IP.
								if (address == ipaddress || hostname == address) {
									username = un;
									password = pw;
								}
							} catch (Exception e) {
								Logger.Log(LogLevel.Low, "LoadClimateAddrs.AddClimateAddr Exception {0} : {1}",
									address, e.ToString());
							}
						}
					}
				}
				reader.Close();
				stream.Close();
			} catch (Exception e) {
				Event.Register(EventCategory.FileAccess, EventMsgType.Error,
					String.Format("Failed to load climate address file : {0}",
					e.Message));
			} finally {
				if (reader != null)
					reader.Close();
				if (stream != null)
					stream.Close();
			}
		}
		
		public static void StartRefresh()
		{
			// Only the first call starts a thread; later calls do nothing while refreshThread is
			// set.
			if (refreshThread == null) {
				refreshThread = new Thread(new ThreadStart(RefreshRoutine));
                refreshThread.Name = "CameraRefresh [Main]";
				refreshThread.Start();
			}
		}

		/// <summary>
		/// Creates the camera Refresh Thread
		/// </summary>
		private static void RefreshRoutine()
		{
			// Runs as long as refreshThread stays non-null. Each pass sleeps 500 ms and then
			// handles at most one camera.
			while(refreshThread != null) {
				try {
					Thread.Sleep(500);
				    CameraAddr			cam = null;
					lock(addrList) {
						// When the index passes the end it is reset, and that pass handles no
						// camera. With three cameras the cycle is 0, 1, 2, reset, so each camera
						// is visited about every two seconds. Only the pick happens under the
						// lock; the update runs outside it.
						if (addrList.Count-1 >= refresh_index) {
						    cam = (CameraAddr)addrList[refresh_index];
							refresh_index++;
						} else {
							refresh_index = 0;
						}
					}

					if (cam != null) {
						TimeSpan			delta 
							= DateTime.UtcNow - cam.lastRefreshTime;
						// A camera never refreshed still holds DateTime.MinValue and is updated at
						// once. After that, History.Update runs only when at least 30 seconds have
						// passed since the last successful update.
						if (DateTime.MinValue == cam.lastRefreshTime) {
							//	was never updated
							cam.History.Update(30);
							cam.lastRefreshTime = DateTime.UtcNow;
						} else if (delta.TotalSeconds >= 30) {
							// camera is refreshed every 30 seconds
							cam.History.Update(30);
							cam.lastRefreshTime = DateTime.UtcNow;
						}
					}
				} catch (Exception e) {
					// Errors are logged and the loop goes on to the next pass. If Update threw,
					// lastRefreshTime was not advanced, so that camera is retried on its next
					// visit.
					Logger.Log(LogLevel.Low, "CameraAddr RefreshRoutine Exception : {0}", e.Message);
				}
			}
		}
	}
}
