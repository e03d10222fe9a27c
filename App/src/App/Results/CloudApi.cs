/*
 * Plain data shapes for recording records with settable properties. A page pairs a list of
 * recordings with a cursor string, and a detail envelope wraps a single recording.
 */
using System.Collections.Generic;

namespace App.Results
{
    internal sealed class Recording
    {
        public string id { get; set; }
        public string title { get; set; }
        public string project_id { get; set; }
        public string run_id { get; set; }
        public string sha256 { get; set; }
        /// <summary>
        /// Held as a long so sizes above the Int32 range still fit.
        /// </summary>
        public long size_bytes { get; set; }
        public string updated_at { get; set; }
    }
    /// <summary>List response envelope.</summary>
    internal sealed class RecordingPage
    {
        public List<Recording> recordings { get; set; }
        public string next_cursor { get; set; }
    }
    /// <summary>Detail response envelope.</summary>
    internal sealed class RecordingEnvelope
    {
        public Recording recording { get; set; }
    }
}
