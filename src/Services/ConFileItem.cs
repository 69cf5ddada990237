using System;

namespace KVDT.Services
{
    /// <summary>
    /// One KVDT billing file (*.con) found by the search, with its billing quarter.
    /// </summary>
    internal sealed class ConFileItem
    {
        public string FullPath { get; set; }
        public string FileName { get; set; }
        public string DirectoryPath { get; set; }

        /// <summary>Billing quarter as "JJ/Q", e.g. "23/4".</summary>
        public string QuarterText { get; set; }

        public DateTime LastWriteTime { get; set; }
    }
}
