/*
 * Parses through Long first and returns null for unparsable input or values outside int range,
 * such as "3000000000".
 */
using Janus.Debug;

namespace Janus.Utils
{
    class Int
    {
        public static int? ParseOrNull(string value)
        {
            long? parsed = Long.ParseOrNull(value);
            if (parsed == null || parsed < int.MinValue || parsed > int.MaxValue)
            {
                return null;
            }
            return (int)parsed;
        }
    }
}
