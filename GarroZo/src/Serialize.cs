/*
 * Fixed-layout binary encoders and decoders that read and write values one byte at a time on any
 * Stream. Each Raw class pairs a SerializeToStream with a DeserializeFromStream that consumes the
 * same bytes in the same order, and each has a Size so callers can compute offsets, as DoubleDb
 * does with 8-byte doubles. Integers are laid out low byte first, RawTimestamp chains the date and
 * integer layouts, and strings and booleans are ASCII text ended by a zero byte. The Test methods
 * round-trip one value through a MemoryStream and log both sides.
 */
namespace GarroZo {
using System;
using System.IO;

   public class RawDouble
      {
      public static int Size
         {
         get
            {
            // Eight bytes per double, the record width DoubleDb multiplies indexes by.
            return sizeof(Double);
            }
         }

      public static void Test (double TheValue)
         {
         Stream TheStream = null;
         try
            {
            Logging.Logger.Log (Logging.LogLevel.Low,"Serializing Double {0} to memory",TheValue.ToString());
            TheStream = new MemoryStream (32);
            SerializeToStream (TheStream, TheValue);
            TheStream.Position = 0;
            Logging.Logger.Log (Logging.LogLevel.Low,"Deserializing from memory : got {0}",DeserializeFromStream (TheStream).ToString());
            TheStream.Close();
            }
         catch (System.Exception e)
            {
            Logging.Logger.Log (Logging.LogLevel.Low, "RawDouble Test exception : {0}",e.Message);
            }
         finally
            {
            if (TheStream != null)
               TheStream.Close();
            }
         }

      public static void SerializeToStream (Stream TheStream, double TheDouble)
         {
         // BitConverter uses the machine's byte order, so these bytes read back correctly only on
         // a machine of the same endianness. The int and short writers below fix the low byte
         // first instead.
         byte[] TheBytes = BitConverter.GetBytes(TheDouble);
         TheStream.WriteByte (TheBytes[0]);
         TheStream.WriteByte (TheBytes[1]);
         TheStream.WriteByte (TheBytes[2]);
         TheStream.WriteByte (TheBytes[3]);
         TheStream.WriteByte (TheBytes[4]);
         TheStream.WriteByte (TheBytes[5]);
         TheStream.WriteByte (TheBytes[6]);
         TheStream.WriteByte (TheBytes[7]);
         }

      public static double DeserializeFromStream (Stream TheStream)
         {
         byte[] TheBytes = new byte[8];
         // ReadByte returns -1 at end of stream, and the byte cast turns that into 255. A short
         // stream therefore yields a value built from those bytes rather than an exception.
         TheBytes[0] = (byte)TheStream.ReadByte();
         TheBytes[1] = (byte)TheStream.ReadByte();
         TheBytes[2] = (byte)TheStream.ReadByte();
         TheBytes[3] = (byte)TheStream.ReadByte();
         TheBytes[4] = (byte)TheStream.ReadByte();
         TheBytes[5] = (byte)TheStream.ReadByte();
         TheBytes[6] = (byte)TheStream.ReadByte();
         TheBytes[7] = (byte)TheStream.ReadByte();
         return BitConverter.ToDouble (TheBytes, 0);
         }
      }

   public class RawInt
      {
      public static int Size
         {
         get
            {
            return sizeof(Int32);
            }
         }

      public static void Test (int TheValue)
         {
         Stream TheStream = null;
         try
            {
            Logging.Logger.Log (Logging.LogLevel.Low,"Serializing Int {0} to memory",TheValue.ToString());
            TheStream = new MemoryStream (32);
            SerializeToStream (TheStream, TheValue);
            TheStream.Position = 0;
            Logging.Logger.Log (Logging.LogLevel.Low,"Deserializing from memory : got {0}",DeserializeFromStream (TheStream).ToString());
            TheStream.Close();
            }
         catch (System.Exception e)
            {
            Logging.Logger.Log (Logging.LogLevel.Low, "RawInt Test exception : {0}",e.Message);
            }
         finally
            {
            if (TheStream != null)
               TheStream.Close();
            }
         }

      public static void SerializeToStream (Stream TheStream, int TheInt)
         {
         byte[] TheBytes = new byte[4];
         // Shifts select each byte independently of platform: 0x01020304 is written as 04 03 02
         // 01.
         TheBytes[0] = (byte)(TheInt);
         TheBytes[1] = (byte)(TheInt >> 8);
         TheBytes[2] = (byte)(TheInt >> 16);
         TheBytes[3] = (byte)(TheInt >> 24);

         TheStream.WriteByte (TheBytes[0]);
         TheStream.WriteByte (TheBytes[1]);
         TheStream.WriteByte (TheBytes[2]);
         TheStream.WriteByte (TheBytes[3]);
         } 

      public static int DeserializeFromStream (Stream TheStream)
         {
         byte[] TheBytes = new byte[4];
         TheBytes[0] = (byte)TheStream.ReadByte ();
         TheBytes[1] = (byte)TheStream.ReadByte ();
         TheBytes[2] = (byte)TheStream.ReadByte ();
         TheBytes[3] = (byte)TheStream.ReadByte ();
         // Each byte is promoted to int before shifting, so the top byte carries the sign: bytes
         // FF FF FF FF decode to -1.
         return TheBytes[3] << 24 | TheBytes[2] << 16 | TheBytes[1] << 8 | TheBytes[0];
         }
      }

   public class RawShort
      {
      public static int Size { get {return sizeof(Int16);}}
      public static void SerializeToStream (Stream TheStream, short TheShort)
         {
         byte[] TheBytes = new byte[2];
         TheBytes[0] = (byte)TheShort;
         TheBytes[1] = (byte)(TheShort >> 8);

         TheStream.WriteByte (TheBytes[0]);
         TheStream.WriteByte (TheBytes[1]);
         }

      public static short DeserializeFromStream (Stream TheStream)
         {
         byte[] TheBytes = new byte[2];
         TheBytes[0] = (byte)TheStream.ReadByte ();
         TheBytes[1] = (byte)TheStream.ReadByte ();
         // The cast back to short restores the sign: bytes FE FF form 0xFFFE, which becomes -2.
         return (short)(TheBytes[1] << 8 | TheBytes[0]);
         }
      }

   public class RawDateTime
      {
   public static int Size
      {
         get
            {
            // Two bytes of year, five one-byte fields and one padding byte, eight in all, matching
            // what SerializeToStream writes.
            return 2 * sizeof(Int16) + 4 * sizeof(Byte);
            }
      }
   public static void SerializeToStream (Stream TheStream, DateTime TheDateTime)
      {
      // Only whole seconds survive. Milliseconds and the DateTime kind are dropped, so a round
      // trip returns an equal value only for times already on a whole second.
      UInt16 Year = (UInt16)TheDateTime.Year;
      byte Month = (byte)TheDateTime.Month;
      byte Day = (byte)TheDateTime.Day;
      byte Hour = (byte)TheDateTime.Hour;
      byte Minute = (byte)TheDateTime.Minute;
      byte Second = (byte)TheDateTime.Second;

      byte[] TheBytes = new byte[2];
      TheBytes[0] = (byte)Year;
      TheBytes[1] = (byte)(Year >> 8);

      TheStream.WriteByte (TheBytes[0]);
      TheStream.WriteByte (TheBytes[1]);
      TheStream.WriteByte (Month);
      TheStream.WriteByte (Day);
      TheStream.WriteByte (Hour);
      TheStream.WriteByte (Minute);
      TheStream.WriteByte (Second);
      TheStream.WriteByte (0); // Not doing milliseconds
      }
   public static DateTime DeserializeFromStream (Stream TheStream)
      {
      byte[] TheBytes = new byte[2];
      TheBytes[0] = (byte)TheStream.ReadByte();
      TheBytes[1] = (byte)TheStream.ReadByte ();

      byte Month = (byte)TheStream.ReadByte();
      byte Day = (byte)TheStream.ReadByte();
      byte Hour = (byte)TheStream.ReadByte();
      byte Minute = (byte)TheStream.ReadByte();
      byte Second = (byte)TheStream.ReadByte();
      TheStream.ReadByte(); // Not doing milliseconds

      UInt16 Year = (UInt16)(TheBytes[1] << 8 | TheBytes[0]);

      // The DateTime constructor throws if the bytes do not form a valid date, such as the 255
      // values read past the end of a stream.
      return new DateTime (Year,Month,Day,Hour,Minute,Second);
      }
      }

   public class RawTimestamp
      {
      public static int Size
         {
         get
            {
            // Twelve bytes: the eight-byte date followed by the four-byte relative order.
            return RawDateTime.Size + RawInt.Size;
            }
         }

      public static void Test (Timestamp TheTimestamp)
         {
         Stream TheStream = null;
         try
            {
            Logging.Logger.Log (Logging.LogLevel.Low, "Serializing Timestamp {0} to memory",TheTimestamp.ToString());
            TheStream = new MemoryStream (32);
            SerializeToStream (TheStream, TheTimestamp);
            TheStream.Position = 0;
            Logging.Logger.Log (Logging.LogLevel.Low,"Deserializing from memory : got {0}",DeserializeFromStream (TheStream).ToString());
            TheStream.Close();
            }
         catch (System.Exception e)
            {
            Logging.Logger.Log (Logging.LogLevel.Low, "RawTimestamp Test exception : {0}",e.Message);
            }
         finally
            {
            if (TheStream != null)
               TheStream.Close();
            }
         }

      public static void SerializeToStream (Stream TheStream, Timestamp TheTimestamp)
         {
         // Date first, then order; DeserializeFromStream reads them back in the same sequence.
         RawDateTime.SerializeToStream (TheStream, TheTimestamp.TheDateTime);
         RawInt.SerializeToStream (TheStream, TheTimestamp.RelativeOrder);
         }

      public static Timestamp DeserializeFromStream (Stream TheStream)
         {
         DateTime TheDateTime = RawDateTime.DeserializeFromStream (TheStream);
         int TheInt = RawInt.DeserializeFromStream (TheStream);
         return new Timestamp (TheDateTime,TheInt);
         }
      }

   public class RawString
      {
      public static int Size (string TheString)
         {
         // Byte count of the ASCII encoding plus one for the terminating zero.
         byte[] TheArray = System.Text.Encoding.ASCII.GetBytes (TheString);
         return TheArray.Length + 1;
         }

      public static void Test (string TheString)
         {
         Stream TheStream = null;
         try
            {
            Logging.Logger.Log (Logging.LogLevel.Low,"Serializing String {0} to memory",TheString);
            TheStream = new MemoryStream (32);
            SerializeToStream (TheStream, TheString);
            TheStream.Position = 0;
            Logging.Logger.Log (Logging.LogLevel.Low,"Deserializing from memory : got {0}",DeserializeFromStream (TheStream));
            TheStream.Close();
            }
         catch (System.Exception e)
            {
            Logging.Logger.Log (Logging.LogLevel.Low,"RawString Test exception : {0}",e.Message);
            }
         finally
            {
            if (TheStream != null)
               TheStream.Close();
            }
         }

      public static void SerializeToStream (Stream TheStream, string TheString)
         {
         byte[] TheBytes = System.Text.Encoding.ASCII.GetBytes (TheString);
         foreach (byte TheByte in TheBytes)
            TheStream.WriteByte (TheByte);
         // A character that encodes to zero would end the string early when it is read back.
         TheStream.WriteByte (0); // Terminating Null...
         }

      public static string DeserializeFromStream (Stream TheStream)
         {
         System.Collections.ArrayList TheArray = new System.Collections.ArrayList();
         byte TheByte;
         do
            {
            // Reading stops at a zero byte, which is consumed, or at end of stream, so a missing
            // terminator still returns what was read.
            int TheRead = TheStream.ReadByte();
            if (TheRead < 0)
               break; // End of stream
            TheByte = (byte)TheRead;
            if (TheByte != 0)
               TheArray.Add(TheByte);
            else
               break;
            }
         while (true);

         byte[] TheBytes = (byte[])TheArray.ToArray(typeof(byte));
         return System.Text.Encoding.ASCII.GetString(TheBytes);
         }
      } // End class implemenation

   public class RawBool
      {
      /// <summary>
      /// The argument is ignored. Every encoded boolean takes two bytes: one digit and the
      /// terminator.
      /// </summary>
      public static int Size (string TheString)
         {
         byte[] TheArray = System.Text.Encoding.ASCII.GetBytes ('1'.ToString());
         return TheArray.Length + 1;
         }

      public static void SerializeToStream (Stream TheStream, bool booleanValue)
         {
         byte[] TheBytes = System.Text.Encoding.ASCII.GetBytes (booleanValue?'1'.ToString():'0'.ToString());
         foreach (byte TheByte in TheBytes)
            TheStream.WriteByte (TheByte);

         TheStream.WriteByte (0); // Terminating Null...
         }

      public static bool DeserializeFromStream (Stream TheStream)
         {
         System.Collections.ArrayList TheArray = new System.Collections.ArrayList();
         byte TheByte;
         do
            {
            int TheRead = TheStream.ReadByte();
            if (TheRead < 0)
               break; // End of stream
            TheByte = (byte)TheRead;
            if (TheByte != 0)
               TheArray.Add(TheByte);
            else
               break;
            }
         while (true);

         byte[] TheBytes = (byte[])TheArray.ToArray(typeof(byte));
         string result = System.Text.Encoding.ASCII.GetString(TheBytes);
         // Only the exact text "1" reads as true; "0", an empty read or anything else gives false.
         if (result == '1'.ToString())
            return true;

         return false;
         }
      } // End class implemenation

   }
