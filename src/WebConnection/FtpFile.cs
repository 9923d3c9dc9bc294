using System;

namespace Westwind.WebConnection
{
    /// <summary>
    /// A flat listing entry copied from an SFTP directory listing.
    /// </summary>
    public class FtpFile
    {
        public string FullName { get; set; }

        public string Name { get; set; }


        /// <summary>
        /// Sizes are stored as int, which limits them to under 2 GB.
        /// </summary>
        public int Length { get; set; }


        public DateTime LastWriteTime { get; set; }


        public bool IsDirectory { get; set; }
    }
}
