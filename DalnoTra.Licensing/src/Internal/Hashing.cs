/*
 * Hash and checksum helpers: MD5 wrappers over the .NET provider, an Adler-style running checksum
 * with overloads for several input types, GUID-to-hex helpers, and MyMD5, a self-contained MD5
 * implementation. MyMD5 keeps all its state in three arrays: Hash resets them, Update fills them,
 * and Finish drains them into a digest. License uses MyMD5 to build and check its codes. The
 * Adler32 overloads funnel into two cores, one over a byte range and one over a uint, and the
 * string, int and object forms convert their input before delegating.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace DalnoTra.Licensing.Internal
{
	/// <summary>
	/// Wrappers for .NET hashing cryptography and the Adler-32 checksum function.
	/// </summary>
	[System.Runtime.InteropServices.GuidAttribute("9e8a0343-2d80-4a30-a332-96284c2aec9c")]
	public sealed class Hashing
	{
		/// <summary>
		/// Computes the MD5 hash of a given string.
		/// </summary>
		/// <param name="str">The string to hash.</param>
		/// <returns>The hash of the string.</returns>
		[Obsolete( "This function will be removed in a future version!" )]
		public static byte[] MD5( string str )
		{
			// Unicode encode and then call the byte overload.
			return( MD5( Encoding.Unicode.GetBytes( str ) ) );
		}
		
		/// <summary>
		/// Computes the MD5 hash of a 64-bit data value.
		/// </summary>
		/// <param name="data">The data to hash.</param>
		/// <returns>The hash of the data.</returns>
		[Obsolete( "This function will be removed in a future version!" )]
		public static byte[] MD5( ulong data )
		{
			// Just munge the bytes together and call the byte overload.
			return( MD5( BitUtils.ConvertFromUInt64( data ) ) );
		}
		
		/// <summary>
		/// Computes the MD5 hash of an array of byte.
		/// </summary>
		/// <param name="data">The data to hash.</param>
		/// <returns>The hash of the data.</returns>
		public static byte[] MD5( byte[] data )
		{
			// A new provider is created on each call, so the method shares no state between calls.
			// The result is always 16 bytes.
			return new MD5CryptoServiceProvider().ComputeHash( data );
		}
		
		/// <summary>
		/// Computes the MD5 hash of the concatenated MD5 hashes
		/// of an array of byte arrays.
		/// </summary>
		/// <param name="datas">The data to hash.</param>
		/// <returns>The hash of the data.</returns>
		public static byte[] MD5( params byte[][] datas)
		{
			// A call with a single byte[] binds to the MD5(byte[]) overload instead. So this path
			// runs only with zero arrays, two or more arrays, or an explicit byte[][].
			using ( MD5 impl = new MD5CryptoServiceProvider() )
			{
				// Each digest gets a fixed 16-byte slot at 16*i. With two inputs the 32-byte
				// buffer holds datas[0]'s hash then datas[1]'s, even though the loop runs
				// backwards. With no inputs the buffer is empty, and the MD5 of that empty buffer
				// is returned.
				byte[] hash = new byte[ 16 * datas.Length ];

				// Concatenate the hashes of each array.
				int i = datas.Length;
				while ( --i >=0 )
				{
					// Initialize resets the shared instance before each digest, so no state from
					// one input carries into the next.
					impl.Initialize();
					impl.ComputeHash( datas[i] ).CopyTo( hash , 16 * i );
				}

				// Compute the hash.
				impl.Initialize();
				return( impl.ComputeHash( hash ) );
			}
		}

		/// <summary>
		/// Computes the Adler-32 checksum.
		/// </summary>
		/// <param name="seed">A starting seed.</param>
		/// <param name="data">The data to hash.</param>
		/// <param name="offset">The index of the first byte to process.</param>
		/// <param name="length">The amount of data to process.</param>
		/// <returns>The computed hash.</returns>
		public static uint Adler32( uint seed , byte[] data , int offset , int length )
		{
			// Load the hash values.
			uint dw0 = ( seed & 0xffff );
			// The seed packs two 16-bit sums: the low half is the running byte sum and the high
			// half is the sum of those sums. A seed of 1 therefore starts with sums 1 and 0.
			uint dw1 = ( seed >> 16 );

			// Accumulate the data into the hash.
			for ( int j = offset ; j < ( offset + length ) ; j++ )
			{
				// Both sums are reduced modulo 65521 only once, after the loop, not per byte. With
				// seed 1 and the single byte 0x61, dw0 becomes 98, dw1 becomes 98, and the result
				// is (98 << 16) | 98.
				dw0 +=data[ j ];
				dw1 +=dw0;
			}

			// Truncate the hash values.
			return( ( ( dw1 % 65521 ) << 16 ) | ( dw0 % 65521 ) );
		}
		
		/// <summary>
		/// Computes the Adler-32 checksum.
		/// </summary>
		/// <param name="seed">A starting seed.</param>
		/// <param name="data">The data to hash.</param>
		/// <returns>The computed hash.</returns>
		public static uint Adler32( uint seed , byte[] data )
		{
			// Call another Adler-32 function.
			return( Adler32( seed , data , 0 , data.Length ) );
		}

		/// <summary>
		/// Computes the Adler-32 checksum.
		/// </summary>
		/// <param name="seed">A starting seed.</param>
		/// <param name="data">The data to hash.</param>
		/// <returns>The computed hash.</returns>
		public static uint Adler32( uint seed , uint data )
		{
			// Load the hash values.
			uint dw0 = ( seed & 0xffff );
			// The seed is split the same way as in the byte-range form. This overload feeds four
			// byte values taken from data straight into the sums, without building an array.
			uint dw1 = ( seed >> 16 );

			// Push the data through into the hash.
			dw0 +=( data & 0xff );
			// Each step adds a byte to the low sum and then the new low sum to the high sum, the
			// same recurrence as the loop in the byte-range overload.
			dw1 +=dw0;
			dw0 +=( ( data >> 8 ) & 0xff );
			dw1 +=dw0;
			dw0 +=( ( data >> 16 ) & 0xff );
			dw1 +=dw0;
			dw0 +=( data & 0xff );
			dw1 +=dw0;

			// Truncate.
			return( ( ( dw1 % 65521 ) << 16 ) | ( dw0 % 65521 ) );
		}
		
		/// <summary>
		/// Computes the Adler-32 checksum.
		/// </summary>
		/// <param name="seed">A starting seed.</param>
		/// <param name="data">The data to hash.</param>
		/// <returns>The computed hash.</returns>
		public static uint Adler32( uint seed , int data )
		{
			// Just delegate to the unsigned version.
			return( Adler32( seed , ( uint )data ) );
		}

		/// <summary>
		/// Computes the Adler-32 checksum.
		/// </summary>
		/// <param name="seed">A starting seed.</param>
		/// <param name="data">The data to hash.</param>
		/// <returns>The computed hash.</returns>
		public static uint Adler32( uint seed , string data )
		{
			// Unicode UTF8-encode the string and call another Adler-32.
			return( Adler32( seed , Encoding.UTF8.GetBytes( data ) ) );
		}
		
		/// <summary>
		/// Computes the Adler-32 checksum.
		/// </summary>
		/// <param name="seed">A starting seed.</param>
		/// <param name="data">The data to hash.</param>
		/// <returns>The computed hash.</returns>
		public static uint Adler32( uint seed , object data )
		{
			// Hash the value's hash code.
			return( Adler32( seed , data.GetHashCode() ) );
		}
		
		/// <summary>
		/// Encodes a guid into a string without its dash formatting.
		/// </summary>
		/// <param name="guid">A guid.</param>
		/// <returns>The hex dump form.</returns>
		public static string GuidInHex( Guid guid )
		{
			// Convert to a string with the dashes removed.
			return( Transform.Remove( guid.ToString() , "-" ) );
		}
		
		/// <summary>
		/// A guaranteed unique guid without its dash formatting.
		/// </summary>
		public static string UniqueGuidInHex
		{
			// Each read creates a new GUID, so two reads return different strings. Guid.ToString()
			// gives 36 characters with four dashes, and GuidInHex hands that string to
			// Transform.Remove with "-".
			get
			{
				// Allocate a global unique identifier and
				// covert it to a hexadecimal string.
				return( GuidInHex( Guid.NewGuid() ) );
			}
		}
	}
	
	/// <summary>
	/// COPY OF .NET 2.0 MD5 IMPLEMENTATION PROVIDED FOR BACKWARDS COMPATIBILITY
	/// FOR GENERATING AND READING EXISTING OR OLD LICENSE KEYS.  THIS IS NOT A
	/// SECURE CRYPTO PROVIDER IMPLEMENTATION.
	/// </summary>
	public class MyMD5
	{
		/// <summary>
		/// Holds the current 512-bit block as 16 little-endian words. Update fills it, and
		/// ProcessBlock consumes it and clears it.
		/// </summary>
		private uint[] Waiting_Data;
		/// <summary>
		/// These are the four chaining words: ProcessBlock adds into them after each block, and
		/// Finish writes them out as the digest.
		/// </summary>
		private uint[] Partial_Hash;
		/// <summary>
		/// Counts input bits as a 64-bit value split into a low word [0] and a high word [1]. Its
		/// low 9 bits give the bit position inside the current block.
		/// </summary>
		private uint[] NBit_Total;
		
		/// <summary>
		/// The arrays are allocated once and Hash resets them before every use. One instance can
		/// hash many inputs in turn, but not from two threads at once, because all state lives in
		/// these arrays.
		/// </summary>
		public MyMD5 ()
		{
			// Allocate this dumb structure.
			Waiting_Data = new uint[ 16 ];
			NBit_Total = new uint[ 2 ];
			Partial_Hash = new uint[ 4 ];
		}
		
		public byte[] Hash(byte[] data)
		{
			// The order is required: Update relies on the cleared buffer and the zeroed count, and
			// Finish pads relative to the count that Update left.
			Reset ();
			Update (data);
			return Finish ();
		}
		
		private void Reset ()
		{
			for (uint i = 0U; i != 16U; i += 1U)
			{
				this.Waiting_Data[i] = 0U;
			}
			this.NBit_Total[0] = (this.NBit_Total[1] = 0U);
			this.Partial_Hash[0] = 1732584193u;
			this.Partial_Hash[1] = 4023233417u;
			// The last two starting words are the bitwise complements of the first two.
			this.Partial_Hash[2] = ~this.Partial_Hash[0];
			this.Partial_Hash[3] = ~this.Partial_Hash[1];
		}
		
		private uint RotL(uint val, byte num)
		{
			// Rotates val left by num bits: the bits pushed out at the top are captured first and
			// ORed back in at the bottom. Callers pass amounts between 4 and 23.
			uint num2 = val >> 32 - (int)num;
			val <<= (int)num;
			val |= num2;
			return val;
		}
		
		/// <summary>
		/// Holds one additive constant per step, 64 in all, read in order by the step counter in
		/// ProcessBlock.
		/// </summary>
		static readonly uint[] MD5_Const = new uint[]
		{
			3614090360u, 3905402710u, 606105819u, 3250441966u, 4118548399u, 1200080426u,
			2821735955u, 4249261313u, 1770035416u, 2336552879u, 4294925233u, 2304563134u,
			1804603682u, 4254626195u, 2792965006u, 1236535329u, 4129170786u, 3225465664u, 
			643717713u, 3921069994u, 3593408605u, 38016083u, 3634488961u, 3889429448u,
			568446438u, 3275163606u, 4107603335u, 1163531501u, 2850285829u, 4243563512u, 
			1735328473u, 2368359562u, 4294588738u, 2272392833u, 1839030562u, 4259657740u, 
			2763975236u, 1272893353u, 4139469664u, 3200236656u, 681279174u, 3936430074u,
			3572445317u, 76029189u, 3654602809u, 3873151461u, 530742520u, 3299628645u, 
			4096336452u, 1126891415u, 2878612391u, 4237533241u, 1700485571u, 2399980690u, 
			4293915773u, 2240044497u, 1873313359u, 4264355552u, 2734768916u, 1309151649u, 
			4149444226u, 3174756917u, 718787259u, 3951481745u,
		};
		
		private void ProcessBlock ()
		{
			uint hashA = Partial_Hash[0];
			uint hashB = Partial_Hash[1];
			uint hashC = Partial_Hash[2];
			uint hashD = Partial_Hash[3];
			// The 16 words are stored twice, at i and i+16, so the rounds can reach word (k mod
			// 16) as block[k] for k up to 31 without a modulo. In the third round with i = 16,
			// block[i + 14] is block[30], the copy of word 14.
			uint[] block = new uint[32];
			int step = 0;
			int i;
			for (i = 0; i != 16; i++)
			{
				uint word = Waiting_Data[i];
				// Clearing each word as it is read leaves the buffer zeroed for the next block.
				// Update and Finish depend on this, because they OR bytes into the buffer.
				Waiting_Data[i] = 0;
				block[i] = (block[i + 16] = word);
			}
			// First round: i runs from -16 to -4, so block[i+16] through block[i+19] visit words 0
			// to 15 in order. Each step adds a word, a constant and a mix of the other three
			// registers, then rotates and adds the neighbour.
			for (i = -16; i != 0; i += 4)
			{
				hashA += block[i + 16] + MD5_Const[step] + ((hashD ^ hashB & (hashC ^ hashD)));
				hashA = hashB + RotL (hashA, 7);
				step++;
				hashD += block[i + 17] + MD5_Const[step] + ((hashC ^ hashA & (hashB ^ hashC)));
				hashD = hashA + RotL (hashD, 12);
				step++;
				hashC += block[i + 18] + MD5_Const[step] + ((hashB ^ hashD & (hashA ^ hashB)));
				hashC = hashD + RotL (hashC, 17);
				step++;
				hashB += block[i + 19] + MD5_Const[step] + ((hashA ^ hashC & (hashD ^ hashA)));
				hashB = hashC + RotL (hashB, 22);
				step++;
			}
			
			// Second round: the first pass reads words 1, 6, 11 and 0, and each later pass moves
			// four words on, with the doubled block absorbing the wrap.
			for (i = -16; i != 0; i += 4)
			{
				hashA += block[i + 17] + MD5_Const[step] + ((hashC ^ hashD & (hashB ^ hashC)));
				hashA = hashB + RotL (hashA, 5);
				step++;
				hashD += block[i + 22] + MD5_Const[step] + ((hashB ^ hashC & (hashA ^ hashB)));
				hashD = hashA + RotL (hashD, 9);
				step++;
				hashC += block[i + 27] + MD5_Const[step] + ((hashA ^ hashB & (hashD ^ hashA)));
				hashC = hashD + RotL (hashC, 14);
				step++;
				hashB += block[i + 16] + MD5_Const[step] + ((hashD ^ hashA & (hashC ^ hashD)));
				hashB = hashC + RotL (hashB, 20);
				step++;
			}
			
			// The third and fourth rounds count i down from 16 to 4. With i = 16, block[i + 5] is
			// block[21], the copy of word 5.
			for (i = 16; i != 0; i -= 4)
			{
				hashA += block[i + 5] + MD5_Const[step] + (hashB ^ hashC ^ hashD);
				hashA = hashB + RotL (hashA, 4);
				step++;
				hashD += block[i + 8] + MD5_Const[step] + (hashA ^ (hashB ^ hashC));
				hashD = hashA + RotL (hashD, 11);
				step++;
				hashC += block[i + 11] + MD5_Const[step] + (hashD ^ hashA ^ hashB);
				hashC = hashD + RotL (hashC, 16);
				step++;
				hashB += block[i + 14] + MD5_Const[step] + (hashC ^ (hashD ^ hashA));
				hashB = hashC + RotL (hashB, 23);
				step++;
			}
			
			for (i = 16; i != 0; i -= 4)
			{
				hashA += block[i + 0] + MD5_Const[step] + (hashC ^ (~hashD | hashB));
				hashA = hashB + RotL (hashA, 6);
				step++;
				hashD += block[i + 7] + MD5_Const[step] + (hashB ^ (~hashC | hashA));
				hashD = hashA + RotL (hashD, 10);
				step++;
				hashC += block[i + 14] + MD5_Const[step] + (hashA ^ (~hashB | hashD));
				hashC = hashD + RotL (hashC, 15);
				step++;
				hashB += block[i + 5] + MD5_Const[step] + (hashD ^ (~hashA | hashC));
				hashB = hashC + RotL (hashB, 21);
				step++;
			}
			// Adding this block's result into the chaining words makes each block build on every
			// block before it.
			Partial_Hash[0] = Partial_Hash[0] + hashA;
			Partial_Hash[1] = Partial_Hash[1] + hashB;
			Partial_Hash[2] = Partial_Hash[2] + hashC;
			Partial_Hash[3] = Partial_Hash[3] + hashD;
		}
		
		private void Update (byte[] data)
		{
			// bitPos is where the buffered data ends inside the current block, from 0 to 504 in
			// steps of 8.
			uint bitPos = NBit_Total[0] & 0x1FF;
			uint bitCount = (uint)(8 * data.Length);
			uint index = 0U;
			NBit_Total[0] += bitCount;
			// data.Length >> 29 supplies the bits of 8 * data.Length that do not fit in the low
			// word. The comparison below detects the low word wrapping and carries one into the
			// high word.
			NBit_Total[1] += (uint)(data.Length >> 29);
			if (NBit_Total[0] < bitCount)
			{
				NBit_Total[1] += 1U;
			}
			uint word;
			// If the buffer ends partway through a word, bytes are first ORed in one at a time at
			// rising bit positions, until a word boundary is reached or the input runs out.
			if ((bitPos & 31U) != 0U)
			{
				word = bitPos / 32U;
				while ((bitPos & 31U) != 0U && index < data.Length)
				{
					Waiting_Data[word] |= (uint)data[index++] << (int)(bitPos & 31U);
					bitPos += 8U;
				}
			}
			do
			{
				uint start = bitPos / 32U;
				// Copies as many whole four-byte words as both the input and the room left in the
				// block allow. With 10 bytes and an empty buffer, count is 2, and the last two
				// bytes are handled by the trailing loop.
				uint count = Math.Min((uint)((data.Length - (long)index) / 4), 16U - start);
				word = start;
				bitPos += 32U * count;
				while (count != 0U)
				{
					uint byte0 = data[index++];
					uint byte1 = data[index++];
					uint byte2 = data[index++];
					uint byte3 = data[index++];
					Waiting_Data[word++] = (byte0 | byte1 << 8 | byte2 << 16 | byte3 << 24);
					count -= 1U;
				}
				// A full 512-bit block is compressed at once. word is then pulled back by 16 so
				// that the next bytes start at the beginning of the freshly cleared buffer.
				if (bitPos == 512U)
				{
					ProcessBlock();
					bitPos = 0U;
					word -= 16U;
				}
			}
			while (index <= data.Length - 4);
			// Fewer than four bytes remain; they are ORed into the current word one byte at a
			// time.
			while (index < data.Length)
			{
				uint rest = data[index++];
				Waiting_Data[word] |= rest << (int)(bitPos & 31U);
				bitPos += 8U;
			}
		}
		
		private byte[] Finish ()
		{
			uint totalLow = NBit_Total[0];
			uint totalHigh = NBit_Total[1];
			uint bitPos = totalLow & 0x1FF;
			// Appends the byte 0x80, a single 1 bit followed by zeros, right after the data; the
			// rest of the block is already zero.
			Waiting_Data[bitPos / 32U] |= 128U << (int)(bitPos & 31U);
			bitPos += 8U;
			// If the pad byte leaves no room for the 64-bit length in words 14 and 15, this block
			// is compressed first, and the length goes into a fresh zeroed block.
			if (bitPos > 448U)
			{
				ProcessBlock();
				bitPos = 0U;
			}
			// The length in bits, low word first, closes the final block.
			Waiting_Data[14] = totalLow;
			Waiting_Data[15] = totalHigh;
			ProcessBlock();
			byte[] result = new byte[16];
			for (uint i = 0U; i != 4U; i += 1U)
			{
				uint word = Partial_Hash[i];
				// Each chaining word is written lowest byte first, which gives the 16-byte digest.
				result[4U * i] = (byte)(word & 255U);
				result[4U * i + 1U] = (byte)(word >> 8 & 255U);
				result[4U * i + 2U] = (byte)(word >> 16 & 255U);
				result[4U * i + 3U] = (byte)(word >> 24 & 255U);
			}
			return result;
		}
	}
}
