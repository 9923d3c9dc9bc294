/*
 * Sends real mail with wwSmtp through SMTP_SERVER and reads it back from the new folder under
 * SMTP_MAILDIR. It covers Send with its SendComplete and SendError events, and SendAsync with its
 * own MessageSendComplete and MessageSendError events. Each subject carries a Guid so ReceivedMail
 * can pick out the right message among all stored ones.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Westwind;
using Xunit;

namespace NetHelpers.Tests
{
    public class SmtpTests
    {
        /// <summary>
        /// Recipient holds two addresses separated by a comma.
        /// </summary>
        static wwSmtp NewMail(string subject) => new wwSmtp
        {
            MailServer = Settings.Get("SMTP_SERVER"),
            SenderEmail = "sender@example.test",
            Recipient = "one@example.test,two@example.test",
            Subject = subject,
            Message = "Body of " + subject
        };

        /// <summary>The stored mail with this subject, waiting briefly for it to arrive.</summary>
        static string ReceivedMail(string subject)
        {
            string dir = Path.Combine(Settings.Get("SMTP_MAILDIR"), "new");
            // Polls up to 50 times with 100 ms pauses, about five seconds, before giving up with
            // an exception.
            for (int i = 0; i < 50; i++)
            {
                var mail = Directory.GetFiles(dir).Select(File.ReadAllText)
                    .FirstOrDefault(text => text.Contains("Subject: " + subject));
                if (mail != null)
                    return mail;
                Thread.Sleep(100);
            }
            throw new Exception("mail not received: " + subject);
        }

        [Fact]
        public void Send_DeliversToBothRecipientsAndFiresSendComplete()
        {
            string subject = "Send " + Guid.NewGuid();
            var smtp = NewMail(subject);
            wwSmtp completed = null;
            smtp.SendComplete += s => completed = s;
            // If SendError fires, its handler throws with the error message.
            smtp.SendError += s => throw new Exception(s.ErrorMessage);

            Assert.True(smtp.Send(), smtp.ErrorMessage);

            // SendComplete must have fired, passing this same wwSmtp, by the time Send returns.
            Assert.Same(smtp, completed);
            string mail = ReceivedMail(subject);
            Assert.Contains("X-MailFrom: sender@example.test", mail);
            // Both comma-separated addresses appear as recipients of the stored mail.
            Assert.Contains("X-RcptTo: one@example.test, two@example.test", mail);
            Assert.Contains("Body of " + subject, mail);
        }

        [Fact]
        public void Send_WithNoServerListening_ReturnsFalseAndFiresSendError()
        {
            var smtp = NewMail("nobody");
            // The host:port form points at a port where no server is expected, so Send fails.
            smtp.MailServer = "127.0.0.1:1";
            wwSmtp failed = null;
            smtp.SendError += s => failed = s;

            Assert.False(smtp.Send());

            Assert.Same(smtp, failed);
            Assert.False(string.IsNullOrEmpty(smtp.ErrorMessage));
        }

        [Fact]
        public void SendAsync_FiresMessageSendCompleteAndDelivers()
        {
            string subject = "SendAsync " + Guid.NewGuid();
            var smtp = NewMail(subject);
            var done = new ManualResetEventSlim();
            bool succeeded = false;
            // Either event releases the wait, and succeeded records which one fired.
            smtp.MessageSendComplete += s => { succeeded = true; done.Set(); };
            smtp.MessageSendError += s => done.Set();

            smtp.SendAsync();

            // Waits up to 20 seconds for SendAsync to finish in the background.
            Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
            Assert.True(succeeded, smtp.ErrorMessage);
            Assert.Contains("Body of " + subject, ReceivedMail(subject));
        }
    }
}
