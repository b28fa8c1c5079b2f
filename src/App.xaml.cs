/*
 * Lets only one copy of the application run. The copy that acquires the named mutex shows the main
 * window and releases the mutex on exit. Any later copy restores and brings forward the windows of
 * other processes with the same name, then shuts itself down.
 */
using System;
using System.Windows;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace emlCheckW
{
    public partial class App : Application
    {
        static Mutex mutex = new Mutex(false, "DORVANEX_emlCheckW");
        bool Hold = false;

        private void OnStartup(object sender, StartupEventArgs e)
        {
            // A zero timeout makes this a test that returns at once; false means another process
            // holds the mutex.
            if (mutex.WaitOne(0, false)) {
                // Only the owner may call ReleaseMutex, so OnExit checks this flag first.
                Hold = true;
                mw = new MainWindow();
                mw.Show();
            } else {
                Process myself = Process.GetCurrentProcess();

                Process[] ps = Process.GetProcessesByName(myself.ProcessName);
                int myselfId = myself.Id;

                foreach (Process p in ps) {
                    // Skips the current process, which is closing.
                    if (p.Id != myselfId) {
                        ShowWindow(p.MainWindowHandle, SW_NORMAL);

                        SetForegroundWindow(p.MainWindowHandle);
                    }
                }

                mutex.Close();

                this.Shutdown();
            }
        }


        [DllImport("User32.dll")]
        private static extern int ShowWindow(IntPtr hWnd, int nCmdShow);
        /// <summary>
        /// With ShowWindow, this restores a minimized window to its normal size and position.
        /// </summary>
        const int SW_NORMAL = 1;

        [DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public static MainWindow mw;

        void OnExit(object sender, ExitEventArgs e)
        {
            if (Hold) {
                mutex.ReleaseMutex();
                mutex.Close();
            }
        }
    }
}
