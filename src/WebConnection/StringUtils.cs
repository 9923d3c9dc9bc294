using System;
using System.IO;
using System.Text;

namespace Westwind.WebConnection
{
    public static class StringUtils
    {
        /// <summary>
        /// Appends the message as one line to the file, creating the file when missing.
        /// A null encoding writes UTF-8.
        /// </summary>
        public static void LogString(string message, string fileName, Encoding encoding)
        {
            File.AppendAllText(fileName, message + Environment.NewLine, encoding ?? new UTF8Encoding(false));
        }
    }
}
