using System;
using System.Text.RegularExpressions;

namespace Janus.Utils
{
	// Helper to encapsulate number parsing.
	internal class Long
	{

		public static Int64? ParseOrNull(string value)
		{
			if (value != null)
			{
				// Only an optional minus and digits pass; an out-of-range value makes Parse throw,
				// giving null.
				Regex numeric = new Regex(@"^-?\d+$");
				MatchCollection matches = numeric.Matches(value);
				if (matches.Count == 1)
				{
					try
					{
						return Int64.Parse(value);
					}
					catch
					{
						// Do nothing - we will return null
					}
				}
			}

			return null;
		}
	}
}
