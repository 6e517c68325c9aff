/*
 * Makes the app single-instance. Main starts the WPF application only when IsOpen reports no other
 * process with the same name. Otherwise IsOpen brings that other process's main window to the
 * front and Main returns without showing anything.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

[assembly: log4net.Config.XmlConfigurator(ConfigFile = "BulkExport_log4net.config", Watch = true)]

namespace BulkExport
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        public static bool IsOpen()
        {
            bool ret = false;
            Process currentProc = Process.GetCurrentProcess();            
            // The lookup by name includes the current process, so a count above one means another
            // instance is running.
            if (Process.GetProcessesByName(currentProc.ProcessName).Length > 1)
            {
                // The process list is queried a second time and the current process is excluded by
                // Id.
                Process otherProc = Process.GetProcessesByName(currentProc.ProcessName).FirstOrDefault(p => p.Id != currentProc.Id);
                ret = true;
                if (otherProc != null)
                    SetForegroundWindow(otherProc.MainWindowHandle);
            }
            return ret;
        }

        /// <summary>
        /// WPF requires the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            if (!IsOpen())
            {
                var application = new App();
                application.InitializeComponent();
                application.Run();
            }
        }
    }
}
