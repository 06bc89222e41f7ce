/*
 * Parses text through Long.ParseOrNull, returning null when parsing fails or the value lies
 * outside 0 to 65535.
 */
using System;

namespace Janus.Utils
{
    class UInt16
    {
        public static ushort? ParseOrNull(string value)
        {
            long? parsed = Long.ParseOrNull(value);
            if (!parsed.HasValue || parsed < ushort.MinValue || parsed > ushort.MaxValue)
            {
                return null;
            }

            return (ushort)parsed.GetValueOrDefault();
        }
    }
}
