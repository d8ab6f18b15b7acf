/*
 * Starts the WinForms application as a single instance. After the instance check it sets the
 * native DLL search folder, creates the data directory and writes timestamped lines to
 * startup.log. The splash form runs its message loop on the main thread while the login form runs
 * its own loop on a second STA thread. MainFormFactory is set on that thread before the login loop
 * starts.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SyneRex
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            SingleInstanceLauncher? launcher = SingleInstanceLauncher.TryAcquire("SyneRex_{0B9E5C47-3F2E-4A8E-9E5F-2A8E9E5F2A8E}");
            // A null launcher ends Main before any window is shown.
            if (launcher == null)
            {
                return;
            }

            // The launcher is disposed only when the splash message loop returns.
            using (launcher)
            {
                    ApplicationConfiguration.Initialize();

                    // SetDllDirectory keeps one folder, so Runtime is set last; the application's own
                    // folder is searched first anyway.
                    NativeMethods.SetDllDirectory(AppDomain.CurrentDomain.BaseDirectory);
                    NativeMethods.SetDllDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Runtime"));

                    string dataDir = AppPaths.DataDirectory;
                    if (!Directory.Exists(dataDir))
                    {
                        Directory.CreateDirectory(dataDir);
                    }

                    string logPath = Path.Combine(dataDir, "startup.log");
                    // File errors are swallowed so that logging can never stop startup.
                    void Log(string text)
                    {
                        try { File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss.fff} {text}{Environment.NewLine}"); } catch { }
                    }

                    Log("--- Start SplashForm in Main ---");
                    SplashForm splash = new SplashForm();
                    Log("--- Navigating to LoginForm in background ---");
                    Thread loginThread = new Thread(() =>
                    {
                        Log("--- LoginForm starting in background thread ---");
                        var loginForm = new LoginForm();
                        AppSession.MainFormFactory = () => new MainForm();
                        Log("--- Starting Application.Run(loginForm) ---");
                        Application.Run(loginForm);
                        Log("--- Application.Run(loginForm) ended ---");
                    });
                    // As a background thread, the login loop ends with the process once Main
                    // returns after the splash closes.
                    loginThread.IsBackground = true;
                    // WinForms requires an STA thread for its forms and message loop.
                    loginThread.SetApartmentState(ApartmentState.STA);
                    loginThread.Start();
                    try
                    {
                        Log("--- Running SplashForm ---");
                        // Blocks the main thread until the splash form closes.
                        Application.Run(splash);
                    }
                    catch (Exception ex)
                    {
                        Log($"!!! EXCEPTION: {ex.Message}");
                        MessageBox.Show(
                            text: ex.ToString(),
                            caption: "启动异常 (截屏记录)",
                            buttons: MessageBoxButtons.OK,
                            icon: MessageBoxIcon.Error
                        );
                        // ExitThread ends only the message loop on the main thread.
                        Application.ExitThread();
                    }
            }
        }
    }
}
