/*
 * Turns "true" or "false", in any letter case, into a bool and gives null for null or any other
 * text.
 */
using System;
using System.Text.RegularExpressions;

namespace Janus.Utils
{
    class Boolean
    {
        public static bool? ParseOrNull(string value)
        {
            if (value != null)
            {
                Regex rx;

                // The anchors reject surrounding text or spaces, such as " true".
                rx = new Regex("^(false|true)$");
                MatchCollection matches = rx.Matches(value.ToLower());
                if (matches.Count == 1)
                {
                    try
                    {
                        return bool.Parse(value);
                    }
                    catch
                    {
                    }
                }
            }

            return null;
        }
    }
}
