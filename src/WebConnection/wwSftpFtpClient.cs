/*
 * Wraps SSH.NET's SftpClient to open an SFTP connection with key and/or password authentication,
 * directly or through an HTTP proxy, and to move and manage remote files. Connect builds the
 * connection from its arguments or the properties and stores it in SftpClient. DownloadFile,
 * UploadFile, ListFiles and the file and directory methods then all use that stored client, so
 * Connect must succeed before them. The Simple methods connect, transfer and Close in one call.
 * Most operations catch exceptions from the SFTP calls, put the message in ErrorMessage and return
 * false or null; the chunked transfers report progress through FoxProwwFtpClientForProgress, and
 * Log writes lines only while LogFile is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace Westwind.WebConnection
{
    /// <summary>
    /// Implements SFTP ability using SSH.NET
    /// </summary>
    /// <remarks>
    /// 
    /// Encryptions:
    ///   https://github.com/sshnet/SSH.NET/wiki/Diffie-Hellman-key-exchange-algorithms
    /// </remarks>
    public class wwSftpFtpClient : IDisposable
    {

        /// <summary>
        /// Host used when Connect gets no server. It may carry a ":port" suffix, which Connect
        /// splits off and which then replaces Port.
        /// </summary>
        public string Hostname { get; set; }

        /// <summary>
        /// Default SSH port, used when Connect is passed port 0.
        /// </summary>
        public int Port { get; set; } = 22;

        public string Username { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Path of a private key file. When set, key authentication is offered ahead of password
        /// authentication.
        /// </summary>
        public string PrivateKeyFile { get; set; }

        /// <summary>
        /// Passphrase for PrivateKeyFile. When empty, the key is loaded without one.
        /// </summary>
        public string PrivateKeyFilePassword { get; set; }

        /// <summary>
        /// HTTP proxy in one of the forms Connect parses. When empty, Connect connects directly.
        /// </summary>
        public string ProxyName { get; set; }

        public string ProxyPassword { get; set; }

        public string ProxyUsername { get; set; }

        /// <summary>
        /// SHA256 fingerprint of the server's host key as ssh-keygen -l shows it ("SHA256:...").
        /// Connect refuses a server whose host key does not match it.
        /// </summary>
        public string HostKeyFingerprint { get; set; }

        /// <summary>
        /// In seconds; applied to the client's OperationTimeout.
        /// </summary>
        public int Timeout { get; set; } = 20;

        /// <summary>
        /// Message of the last caught exception or failure. Successful calls leave it unchanged, so
        /// read it only after a call has reported failure.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Bytes per transfer buffer, also handed to the library client. DownloadFile and
        /// UploadFile read at most BufferSize - 1 bytes per chunk, which is 79999 with the default.
        /// </summary>
        public int BufferSize { get; set; } = 80000;

        /// <summary>
        /// When set logs comm traffic for connection to this file
        /// </summary>
        public string LogFile { get; set; }

        private bool UseLogging => !string.IsNullOrEmpty(LogFile);

        /// <summary>
        /// The open connection that every operation uses. Connect returns it unchanged when already
        /// set, and Close disconnects, disposes and clears it.
        /// </summary>
        public SftpClient SftpClient { get; set; }

        /// <summary>
        /// Late-bound progress receiver. After each chunk, a transfer calls its OnFtpBufferUpdate
        /// method and reads its lCancelDownload property; null turns both off.
        /// </summary>
        public object FoxProwwFtpClientForProgress { get; set; }


        public wwSftpFtpClient()
        {
        }

        /// <summary>
        /// Clean up connection
        /// </summary>
        public void Dispose()
        {
            // Dispose only closes the connection, so the instance can still call Connect again
            // afterwards.
            Close();
        }

        /// <summary>
        /// Arguments left null, empty or 0 fall back to Hostname, Port, Username and Password.
        /// Returns the connected client, or null with ErrorMessage set on failure. If a client is
        /// already stored, it is returned at once and all arguments are ignored.
        /// </summary>
        public SftpClient Connect(string server = null, int port = 0, string username = null, string password = null)
        {
            if (SftpClient != null)
                return SftpClient;

            if (string.IsNullOrEmpty(server))
            {
                server = Hostname;
            }

            if (string.IsNullOrEmpty(username))
                username = Username;
            if (string.IsNullOrEmpty(password))
                password = Password;

            if (port == 0)
                port = Port;

            try
            {
                // Both methods can be offered together: the key method is added first, then the
                // password method when a password is given. With neither, the array is empty.
                List<AuthenticationMethod> authMethodArray = new List<AuthenticationMethod>();
                if (!string.IsNullOrEmpty(PrivateKeyFile))
                {
                    PrivateKeyFile[] keys;
                    if (string.IsNullOrEmpty(PrivateKeyFilePassword))
                        keys = new[] { new PrivateKeyFile(PrivateKeyFile) };
                    else
                        keys = new[] { new PrivateKeyFile(PrivateKeyFile, PrivateKeyFilePassword) };

                    var pkauth = new PrivateKeyAuthenticationMethod(username, keys);
                    authMethodArray.Add(pkauth);
                }
                if (!string.IsNullOrEmpty(password))
                    authMethodArray.Add(new PasswordAuthenticationMethod(username, password));

                ConnectionInfo conInfo = null;
                // Example: "host:2222" becomes server "host" and port 2222, overriding the port
                // argument. A suffix that does not parse sets port to 0, because TryParse writes 0
                // on failure. A null server throws here, and the catch turns it into a null
                // result.
                if (server.Contains(":"))
                {
                    var parts = server.Split(':');
                    server = parts[0];
                    int.TryParse(parts[1], out port);
                }

                // Without a proxy the plain ConnectionInfo is used; otherwise the proxy host, port
                // and credentials go into an HTTP-proxy ConnectionInfo.
                if (string.IsNullOrEmpty(ProxyName))
                    conInfo = new ConnectionInfo(server, port, username, authMethodArray.ToArray());
                else
                {
                    // "host", "host:port" or "http://host:port"; the port defaults to 8080
                    string proxyName = ProxyName;
                    int proxyPort = 8080;

                    if (proxyName.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                        proxyName = proxyName.Substring(7);
                    var parts = proxyName.Split(':');
                    if (parts.Length > 1)
                    {
                        proxyName = parts[0];
                        // A port part that does not parse sets proxyPort to 0, not 8080.
                        int.TryParse(parts[1], out proxyPort);
                    }
                    conInfo = new ConnectionInfo(
                        server, port, username,
                        ProxyTypes.Http,
                        proxyName, proxyPort,
                        ProxyUsername,
                        ProxyPassword,
                        authMethodArray.ToArray());

                }

                // The client is stored before connecting, so the catch can dispose it if Connect
                // throws.
                SftpClient = new SftpClient(conInfo);
                // Host key check: the key is trusted only when its SHA256 fingerprint equals
                // HostKeyFingerprint with the "SHA256:" prefix removed. The handler must be
                // attached before Connect, because key exchange happens inside it; an untrusted
                // key makes Connect throw into the catch.
                SftpClient.HostKeyReceived += (sender, e) => e.CanTrust = e.FingerPrintSHA256 == HostKeyFingerprint?.Replace("SHA256:", "");
                SftpClient.OperationTimeout = TimeSpan.FromSeconds(Timeout);
                // The int property is cast to the library's unsigned buffer size.
                SftpClient.BufferSize = (uint)BufferSize;                

                // Try to connect (throws exception on failure)
                SftpClient.Connect();                

                // You're in!
                Log("Connected to " + server + ":" + port + " as " + username);
            }
            catch (Exception ex)
            {
                // Logged before the client is disposed, so Log can still prefix the username.
                Log("Connection to " + server + ":" + port + " failed: " + ex.ToString());

                // A client that failed to connect is not kept, so the next Connect tries again.
                SftpClient?.Dispose();
                SftpClient = null;
                // Only the exception's message is kept here; the full text including the stack
                // trace goes to the log.
                ErrorMessage = ex.Message;
                return null;
            }

            return SftpClient;
        }

        public void Close()
        {

            if (SftpClient != null)
            {
                // Errors from Disconnect or Dispose are swallowed, so SftpClient is always cleared
                // and a later Connect starts fresh.
                try
                {
                    if (SftpClient.IsConnected)
                    {
                        SftpClient.Disconnect();                                         
                    }

                    SftpClient.Dispose();
                }
                catch { }

                SftpClient = null;
                // Runs after SftpClient is cleared, so the line has no username prefix. It reports
                // Hostname and Port, not a host that was passed to Connect.
                Log("Disconnected from " + this.Hostname + ":" + this.Port);
            }

        }

        /// <summary>
        /// Downloads a file, connecting and disconnecting for each call
        /// to DownloadFile.
        /// </summary>
        /// <param name="remoteFilename"></param>
        /// <param name="localFilename"></param>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public bool DownloadFileSimple(string remoteFilename, string localFilename,
            string host, int port, string username, string password)
        {
            try
            {
                // If a connection is already open, Connect returns it and the host, port and
                // credentials passed here are not used.
                using (var client = Connect(host, port, username, password))
                {
                    // Connect returns null on failure; this message replaces the one Connect
                    // stored.
                    if (client == null)
                    {
                        ErrorMessage = "Invalid connection SFTP info";
                        return false;
                    }

                    // The existing local file is deleted once the remote file is open, because
                    // OpenWrite does not truncate, and a shorter download would otherwise leave
                    // old bytes at the end. File.Delete does not throw when the file is missing.
                    using (var sftpStream = SftpClient.OpenRead(remoteFilename))
                    {
                        File.Delete(localFilename);
                        using (FileStream fs = File.OpenWrite(localFilename))
                            sftpStream.CopyTo(fs);
                    }
                    // On success the connection is closed here, and on failure the catch closes
                    // it, so the method never leaves it open.
                    Close();
                }

            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                Close();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uploads a file and connects/disconnects for each call
        /// to UploadFile.
        /// </summary>
        /// <param name="localFilename"></param>
        /// <param name="remoteFilename"></param>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public bool UploadFileSimple(string localFilename, string remoteFilename,
            string host, int port = 0, string username = null, string password = null)        {
            try
            {                 
                // Connect returns an already open connection as is, ignoring these arguments.
                using (var client = Connect(host, port, username, password))
                {
                    // Connect has set ErrorMessage to the connection error
                    if (client == null)
                        return false;

                    using (FileStream fs = File.OpenRead(localFilename))
                    {
                        // The library uploads the whole stream in one call, so no progress
                        // callbacks are made here.
                        client.UploadFile(fs, remoteFilename);
                    }
                    
                    // As in DownloadFileSimple, success closes here and failure closes in the
                    // catch.
                    Close();
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                Close();
                return false;
            }

            return true;
        }


        /// <summary>
        /// Downloads a file to a local file that you need to pass
        /// with an FTP connection already opened.
        /// </summary>
        /// <param name="remoteFilename"></param>
        /// <param name="localFilename"></param>
        /// <returns></returns>
        public bool DownloadFile(string remoteFilename, string localFilename)
        {
            try
            {
                int cnt = 0;
                // The buffer is BufferSize long, but each read below fills at most BufferSize - 1
                // bytes of it.
                byte[] buf = new byte[BufferSize];
                Log("Downloading " + remoteFilename + " to " +  localFilename);

                int readBytes = 0;
                using (var sftpStream = SftpClient.OpenRead(remoteFilename))
                {
                    // Deleted for the same reason as in DownloadFileSimple: OpenWrite does not
                    // truncate the local file.
                    File.Delete(localFilename);
                    using (FileStream fs = File.OpenWrite(localFilename))
                    {                        
                        // Remote file size, used as the denominator of the percentage.
                        var totalBytes = sftpStream.Length;

                        int bytesRead = 1;
                        while (bytesRead > 0)
                        {
                            // Read returns 0 at the end of the stream, which ends the loop.
                            bytesRead = sftpStream.Read(buf, 0, BufferSize - 1);
                            if (bytesRead > 0)
                            {
                                fs.Write(buf, 0, bytesRead);

                                readBytes += bytesRead;
                                cnt++;
                                dynamic prog = FoxProwwFtpClientForProgress;
                                if (prog != null)
                                {
                                    // Example: 40000 of 160000 bytes gives (40000 / 160000) * 100
                                    // = 25.
                                    int perc = (int) (( (double) readBytes / totalBytes) * 100);
                                    prog.OnFtpBufferUpdate(perc, readBytes, remoteFilename, "download");

                                    // A receiver without lCancelDownload throws here. The empty
                                    // catch ignores that, so the download goes on.
                                    try
                                    {
                                        bool cancel = prog.lCancelDownload;
                                        // Breaking stops reading and leaves the bytes written so
                                        // far in the local file. The method then logs and returns
                                        // just as it does on completion.
                                        if (cancel)
                                            break;
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                }

                Log("Downloaded " + remoteFilename + " to "  + localFilename);
            }
            catch (Exception ex)
            {
                Log("Download failed: " + remoteFilename + " to " +  localFilename + " - " + ex.Message);
                // SFTP, file system and progress-callback exceptions all end up here.
                ErrorMessage = ex.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uploads a file. Call with an existing FTP connection.
        /// </summary>
        /// <param name="localFilename"></param>
        /// <param name="remoteFilename"></param>
        /// <returns></returns>
        public bool UploadFile(string localFilename, string remoteFilename)
        {
            try
            {
                int cnt = 0;
                byte[] buf = new byte[BufferSize];
                int transferredBytes = 0;

                Log("Uploading " + localFilename + " to " + remoteFilename);

                using (FileStream fs = File.OpenRead(localFilename))
                {                    
                    using (var sftpStream = SftpClient.OpenWrite(remoteFilename))
                    {
                        // Local file size, used as the denominator of the percentage.
                        var totalBytes = fs.Length;

                        int bytesRead = 1;
                        while (bytesRead > 0)
                        {
                            // Reading 0 bytes marks the end of the local file and ends the loop.
                            bytesRead = fs.Read(buf, 0, BufferSize - 1);
                            if (bytesRead > 0)
                            {
                                sftpStream.Write(buf, 0, bytesRead);
                                transferredBytes += bytesRead;                                

                                cnt++;
                                dynamic prog = FoxProwwFtpClientForProgress;
                                if (prog != null)
                                {
                                    int perc = (int)(((double)transferredBytes / totalBytes) * 100);
                                    prog.OnFtpBufferUpdate(perc, transferredBytes, remoteFilename, "upload");

                                    // Unlike the download loop, this read of lCancelDownload is
                                    // not guarded. A receiver without the property sends the
                                    // exception to the outer catch, and the upload returns false.
                                    bool cancel = prog.lCancelDownload;
                                    if (cancel)
                                        break;
                                }
                            }
                        }

                        // Flushes buffered data to the server before the stream is disposed.
                        sftpStream.Flush();
                    }
                }

                Log("Upload " + localFilename + " to " +  remoteFilename);
            }
            catch (Exception ex)
            {
                Log("Upload failed: " + remoteFilename + " to " + localFilename + " - " + ex.Message);
                ErrorMessage = ex.Message;
                return false;
            }

            return true;
        }

       
        /// <summary>
        /// List files
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public FtpFile[] ListFiles(string path)
        {
            // An empty path lists the current working directory, which ChangeDirectory sets. This
            // happens before the try, so it needs a connected client.
            if (string.IsNullOrEmpty(path))
                path = SftpClient.WorkingDirectory;

                try
                {
                var files = SftpClient.ListDirectory(path);


                List<FtpFile> fileList = new List<FtpFile>();

                foreach (var file in files)
                {
                    // Each library entry is copied into an FtpFile, so callers receive these plain
                    // objects rather than SSH.NET types.
                    fileList.Add(new FtpFile() {FullName= file.FullName, Name=file.Name, Length= file.Length, LastWriteTime=file.LastWriteTime, IsDirectory= file.IsDirectory});
                }

                return fileList.ToArray();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                // Null, not an empty array, signals a failed listing.
                return null;
            }
            
        }

        /// <summary>
        /// Deletes a file
        /// </summary>
        /// <param name="remoteFilename"></param>
        /// <returns></returns>
        public bool DeleteFile(string remoteFilename)
        {
            try
            {
                SftpClient.DeleteFile(remoteFilename);
                Log("Deleted file: " + remoteFilename);
            }
            catch (Exception ex)
            {
                Log("Delete file failed: " + remoteFilename + " - " + ex.Message);
                ErrorMessage = ex.Message;
                return false;
            }

            return true;
        }


        /// <summary>
        /// Checks whether a file exists
        /// </summary>
        /// <param name="remoteFilename"></param>
        /// <returns></returns>
        public bool Exists(string remoteFilename)
        {
            try
            {
                // Reports files and directories alike, since it passes the path straight to the
                // library.
                var result = SftpClient.Exists(remoteFilename); 
                Log("File exists: " + result);
                return result;
            }
            catch (Exception ex)
            {
                Log("Exists check failed: " + remoteFilename + " - " + ex.Message);
                ErrorMessage = ex.Message;
                // A failed check also returns false, so use ErrorMessage to tell a missing file
                // from an error.
                return false;
            }            
        }

        /// <summary>
        /// Renames a file
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public bool RenameFile(string source, string target)
        {   
            try
            {
                // Source and target are remote paths; relative ones resolve against the current
                // working directory.
                SftpClient.RenameFile(source, target);
                Log("Renamed file: " + source + " to " + target);
            }
            catch (Exception ex)
            {
                Log("Rename file failed: " + source + " to " + target + " - " + ex.Message);
                ErrorMessage = ex.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Currently sets the entire path, but relative paths are supported too
        /// </summary>
        /// <param name="remotePath"></param>
        /// <returns></returns>
        public bool ChangeDirectory(string remotePath)
        {
            try
            {
                // Relative paths resolve against the current directory. The new directory then
                // applies to later relative paths and to ListFiles called without a path.
                SftpClient.ChangeDirectory(remotePath);
                Log("Changed directory to: " + remotePath);
            }
            catch (Exception ex)
            {
                Log("Change directory failed: " + remotePath + " - " + ex.Message);
                ErrorMessage = ex.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates a remote directory/folder
        /// </summary>
        /// <param name="remotePath"></param>
        /// <returns></returns>
        public bool CreateDirectory(string remotePath)
        {
            try
            {
                // The path is passed straight to the library; parent directories are not created
                // here.
                SftpClient.CreateDirectory(remotePath);
                Log("Created directory: " + remotePath);
            }
            catch (Exception ex)
            {
                Log("Create directory failed: " + remotePath + " - " + ex.Message);
                ErrorMessage = ex.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes a remote directory
        /// </summary>
        /// <param name="remotePath"></param>
        /// <returns></returns>
        public bool RemoveDirectory(string remotePath)
        {
            try
            {
                SftpClient.DeleteDirectory(remotePath);
                Log("Deleted directory: " + remotePath);
            }
            catch (Exception ex)
            {
                Log("Delete directory failed: " + remotePath + " - " + ex.Message);
                ErrorMessage = ex.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Logs protocol messages to the file specified in the LogFile property.
        /// </summary>
        /// <param name="message"></param>
        void Log(string message)
        {            
            // Nothing is written while LogFile is empty, so logging costs nothing by default.
            if (!UseLogging)
                return;

            // Each line is prefixed with the username of the stored connection. Before Connect or
            // after Close that is empty, so the line starts with " - ".
            StringUtils.LogString(SftpClient?.ConnectionInfo?.Username + " - " + message, this.LogFile, null);
        }


    }
}
