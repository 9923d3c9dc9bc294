/*
 * Runs the same SFTP jobs against both wwSftpFtpClient and SftpFtpClient through dynamic, so one
 * test body covers two classes with matching member names. These jobs are connecting, uploading,
 * listing, downloading, renaming, folder work, deletes, the Simple pair that connects per call,
 * failed connects, key-file logins and proxies. Tests written for one class each then check its
 * progress callbacks and cancel flag, and the log that wwSftpFtpClient writes. Each test instance
 * writes a 5000-byte local file and deletes it and the download target in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Westwind.WebConnection;
using Xunit;

namespace NetHelpers.Tests
{
    /// <summary>Progress object as the host hands it to wwSftpFtpClient.</summary>
    public class HostProgress
    {
        /// <summary>
        /// Progress object for wwSftpFtpClient. Each callback records the reported step and then
        /// copies CancelOnFirstUpdate into lCancelDownload, which the tests use to stop a transfer
        /// after its first step.
        /// </summary>
        public bool lCancelDownload;
        public bool CancelOnFirstUpdate;
        public List<string> Updates = new List<string>();

        public void OnFtpBufferUpdate(int percent, int bytes, string name, string mode)
        {
            Updates.Add(mode + " " + percent + "% " + bytes + " " + name);
            lCancelDownload = CancelOnFirstUpdate;
        }
    }

    /// <summary>Progress object as the host hands it to SftpFtpClient.</summary>
    public class HostSftp
    {
        public bool lCancelDownload;
        public bool CancelOnFirstUpdate;
        public List<string> Updates = new List<string>();

        /// <summary>
        /// SftpFtpClient calls back with the bytes done, a step count, the buffer, the total size
        /// and, as self, the progress object itself.
        /// </summary>
        public void OnFtpBufferUpdate(int bytes, int count, byte[] buffer, int size, object self)
        {
            Assert.Same(this, self);
            Updates.Add(bytes + "/" + size + " #" + count);
            lCancelDownload = CancelOnFirstUpdate;
        }
    }

    /// <summary>
    /// The jobs both SFTP clients share run on each through dynamic, as the host calls them.
    /// </summary>
    public class SftpTests : IDisposable
    {
        /// <summary>
        /// Each Theory runs once per class name, and NewClient maps the name back to an instance.
        /// </summary>
        public static TheoryData<string> Clients => new TheoryData<string> { nameof(wwSftpFtpClient), nameof(SftpFtpClient) };

        /// <summary>
        /// Read once per class; Settings.Get throws when a variable is unset, so a missing setting
        /// fails every test here.
        /// </summary>
        static readonly string Host = Settings.Get("SFTP_HOST"), User = Settings.Get("SFTP_USER"), Password = Settings.Get("SFTP_PASSWORD");
        static readonly int Port = int.Parse(Settings.Get("SFTP_PORT"));
        /// <summary>
        /// The tests expect a connection to this port to be refused.
        /// </summary>
        const int DeadPort = 1;

        readonly string local = Path.GetTempFileName(), back = Path.GetTempFileName();
        /// <summary>
        /// With BufferSize 2001, these 5000 bytes give the progress tests three steps: 2000, 4000
        /// and 5000.
        /// </summary>
        readonly byte[] data = Enumerable.Range(0, 5000).Select(i => (byte) (i * 13)).ToArray();
        readonly string name = "file-" + Guid.NewGuid() + ".bin";

        public SftpTests() => File.WriteAllBytes(local, data);

        public void Dispose()
        {
            File.Delete(local);
            File.Delete(back);
        }

        /// <summary>
        /// Returned as dynamic so each test can call same-named members on either class, bound at
        /// run time.
        /// </summary>
        static dynamic NewClient(string type)
        {
            // Casting one branch to object gives the conditional a common type.
            dynamic sftp = type == nameof(SftpFtpClient) ? (object) new SftpFtpClient() : new wwSftpFtpClient();
            sftp.Hostname = Host;
            sftp.Port = Port;
            sftp.Username = User;
            sftp.Password = Password;
            sftp.HostKeyFingerprint = Settings.Get("SFTP_HOST_KEY");
            return sftp;
        }

        [Theory, MemberData(nameof(Clients))]
        public void Connection_RoundTripsFilesAndFolders(string type)
        {
            using (dynamic sftp = NewClient(type))
            {
                Assert.True(sftp.Connect().IsConnected, sftp.ErrorMessage);

                Assert.True(sftp.UploadFile(local, name), sftp.ErrorMessage);
                // Assigned to IEnumerable<dynamic> because a lambda cannot be passed in a call on
                // a dynamic receiver, and Single below needs one.
                IEnumerable<dynamic> files = sftp.ListFiles("");
                var entry = files.Single(f => f.Name == name);
                Assert.Equal(data.Length, entry.Length);
                Assert.False(entry.IsDirectory);
                // Opens a remote file through the underlying SftpClient and sets its length
                // without sending data. 3L << 30 is 3,221,225,472 bytes, above int.MaxValue, so
                // the listing must report a Length beyond 32 bits.
                using (var stream = sftp.SftpClient.OpenWrite("big-" + name))
                    stream.SetLength(3L << 30);
                files = sftp.ListFiles("");
                Assert.Equal(3L << 30, files.Single(f => f.Name == "big-" + name).Length);
                Assert.True(sftp.DeleteFile("big-" + name), sftp.ErrorMessage);
                if (sftp is wwSftpFtpClient)
                {
                    Assert.True(sftp.Exists(name));
                    Assert.False(sftp.Exists("missing-" + name));
                }

                Assert.True(sftp.DownloadFile(name, back), sftp.ErrorMessage);
                Assert.Equal(data, File.ReadAllBytes(back));

                Assert.True(sftp.RenameFile(name, "renamed-" + name), sftp.ErrorMessage);
                string folder = "dir-" + name;
                Assert.True(sftp.CreateDirectory(folder), sftp.ErrorMessage);
                // Only SftpFtpClient's entries are checked for FileAttribute, where the folder and
                // the file must report different values.
                if (sftp is SftpFtpClient)
                {
                    IEnumerable<dynamic> listing = sftp.ListFiles("");
                    Assert.Equal(16, listing.Single(f => f.Name == folder).FileAttribute);
                    Assert.Equal(128, listing.Single(f => f.Name == "renamed-" + name).FileAttribute);
                }
                Assert.True(sftp.ChangeDirectory(folder), sftp.ErrorMessage);
                // After ChangeDirectory, relative paths resolve under the new folder: ../renamed-
                // reaches the file one level up, and the rename moves it into the folder as
                // inner.bin.
                Assert.True(sftp.RenameFile("../renamed-" + name, "inner.bin"), sftp.ErrorMessage);
                Assert.True(sftp.ChangeDirectory(".."), sftp.ErrorMessage);
                // inner.bin is deleted by a path relative to the parent before RemoveDirectory
                // runs, so the folder is empty when it is removed.
                Assert.True(sftp.DeleteFile(folder + "/inner.bin"), sftp.ErrorMessage);
                Assert.True(sftp.RemoveDirectory(folder), sftp.ErrorMessage);

                // name was renamed away earlier, so this delete must fail and set ErrorMessage.
                Assert.False(sftp.DeleteFile(name));
                Assert.False(string.IsNullOrEmpty(sftp.ErrorMessage));
                // Cleared so the next check shows that ListFiles sets the message itself; a failed
                // listing returns null rather than throwing.
                sftp.ErrorMessage = null;
                Assert.Null(sftp.ListFiles("no-such-folder"));
                Assert.False(string.IsNullOrEmpty(sftp.ErrorMessage));
            }
        }

        [Theory, MemberData(nameof(Clients))]
        public void SimplePair_ConnectsForEachCall(string type)
        {
            dynamic sftp = NewClient(type);
            // The Simple calls take host, port and login as arguments and must leave SftpClient
            // null after each call, so no connection stays open between them.
            Assert.True(sftp.UploadFileSimple(local, name, Host, Port, User, Password), sftp.ErrorMessage);
            Assert.Null(sftp.SftpClient);
            Assert.True(sftp.DownloadFileSimple(name, back, Host, Port, User, Password), sftp.ErrorMessage);
            Assert.Null(sftp.SftpClient);
            Assert.Equal(data, File.ReadAllBytes(back));
        }

        [Theory, MemberData(nameof(Clients))]
        public void FailedConnect_LeavesNoClientBehind(string type)
        {
            dynamic sftp = NewClient(type);
            // Connect accepts host and port separately or as one host:port string; on failure it
            // returns null and fills ErrorMessage.
            Assert.Null(sftp.Connect(Host, DeadPort));
            Assert.Contains("refused", sftp.ErrorMessage);
            // With the fingerprint replaced, the connect must fail; restoring SFTP_HOST_KEY makes
            // the same host:port call succeed.
            sftp.HostKeyFingerprint = "SHA256:" + Convert.ToBase64String(new byte[32]).TrimEnd('=');
            Assert.Null(sftp.Connect(Host + ":" + Port));
            sftp.HostKeyFingerprint = Settings.Get("SFTP_HOST_KEY");
            Assert.True(sftp.Connect(Host + ":" + Port).IsConnected, sftp.ErrorMessage);
            sftp.Close();

            Assert.False(sftp.UploadFileSimple(local, name, Host, DeadPort, User, Password));
            Assert.Contains("refused", sftp.ErrorMessage);
            // A missing local file makes the call fail. SftpClient must still be null afterwards,
            // and the next two calls on this instance must succeed.
            Assert.False(sftp.UploadFileSimple("missing-" + local, name, Host, Port, User, Password));
            Assert.Null(sftp.SftpClient);
            Assert.True(sftp.UploadFileSimple(local, name, Host, Port, User, Password), sftp.ErrorMessage);
            Assert.True(sftp.DownloadFileSimple(name, back, Host, Port, User, Password), sftp.ErrorMessage);
        }

        [Theory, MemberData(nameof(Clients))]
        public void Connect_WithKeyFiles(string type)
        {
            using (dynamic sftp = NewClient(type))
            {
                // Password is cleared so that the login has to go through the key file.
                sftp.Password = null;
                sftp.PrivateKeyFile = Settings.Get("SFTP_KEY");
                Assert.True(sftp.Connect().IsConnected, sftp.ErrorMessage);
                sftp.Close();

                // Reconnects on the same instance after Close, this time with a
                // passphrase-protected key and its password.
                sftp.PrivateKeyFile = Settings.Get("SFTP_KEY_ENCRYPTED");
                sftp.PrivateKeyFilePassword = Settings.Get("SFTP_KEY_PASSWORD");
                Assert.True(sftp.Connect().IsConnected, sftp.ErrorMessage);
            }
        }

        [Theory, MemberData(nameof(Clients))]
        public void Connect_ThroughHttpProxy(string type)
        {
            using (dynamic sftp = NewClient(type))
            {
                foreach (string proxy in new[] { Settings.Get("SFTP_PROXY"), "http://" + Settings.Get("SFTP_PROXY") })
                {
                    sftp.ProxyName = proxy;
                    Assert.True(sftp.Connect().IsConnected, proxy + ": " + sftp.ErrorMessage);
                    Assert.NotNull(sftp.ListFiles(""));
                    sftp.Close();
                }

                // A proxy on the dead port makes Connect return null.
                sftp.ProxyName = "127.0.0.1:" + DeadPort;
                Assert.Null(sftp.Connect());
            }
        }

        [Fact]
        public void wwSftpFtpClient_ReportsProgressAndCancels()
        {
            var progress = new HostProgress();
            using (var sftp = (wwSftpFtpClient) NewClient(nameof(wwSftpFtpClient)))
            {
                // With BufferSize 2001, the expected lists show 2000-byte steps: 2000, 4000 and
                // 5000 of 5000 bytes, which is 40, 80 and 100 percent.
                sftp.BufferSize = 2001;
                sftp.FoxProwwFtpClientForProgress = progress;
                sftp.Connect();
                Assert.True(sftp.UploadFile(local, name), sftp.ErrorMessage);
                Assert.Equal(new[] { "upload 40% 2000 " + name, "upload 80% 4000 " + name, "upload 100% 5000 " + name }, progress.Updates);

                progress.Updates.Clear();
                // From here the first callback sets lCancelDownload, so the download stops after
                // one step yet still returns true, leaving a partial file.
                progress.CancelOnFirstUpdate = true;
                Assert.True(sftp.DownloadFile(name, back), sftp.ErrorMessage);
                long got = new FileInfo(back).Length;
                Assert.InRange(got, 1, 2000);
                // The single percent is got * 100 / 5000 in integer math; for example, 2000 bytes
                // gives 40.
                Assert.Equal(new[] { "download " + got * 100 / 5000 + "% " + got + " " + name }, progress.Updates);
                sftp.DeleteFile(name);
            }
        }

        [Fact]
        public void SftpFtpClient_ReportsProgressAndCancels()
        {
            var progress = new HostSftp();
            using (var sftp = (SftpFtpClient) NewClient(nameof(SftpFtpClient)))
            {
                sftp.BufferSize = 2001;
                // SftpFtpClient takes its progress object through the wwSftp property.
                sftp.wwSftp = progress;
                sftp.Connect();
                Assert.True(sftp.UploadFile(local, name), sftp.ErrorMessage);
                Assert.Equal(new[] { "2000/5000 #1", "4000/5000 #2", "5000/5000 #3" }, progress.Updates);

                progress.Updates.Clear();
                // CancelOnFirstUpdate stays true for the rest of the test, so both this download
                // and the later upload stop after their first step.
                progress.CancelOnFirstUpdate = true;
                Assert.True(sftp.DownloadFile(name, back), sftp.ErrorMessage);
                long got = new FileInfo(back).Length;
                Assert.InRange(got, 1, 2000);
                Assert.Equal(new[] { got + "/5000 #1" }, progress.Updates);

                progress.Updates.Clear();
                Assert.True(sftp.UploadFile(local, "cancelled-" + name), sftp.ErrorMessage);
                Assert.Equal(new[] { "2000/5000 #1" }, progress.Updates);
                // The cancelled upload still returns true, and the remote file holds only the
                // first 2000 bytes.
                Assert.Equal(2000, sftp.SftpClient.GetAttributes("cancelled-" + name).Size);
                sftp.DeleteFile(name);
                sftp.DeleteFile("cancelled-" + name);
            }
        }

        [Fact]
        public void wwSftpFtpClient_WritesLogFile()
        {
            string log = Path.GetTempFileName();
            try
            {
                using (var sftp = (wwSftpFtpClient) NewClient(nameof(wwSftpFtpClient)))
                {
                    sftp.LogFile = log;
                    // The failed connect to the dead port writes the first entry. Every later call
                    // adds its entries in order, including the second DeleteFile of an already
                    // deleted file and the Exists after Close, which both log failures.
                    Assert.Null(sftp.Connect(Host, DeadPort));
                    sftp.Connect();
                    sftp.UploadFile(local, name);
                    sftp.Exists(name);
                    sftp.DownloadFile(name, back);
                    sftp.RenameFile(name, "renamed-" + name);
                    sftp.DeleteFile("renamed-" + name);
                    sftp.DeleteFile("renamed-" + name);
                    sftp.Close();
                    sftp.Exists(name);
                }

                // the failed connect's entry spans the lines of its exception
                var lines = File.ReadAllLines(log).Where(l => l.StartsWith(User + " - ") || l.StartsWith(" - ")).ToArray();
                // Failure entries are checked by their start only, while the eight success entries
                // must match exactly and in call order.
                Assert.StartsWith(User + " - Connection to " + Host + ":" + DeadPort + " failed: ", lines[0]);
                Assert.Equal(new[]
                {
                    User + " - Connected to " + Host + ":" + Port + " as " + User,
                    User + " - Uploading " + local + " to " + name,
                    User + " - Upload " + local + " to " + name,
                    User + " - File exists: True",
                    User + " - Downloading " + name + " to " + back,
                    User + " - Downloaded " + name + " to " + back,
                    User + " - Renamed file: " + name + " to renamed-" + name,
                    User + " - Deleted file: renamed-" + name,
                }, lines.Skip(1).Take(8));
                // The last three lines are the failed repeat delete, the disconnect and the failed
                // Exists; the two written from Close onward have nothing before the dash.
                Assert.StartsWith(User + " - Delete file failed: renamed-" + name, lines[lines.Length - 3]);
                Assert.Equal(" - Disconnected from " + Host + ":" + Port, lines[lines.Length - 2]);
                Assert.StartsWith(" - Exists check failed: " + name, lines.Last());
            }
            finally
            {
                // The log is removed even when an assert fails.
                File.Delete(log);
            }
        }
    }
}
