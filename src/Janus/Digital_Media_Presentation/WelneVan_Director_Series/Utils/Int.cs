using Janus.Debug;

namespace Janus.Utils
{
    class Int
    {
        public static int? ParseOrNull(string value)
        {
            long? parsed = Long.ParseOrNull(value);
            if (parsed == null)
            {
                return null;
            }
            return (int)(long)parsed;
        }
    }
}
