using System;
using System.Collections.Generic;
using System.IO;

namespace ValriVio
{
    /// <summary>What Detect finds of an existing install.</summary>
    sealed class Installed
    {
        public string Dir;
        public Version Version;
        public List<string> MsiCodes = new List<string>();

        /// <summary>
        /// Null while no install folder was found, so callers must check Exe before using it as a
        /// path.
        /// </summary>
        public string Exe => Dir == null ? null : Path.Combine(Dir, Engine.AppExe);

        // Any trace counts: a folder, a version or an MSI record.
        public bool Any => Dir != null || Version != null || MsiCodes.Count > 0;
    }
}
