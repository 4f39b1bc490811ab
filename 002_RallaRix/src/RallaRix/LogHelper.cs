using System;
using System.Net.NetworkInformation;
using RallaRix;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Windows.Forms;

namespace RallaRix
{
    /// <summary>
    /// Placeholder error sink: LogError has an empty body, so every caller's logging call currently
    /// has no effect.
    /// </summary>
    public  class LogHelper
    {
        public static void LogError(Exception ex, bool ShowMsgBox)
        {
        }
    }
}
