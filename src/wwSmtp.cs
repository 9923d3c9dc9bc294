using System;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Westwind
{
    /// <summary>
    /// Interface definition for COM events fired by the wwSmtp class
    /// for send completions and send errors.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]    
    public interface IwwSmtpEvents
    {
        /// <summary>
        /// Event fires when a Send completes.
        /// </summary>
        [DispId(1)]
        void SendComplete(wwSmtp smtp);

        /// <summary>
        /// Fires when Send() fails.
        /// </summary>
        [DispId(2)]
        void SendError(wwSmtp smtp);


        /// <summary>
        /// Event fires when a message send operation completes.
        /// </summary>
        [DispId(3)]
        void MessageSendComplete(wwSmtp smtp);

        /// <summary>
        /// Event fires when a message send operation fails.
        /// </summary>
        [DispId(4)]
        void MessageSendError(wwSmtp smtp);        
    }

    /// <summary>
    /// Delegate matching the event signatures above, taking the wwSmtp instance that raised the
    /// send completion or send error so handlers can read its state.
    /// </summary>
    public delegate void delSmtpNativeEvent(wwSmtp Smtp);

    /// <summary>
    /// Sends one mail message through an SMTP server and fires the events of
    /// IwwSmtpEvents when a send completes or fails.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComSourceInterfaces(typeof(IwwSmtpEvents))]
    public class wwSmtp
    {
        /// <summary>
        /// "host" or "host:port"
        /// </summary>
        public string MailServer { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public bool UseSsl { get; set; }

        public string SenderEmail { get; set; }

        /// <summary>
        /// One or more addresses, comma-separated
        /// </summary>
        public string Recipient { get; set; }

        public string Subject { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// "text/plain" or "text/html"
        /// </summary>
        public string ContentType { get; set; } = "text/plain";

        public string ErrorMessage { get; set; }

        public event delSmtpNativeEvent SendComplete;
        public event delSmtpNativeEvent SendError;
        public event delSmtpNativeEvent MessageSendComplete;
        public event delSmtpNativeEvent MessageSendError;

        /// <summary>
        /// Sends the message and waits for the server. Failures return false with
        /// ErrorMessage set and fire SendError.
        /// </summary>
        public bool Send()
        {
            try
            {
                using (var client = CreateClient())
                using (var message = CreateMessage())
                    client.Send(message);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.GetBaseException().Message;
                SendError?.Invoke(this);
                return false;
            }

            SendComplete?.Invoke(this);
            return true;
        }

        /// <summary>
        /// Sends the message without waiting; fires MessageSendComplete or
        /// MessageSendError when the send is done.
        /// </summary>
        public void SendAsync()
        {
            SmtpClient client = null;
            MailMessage message = null;
            try
            {
                client = CreateClient();
                message = CreateMessage();
                client.SendCompleted += (sender, e) =>
                {
                    message.Dispose();
                    client.Dispose();
                    if (e.Error != null)
                    {
                        ErrorMessage = e.Error.GetBaseException().Message;
                        MessageSendError?.Invoke(this);
                    }
                    else
                        MessageSendComplete?.Invoke(this);
                };
                client.SendAsync(message, null);
            }
            catch (Exception ex)
            {
                message?.Dispose();
                client?.Dispose();
                ErrorMessage = ex.GetBaseException().Message;
                MessageSendError?.Invoke(this);
            }
        }

        SmtpClient CreateClient()
        {
            var parts = MailServer.Split(':');
            var client = new SmtpClient(parts[0]);
            if (parts.Length > 1)
                client.Port = int.Parse(parts[1]);
            client.EnableSsl = UseSsl;
            if (!string.IsNullOrEmpty(Username))
                client.Credentials = new NetworkCredential(Username, Password);
            return client;
        }

        MailMessage CreateMessage()
        {
            var message = new MailMessage();
            message.From = new MailAddress(SenderEmail);
            message.To.Add(Recipient);
            message.Subject = Subject;
            message.Body = Message;
            message.IsBodyHtml = ContentType == MediaTypeNames.Text.Html;
            return message;
        }
    }
}
