/*
 * Reads logging options from the command line, or prints usage for "/?", sets up the log file,
 * then runs MainForm on an STA thread.
 */
using Ralnevan.Localization;
using System;
using System.IO;
using System.Windows.Forms;

namespace AEPDownloader
{
    using System.Runtime.InteropServices;
    using Ralnevan.Log;

    static class Program
    {
        /// <summary>
        /// Lets this windowed program write its help text into the console it was started from;
        /// ATTACH_PARENT_PROCESS selects the parent process's console.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int dwProcessId);
        private const int ATTACH_PARENT_PROCESS = -1;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            #region == Read arguments and setup logging ==
            string[] args = Environment.GetCommandLineArgs();
            // Error level applies unless "/li" or "/lv" raises it below.
            Ralnevan.Log.Logger.Level = System.Diagnostics.TraceLevel.Error;

            string logFilePath = string.Empty;

            // The scan starts at index 1 because index 0 is the program path, and it stops at the
            // first logging option found.
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].Equals("/?", StringComparison.InvariantCultureIgnoreCase))
                {
                    try
                    {
                        AttachConsole(ATTACH_PARENT_PROCESS);

                        Console.WriteLine();
                        Console.WriteLine("To enable logging, use one of the arguments below.");
                        Console.WriteLine("AEPDownloader.exe <package file path> /Option [optional parameter]");
                        Console.WriteLine("Example: AEPDownloader.exe C:\\mypackage.pkg /li");
                        Console.WriteLine();
                        Console.WriteLine("  /li [path]\tStart AEP Downloader with logging. ");
                        Console.WriteLine("  /lv [path]\tStart AEP Downloader with verbose logging.");
                        // An Enter keystroke follows the help text, and Main returns without
                        // showing the form.
                        SendKeys.SendWait("{ENTER}");
                        Application.Exit();
                    }
                    catch (Exception)
                    {
                    }

                    return;
                }
                else if (args[i].Equals("/li", StringComparison.InvariantCultureIgnoreCase))
                {
                    Ralnevan.Log.Logger.Level = System.Diagnostics.TraceLevel.Info;
                    // The argument after the option, when present, becomes the log file path, as
                    // in "/lv C:\logs\run.log".
                    if (args.Length > i + 1)
                    {
                        logFilePath = args[i + 1];
                    }
                    break;
                }
                else if (args[i].Equals("/lv", StringComparison.InvariantCultureIgnoreCase))
                {
                    Ralnevan.Log.Logger.Level = System.Diagnostics.TraceLevel.Verbose;
                    if (args.Length > i + 1)
                    {
                        logFilePath = args[i + 1];
                    }
                    break;
                }
            }

            if (string.IsNullOrEmpty(logFilePath))
            {
                // Without a given path, the log goes to a fixed file under the user's local
                // application data folder.
                logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TELRIVIA\\AEPDownloader.log");
            }

            // The folder is created for either the given or the default path before the logger
            // uses it.
            string logFolder = new FileInfo(logFilePath).DirectoryName;
            if (!Directory.Exists(logFolder))
            {
                Directory.CreateDirectory(logFolder);
            }

            Logger.SetLogfilePath(logFilePath);
            Logger.WriteLine(string.Empty);
            Logger.WriteLine("Application started.");
            #endregion

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
