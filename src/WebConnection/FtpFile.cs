/*
 * Plain data holder for one remote directory entry, filled by wwSftpFtpClient.ListFiles from
 * SSH.NET listings.
 */
using System;

namespace Westwind.WebConnection
{
    public class FtpFile
    {
        public string FullName { get; set; }

        public string Name { get; set; }


        public long Length { get; set; }


        public DateTime LastWriteTime { get; set; }


        public bool IsDirectory { get; set; }
    }
}
