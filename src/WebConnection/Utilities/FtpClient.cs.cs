using System;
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

        /// <summary>
        /// Passive mode is on unless changed.
        /// </summary>
        public FtpClient()
        {
            this.PassiveMode = true;
        }
        
        /// <summary>
        /// Stores the request in the field, replacing any earlier one, and returns it. Because of
        /// the "as" cast the result is null when ServerUrl does not yield an FtpWebRequest.
        /// </summary>
        public FtpWebRequest SetFtpWebRequest(string url)
        {
            if (!string.IsNullOrEmpty(url))
                request = WebRequest.Create(this.ServerUrl) as FtpWebRequest;
            else
                request = WebRequest.Create(this.ServerUrl) as FtpWebRequest;
            
            
            return request;
        }

        public bool DownloadFile(string serverSourceFile, string clientTargetFile)
        { 
            return false;
        }

        public bool UploadFile(string clientSourceFile, string serverTargetFile)
        {
            return false;            
        }

        public DirectoryInfo[] GetDirectoryListing(string path)
        {
            return null;
        }

        public bool ChangeFolder(string serverPath)
        {
            return false;
        }

        protected void SetError()
        {
            this.SetError(string.Empty);
        }

        /// <summary>
        /// Sets only ErrorMessage; LastException keeps its earlier value.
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
        /// With checkInner, the innermost exception supplies both the message and LastException. A
        /// null exception clears only ErrorMessage and leaves LastException as it was.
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

        /// <summary>
        /// Single-argument calls bind to this overload instead of the optional-parameter one, so
        /// they never unwrap inner exceptions.
        /// </summary>
        protected void SetError(Exception ex)
        {
            SetError(ex,false);
        }
    }

    public class DirectoryInfo
    {
        public string Filename { get; set; }
        public int Filesize { get; set; }
        public DateTime Filetime { get; set; }
                
    }
}
