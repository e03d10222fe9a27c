/*
 * Holds the data passed around in a client update check: a manifest describing the current
 * installer and offline allowance, a record of when validation last succeeded and was last seen,
 * and the decision built from them.
 */
using System;

namespace FENTEVIK.Desktop {
    internal sealed class ClientUpdateManifest {
        public string format { get; set; }
        public string product { get; set; }
        public string version { get; set; }
        public string installer_url { get; set; }
        public string sha256 { get; set; }
        /// <summary>
        /// Stored as long, so sizes above the int range still fit.
        /// </summary>
        public long size_bytes { get; set; }
        public string server_utc { get; set; }
        public int offline_grace_days { get; set; }
    }

    internal sealed class ClientValidationRecord {
        public DateTime ValidatedUtc { get; set; }
        public DateTime SeenUtc { get; set; }
        public string RequiredVersion { get; set; }
    }

    /// <summary>
    /// Plain fields that say whether the client may run, whether it is offline and how long it may
    /// remain so, and whether an update is required.
    /// </summary>
    internal sealed class ClientUpdateDecision {
        public bool Allowed;
        public bool Offline;
        public bool UpdateRequired;
        public string Message;
        public TimeSpan OfflineRemaining;
        public ClientUpdateManifest Manifest;
    }
}
