using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.IO;

namespace Westwind.WebConnection.Utilities
{
    public class FtpClient
    {
        /// <summary>
        /// Url of the FTP server - just the base domain or IP address
        /// </summary>
        public string ServerUrl { get; set; }

        public bool EnableSsl { get; set; }

        public bool PassiveMode { get; set; }

        public string ErrorMessage { get; set; }

        public Exception LastException { get; set; }

        private FtpWebRequest request;

        public FtpClient()
        {
            // Passive mode is on unless a caller turns it off.
            this.PassiveMode = true;
        }
        
        /// <summary>
        /// Server folder that relative names resolve under, set by ChangeFolder
        /// </summary>
        private string currentFolder = "/";

        /// <summary>
        /// Stores the request in the field, replacing any earlier one, and returns it. Uses url
        /// when given, else ServerUrl. Because of the "as" cast the result is null when the url
        /// does not yield an FtpWebRequest.
        /// </summary>
        public FtpWebRequest SetFtpWebRequest(string url)
        {
            if (!string.IsNullOrEmpty(url))
                request = WebRequest.Create(url) as FtpWebRequest;
            else
                request = WebRequest.Create(this.ServerUrl) as FtpWebRequest;
            
            
            return request;
        }

        public bool DownloadFile(string serverSourceFile, string clientTargetFile)
        { 
            try
            {
                // The target file is created or overwritten only after GetResponse succeeds, so a
                // failed request leaves no local file behind.
                using (var response = CreateRequest(serverSourceFile, WebRequestMethods.Ftp.DownloadFile).GetResponse())
                using (var stream = response.GetResponseStream())
                using (var fs = File.Create(clientTargetFile))
                    stream.CopyTo(fs);
            }
            catch (Exception ex)
            {
                SetError(ex);
                return false;
            }

            return true;
        }

        public bool UploadFile(string clientSourceFile, string serverTargetFile)
        {
            try
            {
                var req = CreateRequest(serverTargetFile, WebRequestMethods.Ftp.UploadFile);
                using (var fs = File.OpenRead(clientSourceFile))
                using (var stream = req.GetRequestStream())
                    fs.CopyTo(stream);
                // The request stream has to be fully written and disposed before GetResponse runs,
                // because the upload completes and any server error appears only there.
                req.GetResponse().Close();
            }
            catch (Exception ex)
            {
                SetError(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the server's detailed (ls -l style) listing of the folder
        /// </summary>
        public DirectoryInfo[] GetDirectoryListing(string path)
        {
            try
            {
                var list = new List<DirectoryInfo>();
                // The path is trimmed and given one trailing slash, so "pub" and "pub/" both
                // request "pub/". A null path throws inside the try and the method returns null.
                using (var response = CreateRequest(path.TrimEnd('/') + "/", WebRequestMethods.Ftp.ListDirectoryDetails).GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // permissions links owner group size month day time-or-year name
                        var parts = line.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries);
                        // The limit of 9 keeps any spaces inside the name in parts[8]. For
                        // example, "-rw-r--r-- 1 u g 42 Jan 5 14:30 my file.txt" gives the name
                        // "my file.txt". Lines with fewer fields, such as a "total 8" header, are
                        // skipped.
                        if (parts.Length < 9)
                            continue;
                        // The time-or-year field selects the format: "Jan 5 14:30" matches "MMM d
                        // HH:mm" and "Jan 5 2021" matches "MMM d yyyy".
                        string date = parts[5] + " " + parts[6] + " " + parts[7];
                        // If a size or date on any line fails to parse, the catch discards the
                        // whole listing and the method returns null.
                        list.Add(new DirectoryInfo
                        {
                            Filename = parts[8],
                            Filesize = int.Parse(parts[4]),
                            Filetime = DateTime.ParseExact(date, new[] { "MMM d HH:mm", "MMM d yyyy" },
                                CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces)
                        });
                    }
                }
                return list.ToArray();
            }
            catch (Exception ex)
            {
                SetError(ex);
                return null;
            }
        }

        /// <summary>
        /// Relative names in later calls resolve under serverPath when it exists on the server
        /// </summary>
        public bool ChangeFolder(string serverPath)
        {
            // With currentFolder "/pub/", the input "docs" becomes "/pub/docs/" and "/etc" becomes
            // "/etc/".
            string folder = ResolvePath(serverPath).TrimEnd('/') + "/";
            try
            {
                // The name listing is requested only to confirm that the folder exists, so the
                // response is closed without being read.
                CreateRequest(folder, WebRequestMethods.Ftp.ListDirectory).GetResponse().Close();
            }
            catch (Exception ex)
            {
                SetError(ex);
                return false;
            }

            // currentFolder changes only after the probe succeeds, so a failed call leaves earlier
            // resolution unchanged.
            currentFolder = folder;
            return true;
        }

        /// <summary>
        /// Paths that start with "/" ignore currentFolder entirely.
        /// </summary>
        private string ResolvePath(string path) =>
            path.StartsWith("/") ? path : currentFolder + path;

        private FtpWebRequest CreateRequest(string path, string method)
        {
            string server = ServerUrl.Contains("://") ? ServerUrl : "ftp://" + ServerUrl;
            var req = SetFtpWebRequest(server.TrimEnd('/') + ResolvePath(path));
            req.Method = method;
            req.EnableSsl = EnableSsl;
            req.UsePassive = PassiveMode;
            return req;
        }

        protected void SetError()
        {
            this.SetError(string.Empty);
        }

        /// <summary>
        /// An empty or null message clears ErrorMessage but leaves LastException as it was.
        /// </summary>
        protected void SetError(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                ErrorMessage = "";                
                return;
            }

            ErrorMessage = message;
        }

        /// <summary>
        /// When checkInner is true, the innermost exception supplies both the message. A null ex
        /// clears only ErrorMessage.
        /// </summary>
        protected void SetError(Exception ex, bool checkInner = false)
        {
            if (ex == null)
            {
                ErrorMessage = string.Empty;
                return;
            }

            Exception e = ex;
            if (checkInner)
                e = e.GetBaseException();

            ErrorMessage = e.Message;
            LastException = e;
        }

        protected void SetError(Exception ex)
        {
            SetError(ex,false);
        }
    }

    /// <summary>
    /// Code in this namespace that refers to DirectoryInfo gets this type, not
    /// System.IO.DirectoryInfo, because types in the enclosing namespace take precedence over using
    /// directives.
    /// </summary>
    public class DirectoryInfo
    {
        public string Filename { get; set; }
        public int Filesize { get; set; }
        public DateTime Filetime { get; set; }
                
    }
}
