/*
 * End-to-end tests that start the built AEPDownloader.exe under Mono and judge the result by files
 * the program leaves behind. Start optionally writes a saved configuration into a temporary data
 * home. It redirects settings, logs and the USB device list there through XDG_DATA_HOME and
 * CSSUSBPRINT_DEVICES. Results are read from the Printer stub's folder or the USB output file,
 * with Wait.For polling for up to its default 30 seconds. Dialog tests drive the window through
 * Desktop. End runs in every finally, so a running process is killed before the temp folders are
 * disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace AEPDownloader.Tests
{
    /// <summary>
    /// AEPDownloader.exe run as a process under Mono, with its settings in a temporary
    /// $XDG_DATA_HOME. Each test ends the program once the result is there.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Walks up from the test's base directory until it finds the solution file, then points at
        /// the Debug net48 build. If no parent holds the file, dir becomes null and the loop throws
        /// NullReferenceException.
        /// </summary>
        private static string Exe()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "AEPDownloader.sln"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "AEPDownloader", "bin", "Debug", "net48", "AEPDownloader.exe");
        }

        /// <summary>
        /// When savedPort is null, no configuration file is written and the program starts with
        /// nothing saved. The language is written into the XML as given, so null becomes an empty
        /// element.
        /// </summary>
        private static Process Start(TempFolder dataHome, string savedPort, string language, params string[] args)
        {
            if (savedPort != null)
            {
                Directory.CreateDirectory(dataHome.File("TELRIVIA\\AEPDownloader"));
                // The configuration fixes TransferType 0 and PortNumber 9100. The saved port
                // string carries the stub's real port number after its last '|'.
                File.WriteAllText(dataHome.File("TELRIVIA\\AEPDownloader/configuration.xml"),
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?><Configuration><TransferType>0</TransferType><Port>" + savedPort
                    + "</Port><PortNumber>9100</PortNumber><Language>" + language + "</Language></Configuration>");
            }
            // Every argument, the exe path included, is wrapped in double quotes so paths with
            // spaces reach the program as single arguments.
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Join(" ", new[] { Exe() }.Concat(args).Select(a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // Pointing XDG_DATA_HOME at the temp home keeps the program's settings and default log
            // out of the real user profile.
            info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome.Path;
            // The device list file exists only when a test writes it. Until then the program sees
            // no USB printer.
            info.EnvironmentVariables["CSSUSBPRINT_DEVICES"] = dataHome.File("usb/devices.txt");
            return Process.Start(info);
        }

        private static void End(Process program)
        {
            // WaitForExit follows the kill so the process has ended before the using blocks delete
            // its folders.
            if (!program.HasExited) program.Kill();
            program.WaitForExit();
        }

        private static byte[] Package(TempFolder folder, string name, int length)
        {
            // Each byte is i * 31 truncated to a byte, for example i = 9 gives 279, which is
            // stored as 23.
            byte[] data = Enumerable.Range(0, length).Select(i => (byte)(i * 31)).ToArray();
            File.WriteAllBytes(folder.File(name), data);
            return data;
        }

        [Fact]
        public void APackageIsInstalledOnTheSavedNetworkPrinterDespiteAnUnknownLanguage()
        {
            using (Printer printer = new Printer())
            using (TempFolder home = new TempFolder())
            {
                byte[] package = Package(home, "update.pkg", 2500);
                string installed = Path.Combine(printer.Folder.Path, "installed", "install.pkg");
                string log = home.File("logs/aep.log");

                // "/li" names the log file. The unknown language "xx-bogus" is logged, and the
                // install still completes.
                Process program = Start(home, "127.0.0.1|AEP|TH2|" + printer.Stub.Port, "xx-bogus", home.File("update.pkg"), "/li", log);
                try
                {
                    // The installed copy is compared only once it has reached full length, because
                    // it grows while being written.
                    Assert.True(Wait.For(() => File.Exists(installed) && new FileInfo(installed).Length == package.Length));
                    Assert.Equal(package, File.ReadAllBytes(installed));
                    Assert.Contains("'xx-bogus', could not be created", File.ReadAllText(log));
                }
                finally
                {
                    End(program);
                }
            }
        }

        [Fact]
        public void ADataFileLandsInTheDataFolder()
        {
            using (Printer printer = new Printer())
            using (TempFolder home = new TempFolder())
            {
                byte[] data = Package(home, "labels.dat", 1500);
                // A .dat file goes to this data folder on the printer, not to the install path
                // used for packages.
                string landed = Path.Combine(printer.Folder.Path, "ffs", "apps", "sa", "images", "data", "labels.dat");

                Process program = Start(home, "127.0.0.1|AEP|TH2|" + printer.Stub.Port, string.Empty, home.File("labels.dat"));
                try
                {
                    Assert.True(Wait.For(() => File.Exists(landed) && new FileInfo(landed).Length == data.Length));
                    Assert.Equal(data, File.ReadAllBytes(landed));
                }
                finally
                {
                    End(program);
                }
            }
        }

        [Fact]
        public void NothingIsSentWhenThePrinterHasTooLittleFreeMemory()
        {
            // A capacity of 1000 is less than the 2000-byte package, so the program has to stop
            // before writing anything.
            using (Printer printer = new Printer(s => s.Capacity = 1000))
            using (TempFolder home = new TempFolder())
            {
                Package(home, "big.pkg", 2000);
                // With no "/li" argument, the log goes to this default file under the data home.
                string log = home.File("TELRIVIA\\AEPDownloader.log");

                Process program = Start(home, "127.0.0.1|AEP|TH2|" + printer.Stub.Port, string.Empty, home.File("big.pkg"));
                try
                {
                    Assert.True(Wait.For(() => File.Exists(log) && File.ReadAllText(log).Contains("Not enough memory on the printer")));
                    Assert.Empty(Directory.GetFiles(Path.Combine(printer.Folder.Path, "ffs"), "*", SearchOption.AllDirectories));
                }
                finally
                {
                    End(program);
                }
            }
        }

        [Fact]
        public void ALockThePrinterDoesNotTakeInTimeIsTakenBack()
        {
            // The stub waits 15 s before granting the lock. The 20 s wait below gives the program
            // time to give up and write the unlock.
            using (Printer printer = new Printer(s => s.LockDelay = 15000))
            using (TempFolder home = new TempFolder())
            {
                Package(home, "update.pkg", 100);

                Process program = Start(home, "127.0.0.1|AEP|TH2|" + printer.Stub.Port, string.Empty, home.File("update.pkg"));
                try
                {
                    Assert.True(Wait.For(() => File.Exists(Path.Combine(printer.Folder.Path, "tmp", "unlock")), 20000));
                    Assert.False(File.Exists(Path.Combine(printer.Folder.Path, "ffs", "install.pkg")));
                }
                finally
                {
                    End(program);
                }
            }
        }

        [Fact]
        public void WithNoSavedPortAPackageReachesTheUsbPrinterByDc2()
        {
            using (TempFolder home = new TempFolder())
            {
                byte[] package = Package(home, "update.pkg", 3000);
                Directory.CreateDirectory(home.File("usb"));
                File.WriteAllText(home.File("usb/devices.txt"),
                    "\\\\?\\usb#vid_1234&pid_0122#0001#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}|CL4NX|290|0001|true\n");
                string sent = home.File("usb/0001.bin");
                // The expected file is the DC2 header, with the file name and the length 3000,
                // followed by the raw package bytes.
                byte[] expected = System.Text.Encoding.ASCII.GetBytes("\x12" + "DA,update.pkg,3000,").Concat(package).ToArray();

                Process program = Start(home, null, null, home.File("update.pkg"));
                try
                {
                    Assert.True(Wait.For(() => File.Exists(sent) && new FileInfo(sent).Length == expected.Length));
                    Assert.Equal(expected, File.ReadAllBytes(sent));
                }
                finally
                {
                    End(program);
                }
            }
        }

        [Fact]
        public void HelpPrintsTheUsageAndEnds()
        {
            using (TempFolder home = new TempFolder())
            {
                // The "/?" switch needs neither a configuration nor a printer.
                Process program = Start(home, null, null, "/?");
                // Standard output is read to the end before waiting for exit, so a full pipe
                // cannot block the child process.
                string output = program.StandardOutput.ReadToEnd();

                Assert.True(program.WaitForExit(20000));
                Assert.Contains("/li [path]", output);
                Assert.Contains("/lv [path]", output);
            }
        }
    
        [Fact]
        public void CancellingTheFileDialogEndsTheProgram()
        {
            using (TempFolder home = new TempFolder())
            {
                Process program = Start(home, null, null);
                try
                {
                    // With no file argument the program opens the "Open" dialog, and Escape
                    // cancels it.
                    Desktop.Press("Open", "Escape");
                    Assert.True(program.WaitForExit(20000));
                }
                finally
                {
                    End(program);
                }
            }
        }

        [Fact]
        public void RetryFindsAPrinterAttachedAfterTheNoPrinterMessage()
        {
            using (TempFolder home = new TempFolder())
            {
                Package(home, "update.pkg", 100);
                Process program = Start(home, null, null, home.File("update.pkg"));
                try
                {
                    // The device list is written only after the message appears, so the first
                    // search is sure to find no printer.
                    Desktop.Find("No printer found");
                    Directory.CreateDirectory(home.File("usb"));
                    File.WriteAllText(home.File("usb/devices.txt"),
                        "\\\\?\\usb#vid_1234&pid_0122#0001#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}|CL4NX|290|0001|true\n");
                    Desktop.Click("Retry");

                    // The expected 119 bytes are the 19-byte header for update.pkg with length
                    // 100, plus the 100 bytes of the package.
                    Assert.True(Wait.For(() => File.Exists(home.File("usb/0001.bin")) && new FileInfo(home.File("usb/0001.bin")).Length == 119));
                }
                finally
                {
                    End(program);
                }
            }
        }

        [Fact]
        public void WithTheSimulatorRunningThePrinterCanBeChosen()
        {
            using (Printer printer = new Printer())
            using (TempFolder home = new TempFolder())
            {
                byte[] package = Package(home, "update.pkg", 1200);
                // A copy of /bin/sleep named psim keeps a process with that name running for 60 s
                // while the test runs.
                File.Copy("/bin/sleep", home.File("psim"));
                Process.Start("chmod", "+x " + home.File("psim")).WaitForExit();
                Process psim = Process.Start(home.File("psim"), "60");
                string installed = Path.Combine(printer.Folder.Path, "installed", "install.pkg");

                Process program = Start(home, "127.0.0.1|AEP|TH2|" + printer.Stub.Port, string.Empty, home.File("update.pkg"));
                try
                {
                    Desktop.Find("PSim");
                    // No lock exists before "Printer" is chosen, so the program waits for that
                    // choice before contacting the stub.
                    Assert.False(File.Exists(Path.Combine(printer.Folder.Path, "tmp", "lock")));
                    Desktop.Click("Printer");

                    Assert.True(Wait.For(() => File.Exists(installed) && new FileInfo(installed).Length == package.Length));
                }
                finally
                {
                    End(program);
                    // psim is killed separately because End handles only the downloader.
                    psim.Kill();
                    psim.WaitForExit();
                }
            }
        }

        [Fact]
        public void ClosingDuringATransferAndAnsweringYesStopsIt()
        {
            // The 3 s lock delay keeps the transfer waiting long enough for the window to be
            // closed during it.
            using (Printer printer = new Printer(s => s.LockDelay = 3000))
            using (TempFolder home = new TempFolder())
            {
                Package(home, "update.pkg", 5000);

                Process program = Start(home, "127.0.0.1|AEP|TH2|" + printer.Stub.Port, string.Empty, home.File("update.pkg"));
                try
                {
                    Assert.True(Wait.For(() => File.Exists(Path.Combine(printer.Folder.Path, "tmp", "lock"))));
                    Desktop.Close("AEP Downloader");
                    Desktop.Click("Yes");

                    Assert.True(program.WaitForExit(20000));
                    // install.pkg exists but is empty, and no installed folder was created, so the
                    // transfer stopped before any data was written.
                    Assert.Equal(0, new FileInfo(Path.Combine(printer.Folder.Path, "ffs", "install.pkg")).Length);
                    Assert.False(Directory.Exists(Path.Combine(printer.Folder.Path, "installed")));
                }
                finally
                {
                    End(program);
                }
            }
        }
    }
}
