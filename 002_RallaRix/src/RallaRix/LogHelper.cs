using System;
using System.Net.NetworkInformation;
using RallaRix;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Windows.Forms;

namespace RallaRix
{
    /// <summary>
    /// Writes messages to standard output and, time-stamped, to RallaRix.log beside the running
    /// executable; errors are logged with an "ERROR:" prefix.
    /// </summary>
    public  class LogHelper
    {
        private static readonly object oLock = new object();

        public static string LogFile
        {
            get { return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RallaRix.log"); }
        }

        public static void LogMessage(string message)
        {
            PrintMessage(message);
            try
            {
                lock (oLock)
                {
                    System.IO.File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }

        public static void PrintMessage(string message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(Exception ex)
        {
            LogError(ex, false);
        }

        /// <summary>
        /// ShowMsgBox also writes the error to standard error; no dialog is shown, so nothing
        /// waits for a click.
        /// </summary>
        public static void LogError(Exception ex, bool ShowMsgBox)
        {
            LogMessage("ERROR:" + ex);
            if (ShowMsgBox)
                Console.Error.WriteLine("ERROR:" + ex.Message);
        }
    }
}
