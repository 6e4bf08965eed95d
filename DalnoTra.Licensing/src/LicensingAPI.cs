/*
 * Public entry points that create, validate and describe license codes, each by building a License
 * and reading its properties. Validation and description report bad input as text rather than as
 * an exception: the License constructor throws when a code does not match the name and email, and
 * both methods turn that into a message. ValidateLicenseCode returns null on success, and
 * otherwise the message for the first failed check. The checks run in order: code integrity,
 * product, version, expiry, then upgrade window.
 */
using System;
using DalnoTra.Licensing.Internal;

namespace DalnoTra.Licensing
{
	/// <summary>
	/// High level license code API access.
	/// </summary>
	public sealed class LicensingAPI
	{
		/// <summary>
		/// Generates a major.minor version license code.
		/// </summary>
		/// <param name="registeredTo">Licensee name.</param>
		/// <param name="email">Licensee email address.</param>
		/// <param name="versionMajor">Accepted version range.</param>
		/// <param name="expirationDate">Expiration date.</param>
		/// <param name="upgradeDate">Upgrade expiration date.</param>
		/// <param name="userData">Custom licensee data.</param>
		/// <returns>A license code.</returns>
		public static string CreateLicenseCode( string registeredTo , string email , uint versionMajor , DateTime expirationDate ,
		                                        DateTime upgradeDate , ushort userData )
		{
			// Create a new license object with the information.
			License license = new License( registeredTo , email , 1 , versionMajor ,
			                               0 , expirationDate , upgradeDate , 0 , userData );
			// The product is fixed at 1, and seats and machine at 0. userData goes into the
			// two-byte sequence field, so every ushort value fits. Reading Code runs the full
			// encoding.
			return( license.Code );
		}
		
		/// <summary>
		/// Validates a license code.
		/// </summary>
		/// <param name="registeredTo">Licensee name.</param>
		/// <param name="email">Licensee email address.</param>
		/// <param name="code">License code.</param>
		/// <param name="productMajorVersionNumber">Major version number for the product.</param>
		/// <param name="productBuildDate">Product build date.</param>
		/// <returns>Null when license is valid, otherwise an error message.</returns>
		public static string ValidateLicenseCode( string registeredTo , string email , string code , uint productMajorVersionNumber , DateTime productBuildDate )
		{
			// Create the license object and see if it's even valid.
			License license;
			try
			{
				// Any exception, whether a checksum mismatch or a code too short to parse, lands
				// in the catch below.
				license = new License( registeredTo , email , code );
			}
			catch ( Exception )
			{
				return( "This license code is invalid.  Double-check all three fields: Registered To, E-Mail Address, and the License Code." );
			}

			// Check for an incorrect program code.
			if ( ( int )license.LicenseProductId !=0 && license.LicenseProductId !=ProductId.Console )
			{
				// Product 0 passes for every product; any other value must equal
				// ProductId.Console.
				return( "This license code is for a different product." );
			}
			
			// Check for an incorrect version number.
			if ( license.MajorVersion !=0 && license.MajorVersion > productMajorVersionNumber )
			{
				// Version 0 accepts any installed version. Otherwise a license rejects older
				// installs: a v3 code fails on v2 software but passes on v4.
				return( string.Format( "This license code is valid only for versions higher than {0}.x; the installed software is v{1}.x." , license.MajorVersion , productMajorVersionNumber ) );
			}
			
			// Check for an expired license.
			DateTime expireDate = license.ExpirationDate;
			// A license with no expiry decodes to DateTime.MaxValue and always passes. Dates
			// decode to the first of their month, so a license stops working at the start of its
			// expiry month.
			if ( expireDate.CompareTo( DateTime.Now ) < 0 )
			{
				return( string.Format( "This temporary license expired on {0}." , license.ExpirationDate.ToLongDateString() ) );
			}

			// Check for a build newer than the upgrade expiration.
			DateTime upgradeDate = license.UpgradeExpirationDate;
			// The upgrade date is compared with the build date, not with today, so older builds
			// keep working after the upgrade window closes.
			if ( upgradeDate.CompareTo( productBuildDate ) < 0 )
			{
				return( string.Format( "This license is only good for product upgrades until {0}.  You can still use this license with older versions of this software." , license.UpgradeExpirationDate.ToLongDateString() ) );
			}
			
			// Valid.
			return( null );
		}
		
		/// <summary>
		/// Decodes a license code into a friendly string.
		/// </summary>
		/// <param name="registeredTo">Licensee name.</param>
		/// <param name="email">Licensee email address.</param>
		/// <param name="code">License code.</param>
		/// <returns>A friendly description, or an error message when the code is invalid.</returns>
		public static string DescribeLicenseCode( string registeredTo , string email , string code )
		{
			// Create the license object and see if it's even valid.
			License license;
			try
			{
				license = new License( registeredTo , email , code );
			}
			catch ( Exception )
			{
				// The exception's details are discarded; only this fixed text is returned.
				return( "Invalid license code!" );
			}
			
			// Return a description.
			return( license.Description );
		}
	}
}
