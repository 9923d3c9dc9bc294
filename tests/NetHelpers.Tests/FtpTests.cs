/*
 * Checks FtpClient against the server at FTP_URL. A 70000-byte file is uploaded, found in the root
 * listing and downloaded back. A folder created directly under FTP_DIR is then entered by its
 * relative name, and missing paths must return false with ErrorMessage set. Each test instance has
 * its own client and temp file, and Dispose removes the file.
 */
using System;
using System.IO;
using System.Linq;
using Westwind.WebConnection.Utilities;
using Xunit;

namespace NetHelpers.Tests
{
    public class FtpTests : IDisposable
    {
        readonly FtpClient ftp = new FtpClient { ServerUrl = Settings.Get("FTP_URL") };
        readonly string local = Path.GetTempFileName();
        readonly string name = "ftp-" + Guid.NewGuid() + ".bin";
        /// <summary>
        /// i * 7 is cast to byte, so the pattern wraps modulo 256.
        /// </summary>
        readonly byte[] data = Enumerable.Range(0, 70000).Select(i => (byte) (i * 7)).ToArray();

        public FtpTests() => File.WriteAllBytes(local, data);

        public void Dispose() => File.Delete(local);

        [Fact]
        public void UploadListDownload_RoundTripsBytes()
        {
            Assert.True(ftp.UploadFile(local, name), ftp.ErrorMessage);

            var entry = ftp.GetDirectoryListing("/").Single(f => f.Filename == name);
            Assert.Equal(data.Length, entry.Filesize);
            // Only checks that the listed time lies within one day of the local clock.
            Assert.True(Math.Abs((DateTime.Now - entry.Filetime).TotalDays) < 1);

            // Deleting the local copy first means the bytes compared below can only have come from
            // the download.
            File.Delete(local);
            Assert.True(ftp.DownloadFile(name, local), ftp.ErrorMessage);
            Assert.Equal(data, File.ReadAllBytes(local));
        }

        [Fact]
        public void ChangeFolder_ResolvesRelativeNamesUnderIt()
        {
            string folder = "sub-" + Guid.NewGuid();
            // The test writes straight into FTP_DIR on disk, relying on it being the folder the
            // server lists as its root.
            Directory.CreateDirectory(Path.Combine(Settings.Get("FTP_DIR"), folder));
            File.WriteAllText(Path.Combine(Settings.Get("FTP_DIR"), folder, "in-folder.txt"), "inside");

            Assert.True(ftp.ChangeFolder(folder), ftp.ErrorMessage);
            Assert.True(ftp.DownloadFile("in-folder.txt", local), ftp.ErrorMessage);
            Assert.Equal("inside", File.ReadAllText(local));
        }

        [Fact]
        public void MissingFileOrFolder_ReturnsFalseWithError()
        {
            Assert.False(ftp.DownloadFile("no-such-file.txt", local));
            Assert.False(string.IsNullOrEmpty(ftp.ErrorMessage));

            // Cleared so the next check proves that ChangeFolder sets the message itself.
            ftp.ErrorMessage = null;
            Assert.False(ftp.ChangeFolder("no-such-folder"));
            Assert.False(string.IsNullOrEmpty(ftp.ErrorMessage));
            Assert.NotNull(ftp.LastException);
        }
    }
}
