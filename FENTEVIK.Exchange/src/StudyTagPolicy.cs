/*
 * Decides whether a study tag kind is one of a fixed set of accepted names.
 */
using System;
using System.Collections.Generic;

namespace FENTEVIK.Exchange
{
    public static class StudyTagPolicy
    {
        /// <summary>
        /// Matching is ordinal and case-sensitive, so mixed-case names such as PIDtag must match
        /// exactly.
        /// </summary>
        private static readonly HashSet<string> AllowedKinds = new HashSet<string>(StringComparer.Ordinal)
        {
            "internal", "calculated",
            "modelread", "modelwrite",
            "streamread", "streamwrite",
            "streamComponentReadFromEquip",
            "streamreadFromEquip",
            "streamwriteToEquip", "bufferRead",
            "bufferWrite", "PIDtag",
            "interlock", "interlockAND",
            "interlockOR", "sortedList",
            "statistic"
        };

        /// <summary>
        /// A null kind returns false.
        /// </summary>
        public static bool IsAllowedKind(string kind) { return kind != null && AllowedKinds.Contains(kind); }
    }
}
