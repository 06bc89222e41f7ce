using System;

namespace Janus.Utils
{
    class UInt16
    {
        public static ushort? ParseOrNull(string value)
        {
            long? forceLong = Long.ParseOrNull(value);
            if (!forceLong.HasValue)
            {
                return null;
            }

            return (ushort)forceLong.GetValueOrDefault();
        }
    }
}
