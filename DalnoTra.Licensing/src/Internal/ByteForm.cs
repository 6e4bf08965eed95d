/*
 * Turns bytes into text and back in two alphabets: a 16-letter nibble alphabet where each byte
 * becomes two letters, and lowercase hexadecimal. The nibbles list is the lookup table in both
 * directions. A nibble value indexes a letter when encoding, and IndexOf maps a letter back to its
 * value when decoding. EncodeString and DecodeString layer UTF-8 on top of the nibble form. The
 * ClearText pair adds or checks a marker prefix and passes strings without it through unchanged.
 * Decoding nibble text skips stray characters, while decoding hex text assumes only digits and
 * lowercase letters.
 */
using System;
using System.Text;
using System.Collections;

namespace DalnoTra.Licensing.Internal
{
	/// <summary>
	/// Various byte transformation utilities.
	/// </summary>
	public sealed class ByteForm
	{
		/// <summary>
		/// The nibble characters used in this class.
		/// </summary>
		private static ArrayList nibbles = ArrayList.Adapter( new char[] { 'Y' , 'F' , 'B' , 'E' , 'G' , 'A' , 'H' , 'J' , 'X' , 'K' , 'C' , 'L' , 'W' , 'R' , 'D' , 'S' } );
		
		/// <summary>
		/// Strips out all but the nibble characters from a string.
		/// </summary>
		/// <param name="src">The source string.</param>
		/// <returns>A string.</returns>
		private static string StripToNibbles( string src )
		{
			// Allocate a string builder.
			StringBuilder sb = new StringBuilder();
			
			// Loop through the source string.  For all basic nibble
			// characters, accumulate them into the destination.
			foreach ( char ch in src )
			{
				// Upper-casing before the lookup makes input case-insensitive, so "yf" is kept as
				// "YF". Every other character, including spaces and separators, is dropped.
				if ( nibbles.Contains( System.Char.ToUpper( ch ) ) )
				{
					sb.Append( System.Char.ToUpper( ch ) );
				}
			}
			
			// Return the result.
			return( sb.ToString() );
		}
		
		/// <summary>
		/// Converts a byte array to a string.
		/// </summary>
		/// <param name="data">The byte array to convert.</param>
		/// <returns>A string.</returns>
		public static string BytesToString( byte[] data )
		{
			// When there's no data, there's no string.
			if ( data.Length ==0 )
			{
				// Returning early is required: a StringBuilder cannot be created with a maximum
				// capacity of zero, which is what an empty array would ask for below.
				return( "" );
			}
			
			// Allocate a string builder with two bytes per character.
			StringBuilder sb = new StringBuilder( data.Length * 2 , data.Length * 2 );
			
			// Loop through the source bytes.
			foreach ( byte b in data )
			{
				// The high nibble is written first, then the low one: byte 0x5A gives nibbles[5]
				// then nibbles[10], i.e. "AC". The builder's maximum capacity is exactly two
				// characters per byte, so it is never exceeded.
				sb.AppendFormat( "{0}{1}" , ( char )nibbles[ ( b >> 4 ) ] , ( char )nibbles[ ( b & 0xF ) ] );
			}
			
			// Return the result.
			return( sb.ToString() );
		}
		
		/// <summary>
		/// Converts a byte array to a string.
		/// </summary>
		/// <param name="data">The byte array to convert.</param>
		/// <param name="offset">The starting offset within the array.</param>
		/// <param name="length">The number of bytes within the array.</param>
		/// <returns>A string.</returns>
		public static string BytesToString( byte[] data , int offset , int length )
		{
			// When there's no data, there's no string.
			if ( length ==0 )
			{
				// As in the other overload, this return keeps a zero length away from the
				// zero-maximum StringBuilder below.
				return( "" );
			}
			
			// Allocate a string builder with two bytes per character.
			StringBuilder sb = new StringBuilder( length * 2 , length * 2 );
			
			// Loop through the source bytes.
			while ( --length >=0 )
			{
				// offset advances while length counts down, so exactly length bytes starting at
				// offset are read. A range past the end of data throws IndexOutOfRangeException.
				byte b = data[ offset++ ];
				sb.AppendFormat( "{0}{1}" , ( char )nibbles[ ( b >> 4 ) ] , ( char )nibbles[ ( b & 0xF ) ] );
			}
			
			// Return the result.
			return( sb.ToString() );
		}
		
		/// <summary>
		/// Converts a byte array to a string.
		/// </summary>
		/// <param name="data">The byte array to convert.</param>
		/// <param name="separator">A character to separate groupings.</param>
		/// <param name="grouping">The number of bytes in a group ( 2 to 4 ).</param>
		/// <returns>A string.</returns>
		public static string BytesToString( byte[] data , char separator , int grouping )
		{
			// Allocate a work counter and a string builder with room
			// for two bytes per character.
			int curr = 0;
			// curr counts output characters, two per byte, so grouping is measured in characters.
			// With grouping 4 and separator '-', three bytes come out as four letters, a dash,
			// then two letters. A grouping of 0 throws DivideByZeroException on the first byte.
			StringBuilder sb = new StringBuilder();
			
			// Loop through the source bytes.
			foreach ( byte b in data )
			{
				// Test for the start of a new group.
				if ( ( ( curr % grouping ) ==0 && curr > 0 ) == true )
				{
					// The separator is written before a new group rather than after one, so the
					// output never starts or ends with it.
					sb.Append( separator );
				}

				// Append this byte takes two characters.
				sb.AppendFormat( "{0}{1}" , ( char )nibbles[ ( b >> 4 ) ] , ( char )nibbles[ ( b & 0xF ) ] );

				// Two more characters are in use.
				curr +=2;
			}
			
			// Return the result.
			return( sb.ToString() );
		}
		
		/// <summary>
		/// Converts a string containing non-nibble characters into
		/// a string of bytes.
		/// </summary>
		/// <param name="dirtySource">A nibble string.</param>
		/// <returns>An array of bytes.</returns>
		public static byte[] StringToBytes( string dirtySource )
		{
			// Strip out all non-nibble characters.
			string source = StripToNibbles( dirtySource );
			
			// Allocate enough for two nibble characters per byte.
			byte[] data = new byte[ source.Length / 2 ];
			
			// Loop through the source two characters at a time.
			for ( int i = 0 ; i < source.Length ; i +=2 )
			{
				// Two characters makes one byte.
				data[ i / 2 ] = ( byte )( ( ( byte )nibbles.IndexOf( ( char )source[ i ] ) << 4 ) |
				                          ( byte )nibbles.IndexOf( ( char )source[ i + 1 ] ) );
			}
			
			// Return the result.
			return( data );
		}
		
		/// <summary>
		/// Encodes a string to a compact encoded string.
		/// </summary>
		/// <param name="src">The string to encode.</param>
		/// <returns>An encoded string.</returns>
		public static string EncodeString( string src )
		{
			// Sanity check.
			if ( src ==null )
			{
				// Null passes through unchanged. Otherwise each UTF-8 byte becomes two letters:
				// "Hi" becomes four letters, and a character that takes three UTF-8 bytes becomes
				// six.
				return( null );
			}

			// Convert the string into UTF8 bytes and convert the
			// bytes into a nibble string.  This will be about
			// twice the length of the original unicode string.
			return( BytesToString( Encoding.UTF8.GetBytes( src ) ) );
		}
		
		/// <summary>
		/// Decodes a string from a compact encoded string.
		/// </summary>
		/// <param name="src">An encoded string.</param>
		/// <returns>The original string.</returns>
		public static string DecodeString( string src )
		{
			// Sanity check.
			if ( src ==null )
			{
				// Null passes through unchanged. Otherwise StringToBytes drops non-nibble
				// characters and pairs the rest. An odd number of nibble letters throws
				// IndexOutOfRangeException when the last letter's partner is read.
				return( null );
			}

			// Convert the string into bytes and convert the bytes
			// into a unicode string.  This will be about half
			// the length of the original nibble string.
			return( Encoding.UTF8.GetString( StringToBytes( src ) ) );
		}
		
		/// <summary>
		/// The prefix attached to all clear text encoded strings.
		/// </summary>
		private const string _encodeClearTextMarker = "-=-=-=";
		
		/// <summary>
		/// Decodes a string, mixed with encoded and clear text
		/// strings.
		/// </summary>
		/// <param name="src">The source string.</param>
		/// <returns>A string.</returns>
		public static string DecodeStringOrClearText( string src )
		{
			// Sanity check.
			if ( src ==null )
			{
				// Null stays null. Only a string that starts with the marker is decoded, with the
				// marker removed first. Anything else is returned as-is, so both forms can be read
				// from the same place.
				return( null );
			}

			// If the nibble string starts with the clear text marker,
			// convert the remainder of the string to unicode and return
			// the result.
			if ( src.StartsWith( _encodeClearTextMarker ) )
			{
				// Remove the clear text marker and decode as normal.
				return( DecodeString( src.Substring( _encodeClearTextMarker.Length ) ) );
			}

			// No marker means leave it alone.
			return( src );
		}
		
		/// <summary>
		/// Encodes a string, mixed with encoded and clear text
		/// strings.
		/// </summary>
		/// <param name="src">The source string.</param>
		/// <returns>A string.</returns>
		public static string EncodeStringOrClearText( string src )
		{
			// Sanity check.
			if ( src ==null )
			{
				// The output is the marker followed by the nibble form, which is the exact shape
				// DecodeStringOrClearText looks for when it reverses this.
				return( null );
			}
			
			// Return the string prefixed with the clear text marker and
			// containing the unicode string embedded as a byte stream.
			return( _encodeClearTextMarker + EncodeString( src ) );
		}

		/// <summary>
		/// Converts a byte array into a hexadecimal string.
		/// </summary>
		/// <param name="data">An array of bytes.</param>
		/// <param name="offset">An offset.</param>
		/// <param name="length">A length.</param>
		/// <returns>A hexadecimal string.</returns>
		public static string BytesToHexString( byte[] data , int offset , int length )
		{
			// Allocate a new character array.
			char[] hex = new char[ length * 2 ];

			// Loop through the source bytes.
			int i = length;
			// The loop walks from the last byte to the first. The order does not matter, because
			// byte i always writes characters 2i and 2i+1. data is read at offset + i, but output
			// positions start at 0, and a length of 0 gives an empty string.
			while ( --i >=0 )
			{
				byte b = data[ offset + i ];
				// The high nibble comes first, so 0xA7 yields "a7".
				hex[ i * 2 ] = ToHexDigit( b >> 4 );
				hex[ i * 2 + 1 ] = ToHexDigit( b & 0xf );
			}

			// Return the result.
			return( new string( hex ) );
		}

		/// <summary>
		/// Converts a hexadecimal string into a byte array.
		/// </summary>
		/// <param name="hex">A hexadecimal string.</param>
		/// <returns>An array of bytes.</returns>
		public static byte[] HexStringToBytes( string hex )
		{
			// Allocate a new byte array.
			byte[] data = new byte[ hex.Length / 2 ];

			// Loop through the source digits.
			int i = data.Length;
			// The length is halved with truncation, so a trailing odd digit is ignored: "a7f"
			// gives the single byte 0xA7.
			while ( --i >=0 )
			{
				// Each pair is read high digit first. FromHexDigit expects the lowercase letters
				// that BytesToHexString produces.
				data[ i ] = ( byte )( FromHexDigit( hex[ 2 * i ] ) << 4 |
				                      FromHexDigit( hex[ 2 * i + 1 ] ) );
			}

			// Return the result.
			return( data );
		}

		/// <summary>
		/// Converts a byte array into a hexadecimal string.
		/// </summary>
		/// <param name="data">An array of bytes.</param>
		/// <returns>A hexadecimal string.</returns>
		public static string BytesToHexString( byte[] data )
		{
			// Just call the sub-range version of this function.
			return( BytesToHexString( data , 0 , data.Length ) );
		}
		
		/// <summary>
		/// Converts an array index into a hexadecimal digit.
		/// </summary>
		/// <param name="x">An array index.</param>
		/// <returns>A hexadecimal character.</returns>
		private static char ToHexDigit( int x )
		{
			// Test for base ten and transform accordingly.  Otherwise
			// assume lower case and transform accordingly.
			if ( x >= 10 )
			{
				// Values 10 to 15 map to 'a' through 'f'. Both callers pass only 0 to 15, because
				// they shift or mask a byte down to four bits.
				return( ( char )( 'a' + x - 10 ) );
			}
			return( ( char )( '0' + x ) );
		}

		/// <summary>
		/// Converts a hexadecimal digit into an array index.
		/// </summary>
		/// <param name="h">A hexadecimal character.</param>
		/// <returns>An array index.</returns>
		private static byte FromHexDigit( char h )
		{
			// Test for base ten and transform accordingly.  Otherwise
			// assume lower case and transform accordingly.
			if ( h <= '9' )
			{
				// Any character at or below '9' is taken as a decimal digit. Everything else is
				// measured from 'a', so 'a' gives 10 and 'f' gives 15.
				return( ( byte )( h - '0' ) );
			}
			return( ( byte )( h - 'a' + 10 ) );
		}
	}
}
