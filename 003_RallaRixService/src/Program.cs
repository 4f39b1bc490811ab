/*
 * Entry point that runs SCService as a Windows service by default, or, with a command-line switch,
 * installs, uninstalls, or runs it in the console. Program also exposes cached version strings:
 * the assembly version read by reflection and the installed .NET Framework version read from the
 * registry. IsUpdateAvailable compares a given version string against the assembly version.
 */
using System;
using System.Linq;
using System.Threading;
using System.ServiceProcess;

namespace RallaRixService
{
    static class Program
    {
        /// <summary>
        /// Empty means not yet read; a failed read leaves it empty, so the next access tries again.
        /// </summary>
        static string _version = "";
        /// <summary>
        /// Starts null; the getter stores "" when no registry key holds a version, and since
        /// IsNullOrEmpty treats that as unread, lookups repeat on each access.
        /// </summary>
        static string _dotNetVersion = null;

        public static string Version
        {
            get
            {
                if (_version == "")
                {
                    try
                    {
                        var name = new System.Reflection.AssemblyName(
                            System.Reflection.Assembly.GetExecutingAssembly().FullName);
                        _version = name.Version.ToString();
                    }
                    catch (Exception exc)
                    {
                        RallaRix.LogHelper.LogError(exc, true);
                    }
                }
                return _version;
            }
        }

        /// <summary>
        /// Tries v4 Full, then v4 Client, then v3.5, taking the first non-empty Version value;
        /// stays null if the first lookup throws.
        /// </summary>
        public static string DotNetVersion
        {
            get
            {
                if (String.IsNullOrEmpty(_dotNetVersion))
                {
                    try
                    {
                        _dotNetVersion = (string)Microsoft.Win32.Registry.GetValue(
                            "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full", "Version", "");
                        if (String.IsNullOrEmpty(_dotNetVersion))
                        {
                            _dotNetVersion = (string)Microsoft.Win32.Registry.GetValue(
                                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Client", "Version", "");
                            if (String.IsNullOrEmpty(_dotNetVersion))
                            {
                                _dotNetVersion = (string)Microsoft.Win32.Registry.GetValue(
                                    "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v3.5", "Version", "");
                                // Registry.GetValue returns null when the key itself is missing,
                                // so this turns that case into an empty string.
                                if (String.IsNullOrEmpty(_dotNetVersion))
                                    _dotNetVersion = "";
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        RallaRix.LogHelper.LogError(exc, false);
                    }
                }
                return _dotNetVersion;
            }
        }

        /// <summary>
        /// Compares component by component, so "1.2.10" beats "1.2.9"; an unparsable string on
        /// either side is logged and yields false.
        /// </summary>
        public static bool IsUpdateAvailable(string newVersion)
        {
            try
            {
                Version version = new Version(newVersion);
                Version oldVersion = new Version(Program.Version);
                return version > oldVersion;
            }
            catch (Exception exc)
            {
                RallaRix.LogHelper.LogError(exc, true);
            }
            return false;
        }

        static void Main(string[] args)
        {
            // Fixes formatting and parsing on the main thread to the invariant culture,
            // independent of the machine locale.
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;

            if (args.Length > 0)
            {
                RallaRix.LogHelper.LogMessage("Interactive: " + String.Join(" ", args));

                try
                {
                    // Only the first argument selects the mode; the rest appear only in the log
                    // line above.
                    switch (args[0])
                    {
                        case "--install":
                            // Install creates the IE feature control before running the assembly's
                            // installers, and uninstall removes it afterwards, in the reverse
                            // order.
                            RallaRix.WebBrowserHelper.CreateIEFeatureControl();
                            System.Configuration.Install.ManagedInstallerClass.InstallHelper(
                                new string[] { System.Reflection.Assembly.GetExecutingAssembly().Location });
                            break;
                        case "--uninstall":
                            // The "/u" switch makes InstallHelper uninstall instead of install.
                            System.Configuration.Install.ManagedInstallerClass.InstallHelper(
                                new string[] { "/u", System.Reflection.Assembly.GetExecutingAssembly().Location });
                            RallaRix.WebBrowserHelper.DeleteIEFeatureControl();
                            break;
                        case "--console":
                            RallaRix.LogHelper.PrintMessage("Starting in 'console' mode...");
                            RallaRix.WebBrowserHelper.CreateIEFeatureControl();
                            SCService scServiceConsole = new SCService();
                            scServiceConsole.Start();
                            // Console mode runs until a key is pressed, then stops the service and
                            // removes the feature control.
                            Console.ReadKey();
                            scServiceConsole.StopService();
                            RallaRix.WebBrowserHelper.DeleteIEFeatureControl();
                            break;
                        default:
                            // Any other argument only logs the version.
                            RallaRix.LogHelper.LogMessage("RallaRixService v" + Version);
                            break;
                    }
                }
                catch (Exception exc)
                {
                    RallaRix.LogHelper.LogError(exc, true);
                }
            }
            else
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] 
                { 
                    new SCService() 
                };
                // Hands the service to the service control manager; this call blocks until the
                // service stops.
                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
