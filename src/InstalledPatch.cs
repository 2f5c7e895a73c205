using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;

namespace RalriRix {
    /// <summary>
    /// Files defaults to null when omitted, so an installed release may carry no file list.
    /// </summary>
    internal record InstalledPatch(long Release, string Version, List<PatchFile> Files = null);
}
