using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace GarroZo
{
	/// <summary>
	/// Web console login. Passwords are kept as MD5 hex text. A login gets a random session key,
	/// sent as the "login" cookie, and the realm of the password it matched: 0 admin, 1 control,
	/// 2 view. The user name is not checked. A session ends on logout, or when it has not been
	/// used for SessionTimeout minutes (0 = never).
	/// </summary>
	public static class Login
	{
		private const int sessionTimeoutDefault = 30;
		private const int minSessionTimeout = 0;
		private const int maxSessionTimeout = 10080;

		private static readonly object sync = new object();
		private static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
		private static Dictionary<string, DateTime> keys = new Dictionary<string, DateTime>();

		public static string DefaultPassword { get { return ConvertToMD5("admin"); } }
		public static string DefaultControlPassword { get { return ConvertToMD5("control"); } }
		public static string DefaultViewPassword { get { return ConvertToMD5("view"); } }

		public static string Password { get; set; } = DefaultPassword;
		public static string ControlPassword { get; set; } = DefaultControlPassword;
		public static string ViewPassword { get; set; } = DefaultViewPassword;

		public static int SessionTimeoutDefault { get { return sessionTimeoutDefault; } }
		public static int MinSessionTimeout { get { return minSessionTimeout; } }
		public static int MaxSessionTimeout { get { return maxSessionTimeout; } }
		public static int SessionTimeout { get; set; } = sessionTimeoutDefault;

		/// <summary>
		/// Session key to its realm.
		/// </summary>
		public static readonly Dictionary<string, int> realm = new Dictionary<string, int>();

		/// <summary>
		/// Session key to the time it was last used. Setting null drops every session key.
		/// </summary>
		public static Dictionary<string, DateTime> Keys
		{
			get { lock (sync) return keys; }
			set { lock (sync) keys = value ?? new Dictionary<string, DateTime>(); }
		}

		public static bool LoggedInWithCookie { get; set; }

		public static string ConvertToMD5(string text)
		{
			using (MD5 md5 = MD5.Create())
			{
				StringBuilder sb = new StringBuilder();
				foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")))
					sb.Append(b.ToString("x2"));
				return sb.ToString();
			}
		}

		public static string ParseSessionTimeoutStr(string TheSessionTimeoutStr, ref int TheResult)
		{
			try
			{
				TheResult = Int32.Parse(TheSessionTimeoutStr);
			}
			catch (Exception)
			{
				TheResult = -1;
				return String.Format("'{0}' is not a number", TheSessionTimeoutStr);
			}

			if (TheResult < minSessionTimeout || TheResult > maxSessionTimeout)
			{
				TheResult = -1;
				return String.Format("The value '{0}' is out of range", TheSessionTimeoutStr);
			}
			return null;
		}

		/// <summary>
		/// Returns a new session key when the password matches one of the three passwords,
		/// otherwise null.
		/// </summary>
		public static string Validate(string user, string pwd)
		{
			string hash = ConvertToMD5(pwd);
			int matchedRealm;
			if (hash == Password)
				matchedRealm = 0;
			else if (hash == ControlPassword)
				matchedRealm = 1;
			else if (hash == ViewPassword)
				matchedRealm = 2;
			else
				return null;

			byte[] bytes = new byte[16];
			lock (sync)
			{
				foreach (string old in new List<string>(keys.Keys))
					if (Expired(old))
						Drop(old);
				rng.GetBytes(bytes);
				string key = BitConverter.ToString(bytes).Replace("-", "");
				keys[key] = DateTime.UtcNow;
				realm[key] = matchedRealm;
				return key;
			}
		}

		/// <summary>
		/// True when the cookie holds a live session key; using it restarts its timeout.
		/// </summary>
		public static bool Validate(string cookie)
		{
			lock (sync)
			{
				if (!keys.ContainsKey(cookie))
					return false;
				if (Expired(cookie))
				{
					Drop(cookie);
					return false;
				}
				keys[cookie] = DateTime.UtcNow;
				return true;
			}
		}

		public static void Logout(string cookie)
		{
			lock (sync)
				Drop(cookie);
		}

		private static bool Expired(string key)
		{
			return SessionTimeout > 0 && DateTime.UtcNow - keys[key] > TimeSpan.FromMinutes(SessionTimeout);
		}

		private static void Drop(string key)
		{
			keys.Remove(key);
			realm.Remove(key);
		}
	}
}
