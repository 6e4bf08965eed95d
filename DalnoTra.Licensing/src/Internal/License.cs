/*
 * Models one license and converts it to and from a 16-byte license code bound to the licensee's
 * name and email. The field constructor stores members directly. The code constructor sends its
 * text through the Code setter, which unscrambles, checks and unpacks the code, or throws. CodeV2
 * does this work with the nested BinaryArray, a byte buffer with packing, XOR and MD5 helpers that
 * hash through MyMD5. Dates are stored as month counts from January 2003, with 0 read as
 * DateTime.MaxValue and 1 as DateTime.MinValue. Code is recomputed on every read, and Equals and
 * GetHashCode both go through it.
 */
using System;
using System.Text;

namespace DalnoTra.Licensing.Internal
{
	/// <summary>
	/// A License is a software license and its associated attributes.
	/// </summary>
	internal class License
	{
		/// <summary>
		/// Constructs a license object.
		/// </summary>
		/// <param name="name">The registered owner.</param>
		/// <param name="phone">The contact email address.</param>
		/// <param name="program">Product ID.</param>
		/// <param name="versionMajor">Major version number.</param>
		/// <param name="site">Number of seats.</param>
		/// <param name="expirationDate">Expiration date for temporary licenses.</param>
		/// <param name="upgradeDate">Expiration date for upgrades.</param>
		/// <param name="machine">Serial number for a specific machine.</param>
		/// <param name="sequence">User-defined numerical data.</param>
		public License( string name , string phone , uint program , uint versionMajor ,
		                uint site , DateTime expirationDate , DateTime upgradeDate , uint machine ,
		                uint sequence )
		{
			// Copy all from auto variables into the object's member variables.
			keyName = name;
			// keyName and keyPhone are readonly and are folded into every encode and decode, so a
			// code verifies only against the same name and email.
			keyPhone = phone;
			programID = program;
			version = versionMajor;
			maxUsers = site;
			machineCode = machine;
			sequenceNumber = sequence;
			
			// Set the expiration dates using their properties.
			ExpirationDate = expirationDate;
			// Setting through the properties stores month codes, so the day and time of both dates
			// are dropped at this point.
			UpgradeExpirationDate = upgradeDate;
		}
		
		/// <summary>
		/// Constructs a license object from the license code.
		/// </summary>
		/// <param name="name">The registered owner.</param>
		/// <param name="phone">The contact email address.</param>
		/// <param name="code">Tagged encoded license data.</param>
		public License( string name , string phone , string code )
		{
			// Copy the name and phone into our keys.
			keyName = name;
			// The Code setter throws when the checksum does not match this name and email, so a
			// failed construction is how an invalid code is reported.
			keyPhone = phone;
			
			// Set the encoded data using its property.
			Code = code;
		}
		
		/// <summary>
		/// Gets or sets the expiration date of the software.
		/// </summary>
		public DateTime ExpirationDate
		{
			get
			{
				// The stored month code is converted back, always to the first day of a month.
				return( ConvertToDateTime( expire ) );
			}

			set
			{
				expire = ConvertFromDateTime( value );
			}
		}
		
		/// <summary>
		/// Gets or sets the upgrade expiration date of the software.
		/// </summary>
		public DateTime UpgradeExpirationDate
		{
			get
			{
				return( ConvertToDateTime( upgrade ) );
			}

			set
			{
				upgrade = ConvertFromDateTime( value );
			}
		}
		
		/// <summary>
		/// Gets the registered owner.
		/// </summary>
		public string KeyName
		{
			get
			{
				return( keyName );
			}
		}
		
		/// <summary>
		/// Gets the contact email address.
		/// </summary>
		public string KeyPhone
		{
			get
			{
				return( keyPhone );
			}
		}
		
		/// <summary>
		/// Gets the major version number.
		/// </summary>
		public uint MajorVersion
		{
			get
			{
				return( version );
			}
		}
		
		/// <summary>
		/// Gets the product ID for the licensed program.
		/// </summary>
		public ProductId LicenseProductId
		{
			get
			{
				return( ( ProductId )programID );
			}
		}
		
		/// <summary>
		/// The common date origin for all license dates.
		/// </summary>
		static DateTime dateOrigin = new DateTime( 2003 , 1 , 1 );
		
		/// <summary>
		/// Converts a date code into a DateTime valuue.
		/// </summary>
		/// <param name="date">A date encoding.</param>
		/// <returns>A DateTime.</returns>
		static DateTime ConvertToDateTime( uint date )
		{
			// None is a special case.
			if ( date ==0 )
			{
				// Code 0 is returned as DateTime.MaxValue, so any comparison with a real date
				// finds it later.
				return( DateTime.MaxValue );
			}
			
			// Bogus also is a special case.
			if ( date ==1 )
			{
				// Code 1 is returned as DateTime.MinValue, which compares earlier than any real
				// date.
				return( DateTime.MinValue );
			}

			// Otherwise it's just encoded.
			return( dateOrigin.AddMonths( ( int )date ) );
		}
		
		/// <summary>
		/// Converts a DateTime value into a date code.
		/// </summary>
		/// <param name="date">A DateTime.</param>
		/// <returns>A date encoding.</returns>
		static uint ConvertFromDateTime( DateTime date )
		{
			// The maximum date is a special case.
			if ( date ==DateTime.MaxValue )
			{
				return( 0 );
			}
			
			// The minimum date is a special case.
			if ( date ==DateTime.MinValue )
			{
				// Other dates become months since the origin, with ChecksumOffset2, which is 12,
				// used as months per year. March 2005 encodes as 2 * 12 + 2 = 26, and
				// ConvertToDateTime turns 26 back into 1 March 2005.
				return( 1 );
			}
			
			// Otherwise it's just encoded.
			return( ( uint )( ( ( date.Year - dateOrigin.Year ) * ChecksumOffset2 ) + ( date.Month - dateOrigin.Month ) ) );
		}
		
		/// <summary>
		/// Equality test.
		/// </summary>
		/// <param name="x">Object to compare against.</param>
		/// <returns>true if both are equal.</returns>
		public override bool Equals(object x)
		{
			// x must be a License, because the cast throws otherwise. Both codes are computed
			// afresh, so each comparison runs several MD5 hashes.
			return( this.Code.Equals( ( ( License )x ).Code ) );
		}

		/// <summary>
		/// Hash code computation.
		/// </summary>
		/// <returns>A hash code.</returns>
		public override int GetHashCode()
		{
			// This matches Equals, since both are based on the code string.
			return( this.Code.GetHashCode() );
		}
		
		/// <summary>
		/// Null-safe equality test.
		/// </summary>
		/// <param name="x">A license.</param>
		/// <param name="y">A license.</param>
		/// <returns>true if both licenses are non-null and identical.</returns>
		public static bool Equals( License x , License y )
		{
			// Null test.
			if ( x ==null || y ==null )
			{
				// Unlike the instance Equals, a null on either side gives false instead of
				// throwing.
				return( false );
			}

			// Identity test.
			return( x.Code ==y.Code );
		}
		
		/// <summary>
		/// Layout of the 16-byte code. Offsets and widths count bytes, not bits: program 0, version
		/// 1, expire 2, upgrade 3, max users 4-5, sequence 6-7, machine 8-11, checksum 12-15. A
		/// value wider than its field keeps only its low bytes, so an expiry code above 255 does
		/// not survive.
		/// </summary>
		private const int ProgramOffset2 = 0;    /* Program license is valid for. */
		private const int ProgramBits2 = 1;
		private const int VersionOffset2 = 1;    /* Major version number. */
		private const int VersionBits2 = 1;
		private const int ExpireOffset2 = 2;     /* Time until trial expires, 0 - not a trial (forever). */
		private const int ExpireBits2 = 1;
		private const int UpgradeOffset2 = 3;    /* Current plus next 12 months, 0 - forever. */
		private const int UpgradeBits2 = 1;
		private const int MaxUserOffset2 = 4;    /* Maximum users, 0 - unlimited. */
		private const int MaxUserBits2 = 2;
		/// <summary>
		/// ChecksumOffset2 also serves as months per year in ConvertFromDateTime, so changing it
		/// changes how dates encode.
		/// </summary>
		private const int ChecksumOffset2 = 12;  /* Embedded checksum. */
		private const int ChecksumBits2 = 4;
		private const int MachineOffset2 = 8;    /* Machine hardware code. */
		private const int MachineBits2 = 4;
		private const int SequenceOffset2 = 6;   /* General purpose user field. */
		private const int SequenceBits2 = 2;

		/// <summary>
		/// Gets the TEA key.
		/// </summary>
		private uint[] teaKey
		{
			get
			{
				return( TEA.CreateKey( Encoding.ASCII.GetBytes( "TEA_KEY_PHRASE_PLACEHOLDER" ) ) );
			}
		}
		
		/// <summary>
		/// Gets an encoded key based on this object.
		/// </summary>
		private string CodeV2
		{
			// Builds the code in three layers: packed fields with a zeroed checksum, then an XOR
			// keyed by that checksum, then an XOR with the MD5 of name plus email. The result is
			// 16 bytes as uppercase hex in dash-separated pairs, eight groups of four digits.
			get
			{
				// Spam the code into an array of bytes.
				BinaryArray code = new BinaryArray( 16 );
				// SetInteger writes each field little-endian into its slot, and the unchecked
				// casts keep the uint bit patterns.
				code.SetInteger( unchecked( ( int )programID ) , ProgramOffset2 , ProgramBits2 );
				code.SetInteger( unchecked( ( int )version ) , VersionOffset2 , VersionBits2 );
				code.SetInteger( unchecked( ( int )maxUsers ) , MaxUserOffset2 , MaxUserBits2 );
				code.SetInteger( unchecked( ( int )expire ) , ExpireOffset2 , ExpireBits2 );
				code.SetInteger( unchecked( ( int )upgrade ) , UpgradeOffset2 , UpgradeBits2 );
				code.SetInteger( unchecked( ( int )machineCode ) , MachineOffset2 , MachineBits2 );
				code.SetInteger( unchecked( ( int )sequenceNumber ) , SequenceOffset2 , SequenceBits2 );

				// Zero out the checksum in preparation.
				code.SetInteger( 0 , ChecksumOffset2 , ChecksumBits2 );

				// Generate a MD5 hash on the unauthenticated license code.
				BinaryArray md5 = new BinaryArray( code.Md5 , 0 , ChecksumBits2 );

				// Scramble the code with the hash of the checksum and
				// then store the checksum in its place.
				code.Xor( 0 , md5.Md5 , 0 , 16 );
				// The checksum is the first four bytes of the MD5 of the code with zeroed checksum
				// bytes. All 16 bytes are XORed with the MD5 of that checksum, then the checksum
				// replaces bytes 12 to 15 so the reader can recover it and undo the XOR.
				code.Copy( ChecksumOffset2 , md5 , 0 , 4 );

				// Pad the users name up to 16 bytes by xoring on top
				// of itself until the required size is obtained.  Any
				// data over 16 bytes will be dropped.
				code.Xor( 0 , BinaryArray.GetMd5( Transform.StripNonAlphaNum( keyName + KeyPhone ) ) , 0 , 16 );

				// Good as any place for the result is the license code.
				return( code.HexString );
			}

			set
			{
				// Spam the code into an array of bytes.
				BinaryArray code = new BinaryArray( 16 );
				// Parsing drops any non-hex character and replaces the buffer, so dashes and
				// spaces are ignored. Fewer than 16 parsed bytes make the Xor below run past the
				// end and throw.
				code.HexString = value;
				
				// Pad the users name up to 16 bytes by xoring on top
				// of itself until the required size is obtained.  Any
				// data over 16 bytes will be dropped.
				code.Xor( 0 , BinaryArray.GetMd5( Transform.StripNonAlphaNum( keyName + KeyPhone ) ) , 0 , 16 );

				// Pluck off the checksum into its own byte array
				// and xor everything else together, md5 it, and
				// finally verify.
				BinaryArray have = new BinaryArray( code , ChecksumOffset2 , 4 );
				// The getter's layers are undone in reverse. The name layer came off above, and
				// the checksum is read out. Its hash XOR is now reversed for bytes 0 to 11, and
				// bytes 12 to 15 are zeroed because the getter hashed them as zeros.
				code.Xor( 0 , have.Md5 , 0 , 16 );
				code.Zero( ChecksumOffset2 , 4 );
				// The checksum is recomputed exactly as the getter did and the four bytes are
				// compared. A mismatch throws before any member is assigned, so the previous field
				// values stay in place.
				BinaryArray md5 = new BinaryArray( code.Md5 , 0 , 4 );
				if ( md5.Equals( have ) ==false )
				{
					throw( new Exception( string.Format( "checksum doesn't match: given {0}, computed {1}" , have , md5 ) ) );
				}

				// All clear; unload the members.
				programID = ( uint )code.GetInteger( ProgramOffset2 , ProgramBits2 );
				// Fields are unpacked only after the checksum matched; GetInteger reads each slot
				// little-endian, mirroring SetInteger.
				version = ( uint )code.GetInteger( VersionOffset2 , VersionBits2 );
				maxUsers = ( uint )code.GetInteger( MaxUserOffset2 , MaxUserBits2 );
				expire = ( uint )code.GetInteger( ExpireOffset2 , ExpireBits2 );
				upgrade = ( uint )code.GetInteger( UpgradeOffset2 , UpgradeBits2 );
				machineCode = ( uint )code.GetInteger( MachineOffset2 , MachineBits2 );
				sequenceNumber = ( uint )code.GetInteger( SequenceOffset2 , SequenceBits2 );
			}
		}
		
		/// <summary>
		/// Gets an encoded key for this object.
		/// </summary>
		public string Code
		{
			get
			{
				// Every read recomputes the code from the current fields, name and email.
				return( CodeV2 );
			}

			set
			{
				// This can throw when the checksum fails; the API methods catch that and report an
				// invalid code.
				CodeV2 = value;
			}
		}
		
		/// <summary>
		/// Returns the key information.
		/// </summary>
		public string Description
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				// Product 0 is shown as "Any Product", matching ValidateLicenseCode, which accepts
				// 0 for every product.
				sb.AppendFormat( "       Product: {0}\r\n" , ( int )LicenseProductId == 0 ? "Any Product" : LicenseProductId.ToString() );
				if ( version !=0 )
				{
					sb.AppendFormat( "       Version: v{0}.x\r\n" , version );
				}
				sb.AppendFormat( "         Seats: {0}\r\n" , maxUsers !=0 ? maxUsers.ToString() : "Unlimited" );
				// Zero fields mean no limit and are printed as Unlimited or Forever instead of
				// being converted to a date.
				sb.AppendFormat( "Upgrades Until: {0}\r\n" , upgrade !=0 ? UpgradeExpirationDate.ToShortDateString() : "Forever" );
				if ( expire !=0 )
				{
					sb.AppendFormat( "    Expires On: {0}\r\n" , ExpirationDate.ToShortDateString() );
				}
				if ( machineCode !=0 )
				{
					sb.AppendFormat( " Serial Number: {0:X}\r\n" , machineCode );
				}
				// Unlike DescriptionWithoutInput, this text repeats the name, the email and the
				// code itself.
				sb.AppendFormat( " Registered To: {0}\r\n" , keyName );
				sb.AppendFormat( " Email Address: {0}\r\n" , keyPhone );
				sb.AppendFormat( "  License Code: {0}\r\n" , Code );
				return( sb.ToString() );
			}
		}
		
		/// <summary>
		/// Returns the key information.
		/// </summary>
		public string DescriptionWithoutInput
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				sb.AppendFormat( "       Product: {0}\r\n" , ( int )LicenseProductId == 0 ? "Any Product" : LicenseProductId.ToString() );
				if ( version !=0 )
				{
					sb.AppendFormat( "       Version: v{0}.x\r\n" , version );
				}
				sb.AppendFormat( "         Seats: {0}\r\n" , maxUsers !=0 ? maxUsers.ToString() : "Unlimited" );
				// Expiry is always listed here, with "Never Expires" for 0, while Description
				// leaves that line out.
				sb.AppendFormat( "    Expires On: {0}\r\n" , expire !=0 ? ExpirationDate.ToShortDateString() : "Never Expires" );
				sb.AppendFormat( "Upgrades Until: {0}\r\n" , upgrade !=0 ? UpgradeExpirationDate.ToShortDateString() : "Forever" );
				if ( machineCode !=0 )
				{
					sb.AppendFormat( "Only valid for serial number: {0:X}\r\n" , machineCode );
				}
				return( sb.ToString() );
			}
		}

		/// <summary>
		/// Gets the maximum number of seats.
		/// </summary>
		public uint MaxUsers
		{
			get
			{
				return( maxUsers );
			}
		}

		// Member variables.
		private readonly string keyName;        // Username registered to this key.
		private readonly string keyPhone;       // The email address registered to this key.
		private uint programID;                 // Product code.
		private uint version;                   // Major version number.
		private uint expire;                    // Software expiration date for trial programs.
		private uint upgrade;                   // Software upgrade expiration date.
		private uint machineCode;               // I.D. of machine which license can be locked to.
		private uint maxUsers;                  // Number of seats to whom the software can be distributed.
		private uint sequenceNumber;			// User-defined data.
		
		// Inner class imitates using a byte array for the license data.
		private class BinaryArray
		{
			/// <summary>
			/// BinaryArray wraps one byte array, a. The byte[] constructor keeps the caller's array
			/// rather than copying it, so later edits through either reference show in both.
			/// </summary>
			public BinaryArray( int length )
			{
				a = new byte[ length ];
			}
			
			public BinaryArray( byte[] src )
			{
				a = src;
			}
			
			public BinaryArray( BinaryArray src )
			{
				// Clone gives this instance an independent copy of src's bytes.
				a = ( byte[] )src.a.Clone();
			}
			
			public BinaryArray( BinaryArray src , int offset , int length )
			{
				a = new byte[ length ];
				for ( int i = 0 ; i !=length ; i++ )
				{
					// Copies a window of src; a window past src's end throws.
					a[ i ] = src.a[ i + offset ];
				}
			}
			
			public string HexString
			{
				get
				{
					// Dump the array into the stringbuilder.
					StringBuilder sb = new StringBuilder();
					for ( int i = 0 ; i !=a.Length ; i++ )
					{
						// A dash goes before every even index after the first, so 16 bytes print
						// as eight groups of four uppercase hex digits.
						if ( ( i > 0 && ( i % 2 ) ==0 ) == true )
						{
							sb.Append( "-" );
						}
						sb.Append( a[ i ].ToString( "X2" ) );
					}
					return( sb.ToString() );
				}
				
				set
				{
					// Spam a stringbuilder so we can remove non-hex
					// characters into a hex-only buffer.
					StringBuilder sb = new StringBuilder();
					
					// Just all lower case everything.
					string temp = value.ToLower();
					
					// Strip any non-hex characters away.
					foreach ( char ch in temp )
					{
						// After lower-casing, only 0-9 and a-f survive. The getter's dashed
						// output, lowercase input and spaced input all parse alike, and an odd
						// leftover digit is dropped by the halving below.
						if ( ( ch >= 'a' && ch <= 'f' ) || ( ch >= '0' && ch <= '9' ) )
						{
							sb.Append( ch );
						}
					}
					string stripped = sb.ToString();
					
					// Allocate a new array with enough room for implicit byte decoding.
					a = new byte[ stripped.Length / 2 ];
					
					// Convert the components.
					for ( int i = 0 ; i !=a.Length ; i++ )
					{
						a[ i ] = byte.Parse( stripped.Substring( i * 2 , 2 ) , System.Globalization.NumberStyles.HexNumber );
					}
				}
			}
			
			/// <summary>
			/// Gets the MD5 hash of this object's array.
			/// </summary>
			public BinaryArray Md5
			{
				get
				{
					// Hashes the ASCII of HexString, dashes included, not the raw bytes; both the
					// getter and the setter of CodeV2 depend on this exact form.
					return( BinaryArray.GetMd5( HexString ) );
				}
			}
			
			public byte this[ int k ]
			{
				get
				{
					return( a[ k ] );
				}

				set
				{
					a[ k ] = value;
				}
			}
			
			public int GetInteger( int offset , int length )
			{
				int accx = 0;
				for ( int i = 0 ; i !=length ; i++ )
				{
					// Reads little-endian: byte offset + i goes to bits 8*i. A four-byte field
					// whose top byte is 0x80 or more comes back negative as an int, and the
					// caller's uint cast restores the bit pattern.
					accx |= a[ offset + i ] << ( 8 * i );
				}
				return( accx );
			}
			
			public void SetInteger( int x , int offset , int length )
			{
				for ( int i = 0 ; i !=length ; i++ )
				{
					// Writes the low length bytes of x, lowest first; higher bytes are dropped
					// without error.
					a[ i + offset ] = ( byte )( ( x >> ( 8 * i ) ) & 0xff );
				}
			}
			
			public void Xor( int dstOffset , BinaryArray src , int srcOffset , int length )
			{
				for ( int i = 0 ; i !=length ; i++ )
				{
					// src must hold at least srcOffset + length bytes. The 16-byte MD5 results
					// used by CodeV2 exactly cover the 16-byte code.
					a[ i + dstOffset ] = ( byte )( ( src[ i + srcOffset ] ^ a[ i + dstOffset ] ) & 0xff );
				}
			}
			
			public void Copy( int dstOffset , BinaryArray src , int srcOffset , int length )
			{
				for ( int i = 0 ; i !=length ; i++ )
				{
					a[ i + dstOffset ] = src[ i + srcOffset ];
				}
			}
			
			public void Zero( int dstOffset , int length )
			{
				for ( int i = 0 ; i !=length ; i++ )
				{
					a[ i + dstOffset ] = 0;
				}
			}
			
			public static BinaryArray GetMd5( byte[] bytes )
			{
				// Get the MD5.
				MyMD5 md5 = new MyMD5();
				byte[] buffer = new byte[ 32 ];
				// MyMD5.Hash returns a new 16-byte array, which replaces the buffer allocated
				// above.
				buffer = md5.Hash( bytes );

				// Package and return the array.
				BinaryArray ba = new BinaryArray( buffer );
				return( ba );
			}
			
			public static BinaryArray GetMd5( string str )
			{
				// Just convert the string to ASCII and hash it.
				ASCIIEncoding ascii = new ASCIIEncoding();
				return( GetMd5( ascii.GetBytes( str ) ) );
			}
			
			public override string ToString()
			{
				return( HexString );
			}

			public override bool Equals(object x)
			{
				// x must be a BinaryArray. Contents are compared length first, then byte by byte.
				byte[] other = ( ( BinaryArray )x ).a;
				if ( a.Length != other.Length )
				{
					return false;
				}
				int i = a.Length;
				while ( i-- > 0 )
				{
					if ( a[ i ] != other[ i ] )
					{
						return false;
					}
				}
				return true;
			}
			
			public override int GetHashCode()
			{
				return( this.a.GetHashCode() );
			}
			
			private byte[] a;
		}
	}
}
