using System;

namespace Janus.Utils
{
    class UInt16
    {
        public static ushort? ParseOrNull(string value)
        {
            long? forceLong = Long.ParseOrNull(value);
            if (!forceLong.HasValue || forceLong < ushort.MinValue || forceLong > ushort.MaxValue)
            {
                return null;
            }

            return (ushort)forceLong.GetValueOrDefault();
        }
    }
}
