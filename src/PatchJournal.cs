using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace RalriRix {
    /// <summary>
    /// Positional record; VerifiedFiles and SignedEnvelope default to null when omitted, so readers
    /// must handle their absence.
    /// </summary>
    internal record PatchJournal(string State, long Release, string Version, List<PatchBackup> Files, List<PatchFile> VerifiedFiles = null, byte[] SignedEnvelope = null);
}
