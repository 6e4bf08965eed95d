namespace OEM
{
	/// <summary>
	/// Names of this build: the console name (page titles, HTTP User-Agent, manual), the support
	/// e-mail address and the short company name.
	/// </summary>
	public static class variables
	{
		public static readonly string productConsoleName = "Climate Monitoring Console";
		public static readonly string productSupport = "support@example.com";
		public static readonly string productCompanyShort = "Zalbezo";
	}
}
