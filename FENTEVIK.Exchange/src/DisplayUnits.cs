/*
 * Extracts the text inside a label's final parentheses and returns it only if it matches an entry
 * in a fixed list of known units; any other label gives an empty string.
 */
using System;
using System.Linq;

namespace FENTEVIK.Exchange
{
    public static class DisplayUnits
    {
        public static string FromLabel(string label)
        {
            string text = (label ?? string.Empty).Trim();
            int open = text.LastIndexOf('(');
            // A label with no "(" or not ending in ")" has no unit, e.g. "Feed" or "Feed (t/h"
            // both return "".
            if (open < 0 || !text.EndsWith(")", StringComparison.Ordinal)) return "";
            string unit = text.Substring(open + 1, text.Length - open - 2).Trim();
            // Matching ignores case but returns the list's own spelling, so "Speed (RPM)" yields
            // "rpm" and "Speed ()" yields "".
            return new[] { "%", "m", "mm", "µm", "um", "micron", "min", "s", "h", "t", "t/h", "tph", "m3", "m3/h",
                "m³", "m³/h", "l/s", "kW", "kWh/t", "kPa", "Pa", "kg", "kg/m3", "t/m3", "rpm", "Hz" }
                .FirstOrDefault(x => string.Equals(x, unit, StringComparison.OrdinalIgnoreCase)) ?? "";
        }
    }

}
