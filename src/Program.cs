using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace OpenRouterGui
{
    /// <summary>
    /// Entry point for both modes: any argument runs the command-line tool, no arguments run the
    /// tray app as a single instance.
    /// </summary>
    internal static class Program
    {
        public const string MutexName = @"Local\vip.elravan.openroutergui";
        public const string ShowEventName = @"Local\vip.elravan.openroutergui.show";

        /// <summary>
        /// Passed to AllowSetForegroundWindow so that whichever process handles the show signal may
        /// take the foreground.
        /// </summary>
        private const int ASFW_ANY = -1; // AllowSetForegroundWindow(ASFW_ANY)

        [STAThread]
        static int Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException +=
                (s, e) => Log.Write("UNHANDLED: " + e.ExceptionObject);

            // Any argument selects CLI mode, and the GUI is not started.
            if (args.Length > 0)
            {
                // CLI mode
                var restore = ConsoleHost.Prepare();
                try
                {
                    // --identify is checked before normal parsing and wins wherever it appears in
                    // the argument list.
                    if (args.Contains("--identify"))
                    {
                        Identify.Write(Console.Out);
                        return 0;
                    }
                    return new Cli().Run(args, Console.Out, Console.Error);
                }
                finally { restore(); }
            }

            // Runs only when there are no arguments, so the GUI never keeps a console attached.
            ConsoleHost.DetachForGui();
            return RunGui();
        }

        private static int RunGui()
        {
            // The show event is opened before the mutex, so a second instance can signal it as
            // soon as it finds the mutex already owned.
            using (var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName))
            using (var mutex = new Mutex(true, MutexName, out bool created))
            {
                // created is false when another process in this session already owns the mutex.
                if (!created)
                {
                    // Second instance: wake the first, do nothing else.
                    try { NativeMethods.AllowSetForegroundWindow(ASFW_ANY); } catch { }
                    // Auto-reset event: one Set wakes one waiter, and repeated launches each
                    // deliver one show request.
                    try { showEvent.Set(); } catch { }
                    return 0;
                }
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    // Must run before any form exists; UI-thread exceptions are then routed to the
                    // ThreadException handler instead of ending the process.
                    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                    Application.ThreadException +=
                        (s, e) => Log.Write("THREAD EXCEPTION: " + e.Exception);

                    Log.Write("start (pid " + System.Diagnostics.Process.GetCurrentProcess().Id + ")");
                    using (var context = new TrayContext(showEvent, CreditsService.CreateDefault()))
                    {
                        Application.Run(context);
                    }
                    Log.Write("exit");
                }
                finally
                {
                    // Released in finally so that an exception from the message loop still frees
                    // the name for the next launch.
                    try { mutex.ReleaseMutex(); } catch { }
                }
                return 0;
            }
        }
    }
}
