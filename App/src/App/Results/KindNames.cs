/*
 * Maps kind strings to one canonical spelling and a display caption. Canonical folds
 * case-insensitive matches of the table's measurement or constraint kind, or one alternate
 * spelling of each, onto the table value, and Caption builds on it.
 */
using System;
using App.Strings;

namespace App.Results
{
    internal static class KindNames
    {
        public static string Canonical(string kind)
        {
            if (string.Equals(kind, StringTable.MeasurementKind(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "signal", StringComparison.OrdinalIgnoreCase))
                return StringTable.MeasurementKind();
            if (string.Equals(kind, StringTable.ConstraintKind(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "constraint_event", StringComparison.OrdinalIgnoreCase))
                return StringTable.ConstraintKind();
            // Unrecognised kinds, including null, are returned unchanged.
            return kind;
        }

        public static string Caption(string kind)
        {
            // Canonicalising first lets the alternate spellings get the same caption as the table
            // values.
            string canonical = KindNames.Canonical(kind);
            if (canonical == StringTable.MeasurementKind()) return "Measurements";
            if (canonical == StringTable.ConstraintKind()) return "Constraints";
            return canonical;
        }
    }
}
