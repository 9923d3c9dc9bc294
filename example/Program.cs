/*
 * Runs the library once from the command line. It prints the tree that wwJsonSerializer builds
 * from the given JSON file. It then sends the second file through wwSftpFtpClient and through
 * FtpClient, downloading each copy back into the temp folder to compare the bytes. Last, it sends
 * a mail with wwSmtp. The steps run in that order, and a failed transfer only changes what gets
 * printed.
 */
using System;
using System.IO;
using System.Linq;
using Westwind;
using Westwind.WebConnection;
using Westwind.WebConnection.Utilities;

// Does the host application's part: creates the library's classes and calls them on the
// user's input. Servers and accounts come from the settings that scripts/servers.sh sets.
//   Example <json file> <file to transfer>
class Program
{
    /// <summary>
    /// Returns null for an unset variable, so a missing SFTP_PORT makes int.Parse throw before any
    /// connection is tried.
    /// </summary>
    static string Setting(string name) => Environment.GetEnvironmentVariable(name);

    static void Print(SerializerValue value, string indent)
    {
        // Array elements carry no Name, so they print as "[]".
        Console.WriteLine(indent + (value.Name ?? "[]") + " = " + value.Value + " (" + value.Type + ")");
        // Objects expose Members and arrays expose Values; a plain value matches neither, leaves
        // children null and ends the recursion there.
        var children = (value as SerializerObjects)?.Members ?? (value as SerializerArray)?.Values;
        children?.ForEach(child => Print(child, indent + "  "));
    }

    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: Example <json file> <file to transfer>");
            return 1;
        }
        string local = Path.GetFullPath(args[1]), name = Path.GetFileName(local);
        byte[] original = File.ReadAllBytes(local);

        Console.WriteLine("JSON " + args[0] + ":");
        Print(new wwJsonSerializer().DeserializeJsonNet(File.ReadAllText(args[0])) as SerializerValue, "  ");

        using (var sftp = new wwSftpFtpClient
        {
            Hostname = Setting("SFTP_HOST"), Port = int.Parse(Setting("SFTP_PORT")),
            Username = Setting("SFTP_USER"), Password = Setting("SFTP_PASSWORD"),
            HostKeyFingerprint = Setting("SFTP_HOST_KEY")
        })
        {
            string back = Path.Combine(Path.GetTempPath(), name + ".sftp");
            // The && chain stops at the first failure: a null from Connect skips the upload, and a
            // failed upload skips the download, so ErrorMessage then describes the step that
            // failed.
            bool ok = sftp.Connect() != null && sftp.UploadFile(local, name) && sftp.DownloadFile(name, back);
            Console.WriteLine("SFTP: " + (ok
                ? "listing " + string.Join(", ", sftp.ListFiles("").Select(f => f.Name + " " + f.Length))
                  + "; downloaded back " + (File.ReadAllBytes(back).SequenceEqual(original) ? "the same bytes" : "different bytes")
                : "failed: " + sftp.ErrorMessage));
        }

        var ftp = new FtpClient { ServerUrl = Setting("FTP_URL") };
        string ftpBack = Path.Combine(Path.GetTempPath(), name + ".ftp");
        Console.WriteLine("FTP: " + (ftp.UploadFile(local, name) && ftp.DownloadFile(name, ftpBack)
            ? "listing " + string.Join(", ", ftp.GetDirectoryListing("/").Select(f => f.Filename + " " + f.Filesize))
              + "; downloaded back " + (File.ReadAllBytes(ftpBack).SequenceEqual(original) ? "the same bytes" : "different bytes")
            : "failed: " + ftp.ErrorMessage));

        var smtp = new wwSmtp
        {
            MailServer = Setting("SMTP_SERVER"), SenderEmail = "host@example.test", Recipient = "user@example.test",
            Subject = "Example mail", Message = "Sent with " + name
        };
        // Send's return value is not read, so success or failure shows only through these two
        // events.
        smtp.SendComplete += s => Console.WriteLine("SMTP: SendComplete fired");
        smtp.SendError += s => Console.WriteLine("SMTP: SendError fired: " + s.ErrorMessage);
        smtp.Send();
        // The exit code is 0 whatever the transfers or the mail did; their outcome appears only in
        // the printed lines.
        return 0;
    }
}
