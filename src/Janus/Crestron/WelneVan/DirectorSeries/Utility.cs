using System;
using System.Net.Sockets;
using Crestron.SimplSharp;

namespace Janus.Crestron.WelneVan.DirectorSeries
{
  /// <summary>
  /// Little-endian helpers: index 0 holds the low byte. For example, 0x1234 becomes { 0x34, 0x12 }
  /// and back again.
  /// </summary>
  class Utility
  {
    /// <summary>
    /// Converts a 2 byte piece of data to a 16 bit value
    /// 
    /// Array index position 0 is assumed to be the 
    /// lowest byte
    /// 
    /// </summary>
    /// <param name="bytes"></param>
    /// <returns></returns>
    public static UInt16 FormattedBytesToUInt16(byte[] bytes)
    {
      // Any other length gives 0, which looks the same as a real zero.
      if (bytes.Length != 2)
      {
        return 0;
      }

      return (UInt16)(bytes[0] + (bytes[1] << 8));
    }

    /// <summary>
    /// Converts a 16 bit value into a byte array
    /// Where item index 0 is the lowest byte
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public static byte[] UInt16ToFormattedString(UInt16 value)
    {
      byte[] str = new byte[2];

      str[0] = (byte)(value & 0xFF);
      str[1] = (byte)((value >> 8) & 0xFF);

      return str;
    }

    public static byte[] ByteSubstring(byte[] buffer, int start)
    {
      // Takes everything from start to the end. An out-of-range start or length makes
      // Buffer.BlockCopy throw.
      return ByteSubstring(buffer, start, buffer.Length - start);
    }

    public static byte[] ByteSubstring(byte[] buffer, int start, int length)
    {
      byte[] returnVal = new byte[length];

      Buffer.BlockCopy(buffer, start, returnVal, 0, length);

      return returnVal;
    }
  }
}
