/*
 * Wraps an SSH.NET SftpClient behind a connect/close lifecycle and a set of file operations that
 * return false or null on failure and store the exception text in ErrorMessage instead of
 * throwing. Connect builds key and password authentication, splits host and proxy strings into
 * name and port, checks the server's host key against HostKeyFingerprint, and keeps the connected
 * client in the SftpClient property. The two Simple methods connect, transfer and close in one
 * call. DownloadFile, UploadFile, ListFiles and the rename, delete and directory methods use that
 * stored client as is, so Connect must have succeeded first. The chunked transfers report progress
 * to the dynamic wwSftp object after each buffer and stop early when its lCancelDownload member is
 * true.
 */
using System;
using System.IO;
using System.Security.Policy;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Westwind.WebConnection
{
public class SftpFtpClient : IDisposable
{
    public string Hostname { get; set; }
    public int Port { get; set; } 
    public string Username { get; set; }
    public string Password { get; set; } 

    public string PrivateKeyFile { get; set; }
    public string PrivateKeyFilePassword { get; set; } 

    public string ProxyName { get; set; }
    public string ProxyPassword { get; set; }
    public string ProxyUsername { get; set; }

    /// <summary>
    /// SHA256 fingerprint of the server's host key as ssh-keygen -l shows it ("SHA256:...").
    /// Connect refuses a server whose host key does not match it.
    /// </summary>
    public string HostKeyFingerprint { get; set; }

    /// <summary>
    /// Seconds; Connect turns it into SftpClient.OperationTimeout, the limit for each single SFTP
    /// request.
    /// </summary>
    public int Timeout { get; set; } = 20;
    /// <summary>
    /// Used both as SSH.NET's buffer size and as the array size for the chunked transfer loops,
    /// which fill at most BufferSize - 1 bytes of it per read.
    /// </summary>
    public int BufferSize { get; set; } = 80000;
    
    /// <summary>
    /// Set by every failing method but never cleared on success, so check the return value before
    /// reading it.
    /// </summary>
    public string ErrorMessage { get; set; }
    
    /// <summary>
    /// The SSH IClient object
    /// </summary>
    public SftpClient SftpClient { get; set; }

    /// <summary>
    /// Members are resolved at runtime: the transfer loops call OnFtpBufferUpdate and read
    /// lCancelDownload on it, and if either member is missing the binder exception lands in that
    /// method's catch and the transfer returns false.
    /// </summary>
    public dynamic wwSftp { get; set; }

    public SftpFtpClient()
    {
        // Used by Connect when it is called with port 0.
        Port = 22;
    }

    public void Dispose()
    {
        Close();
    }

    /// <summary>
    /// Returns a connected SftpClient, or null if the connection fails
    /// </summary>
    public SftpClient Connect(string host = null, int port = 0,
                                 string username = null, string password = null)
    {
        // An existing client is returned without looking at the arguments or whether it is still
        // connected, so call Close before connecting with different settings.
        if (this.SftpClient != null)
            return SftpClient;

        // Each empty or zero argument falls back to its property, so Connect() uses Hostname,
        // Port, Username and Password.
        if (string.IsNullOrEmpty(host))
            host = Hostname;
        if (string.IsNullOrEmpty(username))
            username = Username;
        if (string.IsNullOrEmpty(password))
            password = Password;
        if (port == 0)
            port = Port;

        try
        {
            var authMethods = new List<AuthenticationMethod>();

            if (!string.IsNullOrEmpty(PrivateKeyFile))
            {
                PrivateKeyFile[] keyFiles;
                // Constructing PrivateKeyFile reads and parses the key file here, so a missing
                // file or a wrong key password fails in this block and makes Connect return null.
                if (string.IsNullOrEmpty(PrivateKeyFilePassword))
                    keyFiles = new PrivateKeyFile[] { new PrivateKeyFile(PrivateKeyFile) };
                else
                    keyFiles = new PrivateKeyFile[] { new PrivateKeyFile(PrivateKeyFile, PrivateKeyFilePassword) };
                
                PrivateKeyAuthenticationMethod auth = new PrivateKeyAuthenticationMethod(username, keyFiles);
                authMethods.Add(auth);
            }
            if (!string.IsNullOrEmpty(password))
            {
                authMethods.Add(new PasswordAuthenticationMethod(username, password));
            }
            // A host given as "name:port" overrides the port argument
            if (host.Contains(":"))
            {
                // For example, "sftp.local:2222" gives host "sftp.local" and port 2222; if the
                // text after the colon is not a number, TryParse leaves port at 0.
                var hostParts = host.Split(':');
                host = hostParts[0];
                int.TryParse(hostParts[1], out port);
            }
            ConnectionInfo ci;
            // Either direct or through an HTTP proxy
            if (string.IsNullOrEmpty(ProxyName))
            {
                ci = new ConnectionInfo(host, port, username, authMethods.ToArray());
            }
            else
            {
                // "host", "host:port" or "http://host:port"
                string proxyName = ProxyName;
                int proxyPort = 8080;            
                if (proxyName.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    proxyName = proxyName.Substring(7);
                var proxyParts = proxyName.Split(':');            
                if(proxyParts.Length > 1)
                {                
                    proxyName = proxyParts[0];
                    int.TryParse(proxyParts[1],out proxyPort);                
                }
                ci = new ConnectionInfo(host, port, username, ProxyTypes.Http,
                    proxyName, proxyPort,
                    ProxyUsername, ProxyPassword,                    
                authMethods.ToArray());
            }
            

            // Assigned before Connect is called so the catch can dispose a client whose connection
            // attempt failed.
            this.SftpClient = new SftpClient(ci);
            // SSH.NET reports the fingerprint without the "SHA256:" prefix, so the prefix is
            // stripped before an ordinal, case-sensitive comparison; when HostKeyFingerprint is
            // null the right side is null, CanTrust is false and Connect fails.
            SftpClient.HostKeyReceived += (sender, e) => e.CanTrust = e.FingerPrintSHA256 == HostKeyFingerprint?.Replace("SHA256:", "");
            SftpClient.OperationTimeout = TimeSpan.FromSeconds(Timeout);
            SftpClient.BufferSize = (uint) BufferSize;

            SftpClient.Connect();
        }
        catch (Exception ex)
        {
            // A client that failed to connect is not kept, so the next Connect tries again.
            this.SftpClient?.Dispose();
            this.SftpClient = null;
            // Only the message is kept; the exception itself is dropped.
            this.ErrorMessage = ex.Message;
            return null;
        }

        return this.SftpClient;
    }
    /// <summary>
    /// Disconnects if needed, disposes, ignores any error while doing so, and always clears
    /// SftpClient so the next Connect builds a new client; calling it again does nothing.
    /// </summary>
    public void Close()
    {
        if(this.SftpClient != null)
        {
            try
            {
                if (this.SftpClient.IsConnected)
                    this.SftpClient.Disconnect();

                this.SftpClient.Dispose();
            }
            catch { }

            this.SftpClient = null;
        }
    }

    /// <summary>
    /// If a client is already stored, Connect returns it and the host, port and credential
    /// arguments here are ignored.
    /// </summary>
    public bool DownloadFileSimple(string remoteFilename, string localFilename,
                                   string host, int port, string username, string password)
    {
        try
        {
            using (var client = this.Connect(host, port, username, password))
            {
                if (client == null)
                {
                    // Replaces the message Connect stored with a generic one, unlike
                    // UploadFileSimple, which keeps Connect's message.
                    this.ErrorMessage = "Invalid connection SFTP info";
                    return false;
                }

                // Deletes any existing local file once the remote file is open, so a shorter
                // download doesn't leave stale bytes at the end from OpenWrite.
                using (var ms = this.SftpClient.OpenRead(remoteFilename))
                {
                    // File.Delete does not throw when the local file does not exist, so a first
                    // download into a new path works.
                    File.Delete(localFilename);
                    using (var fs = File.OpenWrite(localFilename))
                        ms.CopyTo(fs);
                }
                // Closing on success as well as on failure means each Simple call connects with
                // its own arguments.
                this.Close();
            }
        }
        catch (Exception exc)
        {
            this.ErrorMessage = exc.Message;
            this.Close();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Port 0 and null credentials fall back to the Port, Username and Password properties through
    /// Connect.
    /// </summary>
    public bool UploadFileSimple(string localFilename, string remoteFilename,
                                   string host, int port = 0, string username = null, string password = null)
    {
        try
        {
            using (var client = this.Connect(host, port, username, password))
            {
                // Connect has set ErrorMessage to the connection error
                if (client == null)
                    return false;

                using (var fs = File.OpenRead(localFilename))
                {
                    client.UploadFile(fs, remoteFilename);
                }
                this.Close();
            }
        }
        catch (Exception exc)
        {
            this.ErrorMessage = exc.Message;
            this.Close();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Copies in chunks so progress can be reported; if Connect has not succeeded, SftpClient is
    /// null and the resulting exception makes this return false.
    /// </summary>
    public bool DownloadFile(string remoteFilename, string localFilename)
    {
        try
        {
            int count = 0;
            byte[] buffer;
            buffer = new byte[this.BufferSize];

            int ReadCount = 0;
            using (var ms = SftpClient.OpenRead(remoteFilename))
            {
                File.Delete(localFilename);
                using (var fs = File.OpenWrite(localFilename))
                {
                    // The remote length is passed to the progress callback as the total, cast to
                    // int.
                    long size = ms.Length;

                    int read = 1;
                    while (read > 0)
                    {
                        // With the default BufferSize of 80000, a 200000-byte file arrives as
                        // 79999, 79999 and 40002 bytes if each read returns the full amount,
                        // leaving count at 3 and ReadCount at 200000.
                        read = ms.Read(buffer, 0, this.BufferSize -1);
                        if (read > 0)
                        {
                            fs.Write(buffer, 0, read);
                            ReadCount += read;

                            count++;

                            // Arguments are the cumulative byte count, the chunk number, the
                            // buffer (only its first read bytes are new), the total size and the
                            // wwSftp object itself.
                            if (this.wwSftp != null)
                                this.wwSftp.OnFtpBufferUpdate(ReadCount, count, buffer, (int)size, this.wwSftp);

                            // Cancelling only breaks the loop: the partial local file stays and
                            // the method still returns true.
                            if (this.wwSftp != null && this.wwSftp.lCancelDownload)
                                break;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            this.ErrorMessage = ex.Message;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same chunked loop as DownloadFile in the other direction, with the local file length as the
    /// total for progress.
    /// </summary>
    public bool UploadFile(string localFilename, string remoteFilename)
    {
        try
        {
            int count = 0;
            byte[] buffer = new byte[this.BufferSize];
            int uploaded = 0;
            using (var fs = File.OpenRead(localFilename))
            {
                using (var ms = this.SftpClient.OpenWrite(remoteFilename))
                {
                    long size = fs.Length;

                    int read = 1;
                    while (read > 0)
                    {
                        read = fs.Read(buffer, 0, this.BufferSize - 1);
                        if(read > 0)
                        {
                            ms.Write(buffer, 0, read);
                            uploaded += read;
                            count++;

                            if (this.wwSftp != null)
                            {
                                this.wwSftp.OnFtpBufferUpdate(uploaded, count, buffer, (int)size, this.wwSftp);

                                // The upload checks the same lCancelDownload flag as downloads; a
                                // cancelled upload leaves a partial remote file and returns true.
                                if (this.wwSftp != null && this.wwSftp.lCancelDownload)
                                    break;
                            }
                        }                        
                    }

                    // Writes any data the SFTP stream still buffers before the stream is disposed.
                    ms.Flush();
                }
            }
        }
        catch (Exception ex)
        {
            this.ErrorMessage = ex.Message;
            return false;
        }

        return true;
    }

    public SftpFile[] ListFiles(string path)
    {
        // An empty path lists the client's current working directory, which ChangeDirectory sets.
        if (string.IsNullOrEmpty(path))
        {
            path = this.SftpClient.WorkingDirectory;
        }

        try
        {
            var _files = this.SftpClient.ListDirectory(path);
            var files = new List<SftpFile>();
            foreach (var file in _files)
            {
                // FileAttribute holds only 16 for directories or 128 for anything else; no other
                // attributes are carried over.
                int fileAttr = 128;
                if (file.Attributes.IsDirectory)
                    fileAttr = 16;

                files.Add(new SftpFile
                {
                    FullName = file.FullName,
                    Name = file.Name,
                    FileAttribute = fileAttr,
                    Length = file.Length,
                    LastWriteTime = file.LastWriteTime,
                    IsDirectory = file.IsDirectory,      
                                    });
            }

            return files.ToArray();
        }
        catch (Exception ex)
        {
            this.ErrorMessage = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// This and the following wrappers pass the path straight to the stored client and turn any
    /// exception, including a missing connection, into false plus ErrorMessage.
    /// </summary>
    public bool DeleteFile(string remoteFilename)
    {
        try
        {
            this.SftpClient.DeleteFile(remoteFilename);
        }
        catch (Exception ex)
        {
            this.ErrorMessage = ex.Message;
            return false;
        }

        return true;
    }

    public bool RenameFile(string source, string target)
    {
        try
        {
            this.SftpClient.RenameFile(source, target);
        }
        catch (Exception ex)
        {
            this.ErrorMessage = ex.Message;
            return false;
        }

        return true;
    }
    /// <summary>
    /// On success this changes the WorkingDirectory that ListFiles uses for an empty path.
    /// </summary>
    public bool ChangeDirectory(string remotePath)
    {
        try
        {
            this.SftpClient.ChangeDirectory(remotePath);
        }
        catch (Exception ex)
        {
            this.ErrorMessage = ex.Message;
            return false;
        }

        return true;
    }

    public bool CreateDirectory(string remotePath)
    {
        try
        {
            this.SftpClient.CreateDirectory(remotePath);
        }
        catch (Exception ex)
        {
            this.ErrorMessage = ex.Message;
            return false;
        }

        return true;
    }
    public bool RemoveDirectory(string remotePath)
    {
        try
        {
            // Maps to SSH.NET's DeleteDirectory.
            this.SftpClient.DeleteDirectory(remotePath);
        }
        catch (Exception ex)
        {
            this.ErrorMessage = ex.Message;
            return false;
        }

        return true;
    }
}


/// <summary>
/// Flat listing entry filled in by ListFiles.
/// </summary>
public class SftpFile
{
    public string FullName { get; set; }
    public string Name { get; set; }
    public long Length { get; set; }

    public DateTime LastWriteTime { get; set; }
    /// <summary>
    /// Holds 16 or 128 as set by ListFiles; IsDirectory carries the same distinction as a bool.
    /// </summary>
    public int FileAttribute { get; set; }
    public bool IsDirectory { get; set; }
}
}
