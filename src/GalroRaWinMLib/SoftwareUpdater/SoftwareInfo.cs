using System;
using System.Collections.Generic;

namespace GalroRa.WinMLib.SoftwareUpdater
{
    /// <summary>
    /// What the update info file says of the newest release, or why it could not be read.
    /// </summary>
    public class SoftwareInfo
    {
        public string Id { get; set; }

        public string Version { get; set; }

        public string ReleaseDate { get; set; }

        public string SetupFileUrl { get; set; }

        public List<string> ChangesList { get; set; } = new List<string>();

        public bool IsFailed { get; set; }

        public Exception Exception { get; set; }
    }
}
