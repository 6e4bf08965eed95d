/*
 * Static helpers that slice and compare byte arrays and move integers to and from bytes in two
 * byte orders. BytesToInts, IntsToBytes, BytesToLongs and LongsToBytes are big-endian: the first
 * byte lands in the highest bits. The ConvertTo and ConvertFrom pairs are little-endian: the first
 * byte lands in the lowest bits. Each method is stateless and returns a freshly allocated result.
 * The two families are not interchangeable: the bytes {01,02,03,04} become 0x01020304 through
 * BytesToInts but 0x04030201 through ConvertToUInt32. The array-to-word converters need a length
 * that is a multiple of the word size, because leftover bytes index past the end of the result and
 * throw IndexOutOfRangeException.
 */
using System;

namespace DalnoTra.Licensing.Internal
{
	/// <summary>
	/// Provides various utility functions for working with bits.
	/// </summary>
	public sealed class BitUtils
	{
		/// <summary>
		/// Gets a subset of an array.
		/// </summary>
		/// <param name="array">The array containing the subset.</param>
		/// <param name="offset">The starting index of the subset.</param>
		/// <param name="length">The length of the subset.</param>
		/// <returns>A byte array.</returns>
		public static byte[] Subset( byte[] array , int offset , int length )
		{
			// The result is a new, independent array. An offset and length that run past the end
			// of the source make Array.Copy throw instead of returning a shorter subset.
			byte[] dest = new byte[ length ];
			Array.Copy( array , offset , dest , 0 , length );
			return dest;
		}

		/// <summary>
		/// Compares two byte arrays.
		/// </summary>
		/// <param name="a">An array.</param>
		/// <param name="b">An array.</param>
		/// <returns>True if the arrays contain the same values.</returns>
		public static bool ArraysEqual( byte[] a , byte[] b )
		{
			// Arrays of different lengths are unequal at once. Two empty arrays skip the loop and
			// compare equal. Otherwise the loop returns at the first differing byte.
			if ( a.Length !=b.Length )
			{
				return( false );
			}
			for ( int i = 0 ; i !=a.Length ; i++ )
			{
				if ( a[ i ] !=b[ i ] )
				{
					return( false );
				}
			}
			return( true );
		}

		/// <summary>
		/// Converts an array of bytes into an array of uints.
		/// </summary>
		/// <param name="src">The source array.</param>
		/// <returns>An array of uints.</returns>
		public static uint[] BytesToInts( byte[] src )
		{
			// Allocate the destination array.
			uint[] dest = new uint[ src.Length / 4 ];

			// Loop through the source array.
			for ( int k = 0 ; k !=src.Length ; k++ )
			{
				// When fill a uint every four iterations.
				if ( ( k & 3 ) == 0 )
				{
					// Initially, load a word.
					dest[ k >> 2 ] = ( uint )src[ k ];
				}
				else
				{
					// Afterwards, shift bytes together.
					dest[ k >> 2 ] = ( dest[ k >> 2 ] << 8 ) | ( uint )src[ k ];
				}
			}

			// Return the result.
			return( dest );
		}

		/// <summary>
		/// Converts an array of uints into an array of bytes.
		/// </summary>
		/// <param name="src">The source array.</param>
		/// <returns>An array of bytes.</returns>
		public static byte[] IntsToBytes( uint[] src )
		{
			// Allocate the destination array.
			byte[] dest = new byte[ src.Length * 4 ];

			// Loop through the source array.
			for ( int i = 0 ; i !=src.Length ; i++ )
			{
				// Loop while writing four bytes.
				for ( int j = 0 ; j !=4 ; j++ )
				{
					// Write the bytes from left to right.
					dest[ i * 4 + j ] = ( byte )( ( src[ i ] >> ( 8 * ( 3 - j ) ) ) & 0xff );
				}
			}

			// Return the result.
			return( dest );
		}

		/// <summary>
		/// Converts an array of bytes into an array of ulongs.
		/// </summary>
		/// <param name="src">The source array.</param>
		/// <returns>An array of ulongs.</returns>
		public static ulong[] BytesToLongs( byte[] src )
		{
			// Allocate the destination array.
			ulong[] dest = new ulong[ src.Length / 8 ];

			// Loop through the source array.
			for ( int k = 0 ; k !=src.Length ; k++ )
			{
				// When fill a ulong every eight iterations.
				if ( ( k & 7 ) == 0 )
				{
					// Initially, load a word.
					dest[ k >> 3 ] = ( ulong )src[ k ];
				}
				else
				{
					// Afterwards, shift bytes together.
					dest[ k >> 3 ] = ( dest[ k >> 3 ] << 8 ) | ( ulong )src[ k ];
				}
			}

			// Return the result.
			return( dest );
		}

		/// <summary>
		/// Converts an array of ulongs into an array of bytes.
		/// </summary>
		/// <param name="src">The source array.</param>
		/// <returns>An array of bytes.</returns>
		public static byte[] LongsToBytes( ulong[] src )
		{
			// Allocate the destination array.
			byte[] dest = new byte[ src.Length * 8 ];

			// Loop through the source array.
			for ( int i = 0 ; i !=src.Length ; i++ )
			{
				// Loop while writing eight bytes.
				for ( int j = 0 ; j !=8 ; j++ )
				{
					// Write the bytes from left to right.
					dest[ i * 8 + j ] = ( byte )( ( src[ i ] >> ( 8 * ( 7 - j ) ) ) & 0xffL );
				}
			}

			// Return the result.
			return( dest );
		}

		/// <summary>
		/// Converts a byte array to a uint.
		/// </summary>
		/// <param name="data">The byte array to convert.</param>
		/// <returns>A uint.</returns>
		public static uint ConvertToUInt32( byte[] data )
		{
			// Loop and accumulate.
			uint accx = 0;
			// Only data[0] through data[3] are read: extra bytes are ignored, and a shorter array
			// throws IndexOutOfRangeException. Byte i lands at bit 8*i, so {0x78,0x56,0x34,0x12}
			// gives 0x12345678.
			for ( int i = 0 ; i !=4 ; i++ )
			{
				// The cast to uint comes before the shift, so data[3] is placed in bits 24 to 31
				// as an unsigned value.
				accx |= ( uint )data[ i ] << ( 8 * i );
			}

			// Return the accumulator.
			return( accx );
		}

		/// <summary>
		/// Converts a byte array to a ulong.
		/// </summary>
		/// <param name="data">The byte array to convert.</param>
		/// <returns>A ulong.</returns>
		public static ulong ConvertToUInt64( byte[] data )
		{
			// Loop and accumulate.
			ulong accx = 0;
			// This is the same little-endian rule over eight bytes: data[7] becomes the top byte,
			// and fewer than eight bytes throws.
			for ( int i = 0 ; i !=8 ; i++ )
			{
				// The ulong cast must come first. Shifting a plain byte promotes it to int, whose
				// shift count is masked to five bits, so bytes meant for bit 32 and above would
				// wrap back into the low bits.
				accx |= ( ulong )data[ i ] << ( 8 * i );
			}

			// Return the accumulator.
			return( accx );
		}

		/// <summary>
		/// Converts a uint to an array of bytes.
		/// </summary>
		/// <param name="data">The uint to convert.</param>
		/// <returns>An array of bytes.</returns>
		public static byte[] ConvertFromUInt32( uint data )
		{
			// Loop and fill.
			byte[] result = new byte[ 4 ];
			// This is the inverse of ConvertToUInt32: result[0] holds the lowest byte. So
			// 0x12345678 yields {0x78,0x56,0x34,0x12}, and ConvertToUInt32 of that array gives the
			// value back.
			for ( int i = 0 ; i !=4 ; i++ )
			{
				result[ i ] = ( byte )( ( data >> ( 8 * i ) ) & 0xff );
			}

			// Return the accumulator.
			return( result );
		}

		/// <summary>
		/// Converts a ulong to an array of bytes.
		/// </summary>
		/// <param name="data">The ulong to convert.</param>
		/// <returns>An array of bytes.</returns>
		public static byte[] ConvertFromUInt64( ulong data )
		{
			// Loop and fill.
			byte[] result = new byte[ 8 ];
			// This is the inverse of ConvertToUInt64, lowest byte first. Hashing's MD5(ulong)
			// overload uses this order to turn a value into hash input.
			for ( int i = 0 ; i !=8 ; i++ )
			{
				result[ i ] = ( byte )( ( data >> ( 8 * i ) ) & 0xffL );
			}

			// Return the accumulator.
			return( result );
		}
	}
}
