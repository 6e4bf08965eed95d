/*
 * Checks license codes from end to end. A code made by CreateLicenseCode for a site and email is
 * checked by ValidateLicenseCode against a major version and a build date. ValidateLicenseCode
 * returns null when it accepts the code and a message when it refuses it, and DescribeLicenseCode
 * lists the code. The last test covers turning bytes into text.
 */
using System;
using DalnoTra.Licensing;
using DalnoTra.Licensing.Internal;
using Xunit;

namespace Tests
{
	public class LicensingTests
	{
		// Dates are month counts from 2003 in one byte, so they stay before mid-2024.
		static readonly DateTime Build = new DateTime(2010, 6, 1);

		static string Create(uint version, DateTime expires, DateTime upgrades)
		{
			// Every code here is bound to this site and email, so checking it under another site
			// or email must fail.
			return LicensingAPI.CreateLicenseCode("Test Site", "test@example.org", version, expires, upgrades, 0);
		}

		[Fact]
		public void CreatedCodeValidatesAndIsDescribed()
		{
			string code = Create(3, DateTime.MaxValue, DateTime.MaxValue);
			Assert.Null(LicensingAPI.ValidateLicenseCode("Test Site", "test@example.org", code, 3, Build));
			string description = LicensingAPI.DescribeLicenseCode("Test Site", "test@example.org", code);
			Assert.Contains("Version: v3.x", description);
			Assert.Contains("Registered To: Test Site", description);
			Assert.Contains(code, description);
		}

		[Fact]
		public void InvalidCodesAreRefusedWithTheirMessage()
		{
			string code = Create(3, DateTime.MaxValue, DateTime.MaxValue);
			Assert.Contains("invalid", LicensingAPI.ValidateLicenseCode("Other Site", "test@example.org", code, 3, Build));
			Assert.Contains("invalid", LicensingAPI.ValidateLicenseCode("Test Site", "test@example.org", "not-a-code", 3, Build));
			Assert.Equal("Invalid license code!", LicensingAPI.DescribeLicenseCode("Test Site", "x@example.org", code));

			// This code is built through License directly with other constructor arguments, and it
			// gets its own product message instead of the invalid-code message.
			string other = new License("Test Site", "test@example.org", 2, 3, 0, DateTime.MaxValue, DateTime.MaxValue, 0, 0).Code;
			Assert.Equal("This license code is for a different product.", LicensingAPI.ValidateLicenseCode("Test Site", "test@example.org", other, 3, Build));
		}

		[Fact]
		public void VersionExpiryAndUpgradeLimitsAreEnforced()
		{
			Assert.Contains("higher than 4.x", LicensingAPI.ValidateLicenseCode("Test Site", "test@example.org", Create(4, DateTime.MaxValue, DateTime.MaxValue), 3, Build));
			Assert.Contains("expired", LicensingAPI.ValidateLicenseCode("Test Site", "test@example.org", Create(3, new DateTime(2012, 1, 1), DateTime.MaxValue), 3, Build));
			// Upgrades that end before Build are refused, and the next line shows that an upgrade
			// end after Build passes.
			Assert.Contains("upgrades until", LicensingAPI.ValidateLicenseCode("Test Site", "test@example.org", Create(3, DateTime.MaxValue, new DateTime(2009, 1, 1)), 3, Build));
			Assert.Null(LicensingAPI.ValidateLicenseCode("Test Site", "test@example.org", Create(3, DateTime.MaxValue, new DateTime(2011, 1, 1)), 3, Build));
		}

		[Fact]
		public void BytesWithoutPreambleAreReadAsUtf8WhenWellFormed()
		{
			string text = "Rack \u00b0C \U0001F321";
			// UTF-8 bytes without a preamble decode as UTF-8 even though ASCII is given, so the
			// degree sign and the character outside the Basic Multilingual Plane both survive.
			Assert.Equal(text, Transform.GetStringFromBytes(System.Text.Encoding.UTF8.GetBytes(text), System.Text.Encoding.ASCII));
		}
	}
}
