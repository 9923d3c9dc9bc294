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
}
