/*
 * Drives one file transfer from start to application exit. The constructor reads the saved port
 * and language from a configuration file. The Load handler takes the file from the first
 * command-line argument or a file dialog, then looks for a printer port and a running simulator
 * process. Depending on what it finds, it shows a destination panel, starts a transfer thread at
 * once, or offers a retry. Each transfer runs on its own worker thread, reports progress through
 * TransferProgressCallback and ends in a TransferComplete overload, which moves to the UI thread,
 * shows the result and exits. The volatile _isTransferring and _cancel flags are the state shared
 * between the worker and the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Ralnevan.Comm;
using Ralnevan.Comm.Ports;
using Ralnevan.Comm.Ports.Network;
using Ralnevan.Comm.Utilities;
using Ralnevan.Log;
using AppConfig;
using Ralnevan.Localization;

namespace AEPDownloader
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Assigned only when the configuration file exists, so it stays null when there is none.
        /// </summary>
        private AppConfig.AppConfig _appConfig;
        private string _configPath;
        /// <summary>
        /// Culture name read from the configuration; while it stays empty, the UI culture keeps
        /// following the current format culture.
        /// </summary>
        private string _language = string.Empty;
        /// <summary>
        /// Target port, either read from the configuration or chosen by detection in MainForm_Load
        /// when null; its TransferType decides which transfer method BeginTransferPrinter starts.
        /// </summary>
        private PortItem _port;
        private string _fileName;
        /// <summary>
        /// Progress bar maximum, set when TransferProgressCallback receives a negative value (-100
        /// gives 100) and used as the divisor for the percentage text.
        /// </summary>
        private int _maxProgress = 0;
        private SelectDestinationPanel _destinationPanel;
        /// <summary>
        /// Set true just before a worker thread starts and false at the top of TransferComplete;
        /// volatile because the worker writes it while MainForm_FormClosing polls it on the UI
        /// thread.
        /// </summary>
        private volatile bool _isTransferring;
        /// <summary>
        /// Raised by MainForm_FormClosing once the user agrees to abort; it reaches the worker
        /// through TransferProgressCallback's ref argument and suppresses the failure message in
        /// TransferComplete.
        /// </summary>
        private volatile bool _cancel;

        /// <summary>
        /// Class constructor.
        /// </summary>
        public MainForm()
        {
            // The UI culture starts equal to the regional format culture, so resources follow
            // regional settings unless a configured language replaces it below.
            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture;

            #region == Read config file ==
            try
            {
                // The configuration sits in a fixed subfolder of the user's local application data
                // folder.
                _configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TELRIVIA\\AEPDownloader");
                _configPath = Path.Combine(_configPath, "configuration.xml");

                if (File.Exists(_configPath))
                {
                    _appConfig = AppConfig.AppConfig.GetInstance();
                    _appConfig.Read(_configPath);
                    _language = _appConfig.Language;

                    // An empty stored port leaves _port null, which makes MainForm_Load search the
                    // serial and USB ports instead.
                    if (!string.IsNullOrEmpty(_appConfig.Port))
                    {
                        _port = new PortItem(_appConfig.Port, string.Empty);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while reading the configuration drops the stored port, so detection
                // runs; a language read before the failure is kept.
                _port = null;
            }
            #endregion

            #region == Language ==
            if (!string.IsNullOrEmpty(_language))
            {
                try
                {
                    // CultureInfo throws for an unknown culture name; the error is only logged and
                    // the culture set at the start of the constructor stays in effect.
                    System.Globalization.CultureInfo langCulture = new System.Globalization.CultureInfo(_language);
                    System.Threading.Thread.CurrentThread.CurrentUICulture = langCulture;
                }
                catch (Exception ex)
                {
                    Ralnevan.Log.Logger.WriteLineInfo(string.Format("MainForm - The specified language, '{0}', could not be created. Message: {1}", _language, ex.Message));
                }
            }
            #endregion

            InitializeComponent();

            // The designer texts are fixed; these replace them with localized strings, with an
            // empty format argument until BeginTransferPsim or BeginTransferPrinter fills in the
            // file name and target.
            Text = StringResources.AEPDownloader_Title;
            transferringFileLabel.Text = string.Format(StringResources.TransferringFileLabel, string.Empty);
            targetPrinterLabel.Text = string.Format(StringResources.TargetPrinterLabel, string.Empty);
        }

        /// <summary>
        /// Form event handler for the Load event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                // Stays true until a file is obtained, either from the first command-line argument
                // or from the dialog.
                bool invalidFile = true;

                // Get command line arguments
                string[] args = Environment.GetCommandLineArgs();

                // If we received a valid filename as a parameter, set the filter to that.
                if (args.Length > 1 && File.Exists(args[1]))
                {
                    // args[0] is the program path, so args[1] is the first real argument;
                    // Program.Main scans the same list for logging options, and an option in this
                    // slot fails File.Exists and leads to the dialog.
                    _fileName = args[1];
                    invalidFile = false;
                }

                if (invalidFile)
                {
                    OpenFileDialog fileBrowseDialog = new OpenFileDialog();

                    // All file types are offered only for a saved port that uses the AEP
                    // channel. Otherwise only packages can be picked, because the DC2
                    // transfer sends nothing but .pkg files.
                    if (_port != null && _port.TransferType == ClientInfo.CommandChannelType.AEP)
                    {
                        fileBrowseDialog.Filter = StringResources.FileType_All + "|*.*|" + StringResources.FileType_Package + "|*.pkg";
                        // FilterIndex is 1-based, so 2 preselects the package filter while the
                        // all-files filter stays available.
                        fileBrowseDialog.FilterIndex = 2;
                    }
                    else
                    {
                        fileBrowseDialog.Filter = StringResources.FileType_Package + "|*.pkg";
                    }

                    fileBrowseDialog.RestoreDirectory = true;
                    fileBrowseDialog.Multiselect = false;
                    fileBrowseDialog.CheckFileExists = true;

                    if (fileBrowseDialog.ShowDialog(this) == DialogResult.OK)
                    {
                        _fileName = fileBrowseDialog.FileName;
                        invalidFile = false;
                    }
                    else
                    {
                        // Cancelling the dialog ends the application before any port search.
                        Application.Exit();
                        return;
                    }
                }

                if (invalidFile)
                {
                    MessageBox.Show(this, StringResources.Message_InvalidFilename, StringResources.MessageTitle_InvalidFilename, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.Exit();
                }
                else
                {
                    // Detect printer
                    bool portAvailable;

                    bool psimRunning;

                    // Detection repeats each time the user picks Retry, and each pass recomputes
                    // both portAvailable and whether the simulator is running.
                    do
                    {
                        portAvailable = false;
                        psimRunning = CheckPsimRunning();

                        if (_port == null)
                        {
                            // Search printer in all ports
                            List<SerialPort> serialPorts = SerialPort.GetPorts();
                            // Without a saved port the first serial port is taken; the USB printer
                            // list is only consulted when there are no serial ports at all.
                            if (serialPorts.Count > 0)
                            {
                                _port = new PortItem(serialPorts[0]);
                                portAvailable = true;
                            }
                            else
                            {
                                var printerUsbPorts = TELRIVIAPrinterPort.SATOUSBPrinters();

                                if (printerUsbPorts.Count > 0)
                                {
                                    _port = new PortItem(printerUsbPorts[0]);
                                    portAvailable = true;
                                }
                            }
                        }
                        else
                        {
                            // With a saved port, all current serial and USB printer ports are
                            // collected so its presence can be checked.
                            List<PortItem> availablePorts = new List<PortItem>();
                            var printerPorts = SerialPort.GetPorts();

                            foreach (var printerPort in printerPorts)
                            {
                                availablePorts.Add(new PortItem(printerPort));
                            }

                            var printerUsbPorts = TELRIVIAPrinterPort.SATOUSBPrinters();

                            foreach (var printerUsbPort in printerUsbPorts)
                            {
                                availablePorts.Add(new PortItem(printerUsbPort));
                            }

                            portAvailable = true;

                            // Only serial and USB printer ports are checked against the list,
                            // through PortItem equality; any other port type is treated as
                            // reachable without a check.
                            if (_port.Port is SerialPort || _port.Port is TELRIVIAPrinterPort)
                            {
                                if (availablePorts.Contains(_port) == false)
                                {
                                    portAvailable = false;
                                }
                            }
                        }

                        // With both a port and the simulator, the user chooses on
                        // SelectDestinationPanel, and the transfer starts later in
                        // destinationPanel_DestinationSelected.
                        if (_port != null && portAvailable && psimRunning)
                        {
                            _destinationPanel = new SelectDestinationPanel();
                            _destinationPanel.PrinterName = _port.PortDisplayName;
                            _destinationPanel.Dock = DockStyle.Fill;
                            _destinationPanel.Visible = true;
                            _destinationPanel.DestinationSelected += destinationPanel_DestinationSelected;
                            Controls.Add(_destinationPanel);
                            // The progress panel stays hidden until a destination is chosen.
                            panel1.Visible = false;
                            return;
                        }
                        else if (psimRunning)
                        {
                            // Only the simulator was found, so the transfer goes there without
                            // asking, even when _port is null.
                            BeginTransferPsim();
                            return;
                        }
                        else if (portAvailable)
                        {
                            // A port was found and no simulator runs, so the transfer goes to the
                            // printer.
                            BeginTransferPrinter();
                            return;
                        }
                        else
                        {
                            var result = MessageBox.Show(
                            this,
                            StringResources.Message_NoPrinterFound,
                            StringResources.PrinterWizard_NoPrinterFoundTitle,
                            MessageBoxButtons.RetryCancel,
                            MessageBoxIcon.Exclamation);

                            if (result == DialogResult.Retry)
                            {
                                // Retry runs detection again; a _port assigned on an earlier pass
                                // is kept and then checked against the port lists.
                                continue;
                            }
                        }

                        // Reached when the user picks Cancel, which leads to the exit below.
                        break;

                    } while (true);

                    Application.Exit();
                }
            }
            catch (Exception ex)
            {
                // Any exception during file selection or detection is shown, logged at two levels
                // and ends the application.
                MessageBox.Show(this, StringResources.Message_UnhandledError + "\r\n\r\n" + ex.Message, StringResources.MessageTitle_UnhandledError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Ralnevan.Log.Logger.WriteLineInfo(ex.Message);
                Ralnevan.Log.Logger.WriteLineVerbose(ex.StackTrace);
                Application.Exit();
            }
        }

        /// <summary>
        /// Form event handler for the FormClosing event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Read once into a local, since the worker can clear the flag at any moment.
            bool isTransferring = _isTransferring;

            if (isTransferring)
            {
                var result = MessageBox.Show(this, StringResources.Message_AbortFileTransfer, StringResources.MessageTitle_AbortTransfer, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (result == DialogResult.No)
                {
                    // Answering No keeps the form open and lets the transfer continue.
                    e.Cancel = true;
                    return;
                }

                // TransferComplete clears _isTransferring on the worker thread before marshalling,
                // so this 100 ms polling loop can end even though the UI thread is blocked here;
                // the queued TransferComplete call runs afterwards, sees _cancel and skips the
                // failure message.
                _cancel = true;
                Thread.Sleep(100);
                isTransferring = _isTransferring;

                while (isTransferring)
                {
                    _cancel = true;
                    Thread.Sleep(100);
                    isTransferring = _isTransferring;
                }
            }
        }

        private bool CheckPsimRunning()
        {
            // The simulator counts as running when any process with this name exists.
            Process[] processList = Process.GetProcessesByName("psim");

            if (processList.Length > 0)
            {
                return true;
            }

            return false;
        }

        private void BeginTransferPsim()
        {
            // The worker takes the form's UI culture, so resource strings read on that thread use
            // the same language.
            Thread thread = new Thread(TransferFilePsim);
            thread.Name = "File transfer thread";
            thread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            // Set before Start so that a close request right after the thread starts is already
            // handled as an abort.
            _isTransferring = true;

            thread.Start();

            transferringFileLabel.Text = string.Format(StringResources.TransferringFileLabel, Path.GetFileName(_fileName));
            targetPrinterLabel.Text = string.Format(StringResources.TargetPrinterLabel, "PSim");
        }

        private void BeginTransferPrinter()
        {
            ThreadStart ts;

            // DC2 printers use the DC2 path, which sends only .pkg files. All other
            // channels use the script-based path.
            if (_port.TransferType == ClientInfo.CommandChannelType.DC2)
            {
                // DC2 ports use TransferFileNX; every other transfer type uses the script-based
                // TransferFile.
                ts = new ThreadStart(TransferFileNX);
            }
            else
            {
                ts = new ThreadStart(TransferFile);
            }

            Thread thread = new Thread(ts);
            thread.Name = "File transfer thread";
            thread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            _isTransferring = true;

            thread.Start();

            transferringFileLabel.Text = string.Format(StringResources.TransferringFileLabel, Path.GetFileName(_fileName));
            targetPrinterLabel.Text = string.Format(StringResources.TargetPrinterLabel, _port.PortDisplayName);
        }

        private void TransferFile()
        {
            try
            {
                using (CommunicationManager commManager = new CommunicationManager(_port.Port))
                {
                    FileInfo fileInfo = new FileInfo(_fileName);
                    // The file size is cast to int for the comparison with the printer's free
                    // memory.
                    int length = (int)fileInfo.Length;

                    #region == Check free memory in the printer ==
                    // -1 marks that no memory figure was received.
                    int freeMemory = -1;
                    // Two queries are made; a timeout on an attempt is only logged and the last
                    // value returned is kept, while any other exception leaves through the outer
                    // handlers.
                    for (int i = 0; i < 2; i++)
                    {
                        try
                        {
                            freeMemory = commManager.Free("/ffs");
                        }
                        catch (TimeoutException ex)
                        {
                            Ralnevan.Log.Logger.WriteLine(string.Format("TransferFile - Attempt #{0} to retrieve memory status from printer failed, a timeout occurred. Message: {1}", i, ex.Message));
                            Ralnevan.Log.Logger.WriteLineInfo(ex.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            Ralnevan.Log.Logger.WriteLine(string.Format("TransferFile - Attempt #{0} to retrieve memory status from printer failed. Message: {1}", i, ex.Message));
                            Ralnevan.Log.Logger.WriteLineInfo(ex.StackTrace);
                            throw ex;
                        }
                    }

                    // Both attempts timed out, so the transfer fails before any file is written.
                    if (freeMemory == -1)
                    {
                        Ralnevan.Log.Logger.WriteLine(string.Format("TransferFile - Could not retrieve memory status from printer at port '{0}'.", _port.ToString()));
                        TransferComplete(false, StringResources.Printer_CouldntUpdate);
                        return;
                    }

                    // For example, 40000 bytes free and a 50000-byte file fail here with the
                    // not-enough-memory message.
                    if (freeMemory < length)
                    {
                        Ralnevan.Log.Logger.WriteLine(string.Format("TransferFile - Not enough memory on the printer. Free: {0}, File size: {1}", freeMemory, length));
                        TransferComplete(false, StringResources.Message_FileTransferFailed + " " + StringResources.Printer_NotEnoughMemory);
                        return;
                    }
                    #endregion

                    Stopwatch stopwatch = new Stopwatch();

                    #region == Lock the application so we can see transfer status on the local display ==
                    // After the lock request, the loop waits for the printer to remove /tmp/lock,
                    // checking every 300 ms; after more than 10 seconds the lock is released and a
                    // TimeoutException goes to the outer handler.
                    FileUtils.Lock(_port.Port);
                    stopwatch.Start();

                    do
                    {
                        Thread.Sleep(300);

                        // Check if it's been 10 seconds
                        if (stopwatch.ElapsedMilliseconds > 10000)
                        {
                            // The lock request is taken back first. The exception is caught by the
                            // TimeoutException handler below, which reports failure without the
                            // detailed error message.
                            FileUtils.Unlock(_port.Port);
                            throw new TimeoutException(StringResources.Printer_ApplicationBusy);
                        }
                    }
                    while (FileUtils.Exists(@"/tmp/lock", _port.Port));

                    stopwatch.Stop();
                    #endregion

                    try
                    {
                        // Files other than packages are stored as data in the images folder under
                        // their own name; packages are installed by script instead.
                        if (!fileInfo.Extension.Equals(".pkg", StringComparison.CurrentCultureIgnoreCase))
                        {
                            string path = @"/ffs/apps/sa/images/data/";

                            // The target folder is created before the write.
                            FileUtils.CreateDirectory(path, _port.Port);

                            // Progress goes through TransferProgressCallback, which also passes
                            // _cancel back to the writer through its ref argument.
                            FileUtils.Write(_fileName, path + fileInfo.Name, _port.Port, TransferProgressCallback);
                            FileUtils.Unlock(_port.Port);
                            // Success is reported before the reboot command, since the reboot may
                            // end the connection before the script call returns; such a failure
                            // is not reported again.
                            TransferComplete(true);
                            try
                            {
                                commManager.ExecuteScriptNoResult("system.sound(500,0)\nsystem.reboot(1)");
                            }
                            catch (Exception)
                            {
                            }
                            return;
                        }
                        else
                        {
                            // We have an .pkg file. We need to move it to /ffs, and then run an update script.
                            FileUtils.Write(_fileName, @"/ffs/install.pkg", _port.Port, TransferProgressCallback);

                            // The script moves to row r, column 1, taken from display.size(),
                            // writes c spaces there, runs the upgrade from the written package,
                            // removes it, beeps and reboots.
                            StringBuilder script = new StringBuilder();
                            script.AppendLine("r,c = display.size()");
                            script.AppendLine("display.pos(r,1)");
                            script.AppendLine("display.setText(string.rep(' ',c))");
                            script.AppendLine("system.upgrade( '/ffs/install.pkg' )");
                            script.AppendLine("fs.remove( '/ffs/install.pkg' ) ");
                            // Sound the Buzzer to indicate that update is complete
                            script.AppendLine("system.sound(500,0)");
                            script.AppendLine("system.reboot(1)");
                            // Sent without waiting for a result; control then leaves the using
                            // block and reports success after it.
                            commManager.ExecuteScriptNoResult(script.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure after the lock step releases the lock before rethrowing to the
                        // outer handlers.
                        FileUtils.Unlock(_port.Port);
                        throw ex;
                    }
                }
            }
            catch (PortUnavailableException ex)
            {
                // Only an unavailable port gets the specific could-not-update text; timeouts and
                // other errors get the generic failure message.
                Ralnevan.Log.Logger.WriteLine(string.Format("TransferFile - The port '{0}' is unavailable. Message: {1}", _port, ex.Message));
                Ralnevan.Log.Logger.WriteLineInfo(ex.StackTrace);
                TransferComplete(false, StringResources.Printer_CouldntUpdate);
                return;
            }
            catch (TimeoutException)
            {
                Ralnevan.Log.Logger.WriteLineInfo("TransferFile - Timeout occurred, lock file was not removed.");
                TransferComplete(false);
                return;
            }
            catch (Exception ex)
            {
                Ralnevan.Log.Logger.WriteLine(string.Format("TransferFile - An exception occurred. Message: {0}", ex.Message));
                Ralnevan.Log.Logger.WriteLineInfo(ex.StackTrace);
                TransferComplete(false);
                return;
            }

            // Reached only on the package path, since the data-file path reports success itself
            // and returns.
            TransferComplete(true);
        }

        private void TransferFileNX()
        {
            bool success = false;
            FileInfo fileInfo = new FileInfo(_fileName);

            // Only .pkg files are sent over DC2; any other extension leaves success false and
            // reports failure without contacting the printer.
            if (fileInfo.Extension.ToLower() == ".pkg")
            {
                try
                {
                    // An exception is logged and counts as a failed transfer.
                    success = DC2Transfer.SendFile(_fileName, _port.Port, TransferProgressCallback, null);
                }
                catch (Exception ex)
                {
                    Ralnevan.Log.Logger.WriteLine(string.Format("TransferFile - An exception occurred. Message: {0}", ex.Message));
                    Ralnevan.Log.Logger.WriteLineInfo(ex.StackTrace);
                }
            }

            TransferComplete(success);
        }

        private void TransferFilePsim()
        {
            ProgressCallback progressCallback = new ProgressCallback(TransferProgressCallback);

            try
            {
                bool cancel = false;

                // The simulator's file system lives under the folder named by this machine-level
                // variable; if it is unset, Path.Combine throws ArgumentNullException and the
                // generic handler reports failure.
                string pSimVRoot = Environment.GetEnvironmentVariable("PSIM_VROOT", EnvironmentVariableTarget.Machine);

                // -100 sets the bar's range to 0–100, so the following fixed values act as
                // percentages.
                progressCallback(-100, ref cancel);
                progressCallback(5, ref cancel);

                string tmpFolderPath = Path.Combine(pSimVRoot, "tmp");
                string ffsFolderPath = Path.Combine(pSimVRoot, "ffs");

                if (!Directory.Exists(tmpFolderPath))
                {
                    Directory.CreateDirectory(tmpFolderPath);
                }

                if (!Directory.Exists(ffsFolderPath))
                {
                    Directory.CreateDirectory(ffsFolderPath);
                }

                progressCallback(15, ref cancel);

                #region == Lock the printer simulator so we can see transfer status on the local display ==
                // An empty lock file is created in tmp, then the loop waits for it to be removed,
                // checking every 200 ms; after 10 seconds a TimeoutException leaves the lock file
                // in place.
                File.Create(Path.Combine(tmpFolderPath, "lock")).Close();

                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();

                do
                {
                    Thread.Sleep(200);

                    // Check if it's been 10 seconds
                    if (stopwatch.ElapsedMilliseconds >= 10000)
                    {
                        throw new TimeoutException(StringResources.Printer_ApplicationBusy);
                    }

                } while (File.Exists(Path.Combine(tmpFolderPath, "lock")));

                stopwatch.Stop();
                #endregion

                progressCallback(25, ref cancel);

                FileInfo fileInfo = new FileInfo(_fileName);

                if (!fileInfo.Extension.Equals(".pkg", StringComparison.CurrentCultureIgnoreCase))
                {
                    progressCallback(50, ref cancel);

                    // The apps/sa/images/data path is built one folder at a time under ffs,
                    // matching the folder used on a real printer.
                    string appsFolder = Path.Combine(ffsFolderPath, "apps");
                    if (!Directory.Exists(appsFolder))
                    {
                        Directory.CreateDirectory(appsFolder);
                    }

                    string saFolder = Path.Combine(appsFolder, "sa");
                    if (!Directory.Exists(saFolder))
                    {
                        Directory.CreateDirectory(saFolder);
                    }

                    string imagesFolder = Path.Combine(saFolder, "images");
                    if (!Directory.Exists(imagesFolder))
                    {
                        Directory.CreateDirectory(imagesFolder);
                    }

                    string dataFolder = Path.Combine(imagesFolder, "data");
                    if (!Directory.Exists(dataFolder))
                    {
                        Directory.CreateDirectory(dataFolder);
                    }

                    // An existing file with the same name is overwritten.
                    File.Copy(_fileName, Path.Combine(dataFolder, fileInfo.Name), true);
                    progressCallback(100, ref cancel);

                    TransferComplete(true);
                    return;
                }
                else
                {
                    // We have an .pkg file. We need to move it to /ffs, and then run an update script.
                    File.Copy(_fileName, Path.Combine(ffsFolderPath, "install.pkg"), true);
                    progressCallback(50, ref cancel);

                    // The same install script as on a real printer, but written as runinstall.lua
                    // in the simulator root instead of being sent over a port.
                    StringBuilder script = new StringBuilder();
                    script.AppendLine("r,c = display.size()");
                    script.AppendLine("display.pos(r,1)");
                    script.AppendLine("display.setText(string.rep(' ',c))");
                    script.AppendLine("system.upgrade( '/ffs/install.pkg' )");
                    script.AppendLine("fs.remove( '/ffs/install.pkg' ) ");
                    // To indicate that update is complete
                    script.AppendLine("system.sound(500,0)");
                    script.AppendLine("system.reboot(1)");
                    File.WriteAllText(Path.Combine(pSimVRoot, "runinstall.lua"), script.ToString());
                    progressCallback(100, ref cancel);
                }
            }
            catch (TimeoutException)
            {
                Ralnevan.Log.Logger.WriteLineInfo("TransferFilePsim - Timeout occurred, lock file was not removed.");
                TransferComplete(false);
                return;
            }
            catch (Exception ex)
            {
                Ralnevan.Log.Logger.WriteLine(string.Format("TransferFilePsim - An exception occurred. Message: {0}", ex.Message));
                Ralnevan.Log.Logger.WriteLineInfo(ex.StackTrace);
                TransferComplete(false);
                return;
            }

            // Reached only on the package path, since the data-file path reports success itself
            // and returns.
            TransferComplete(true);
        }

        #region == TransferComplete() ==
        /// <summary>
        /// Callback function for when a transfer is complete.
        /// </summary>
        /// <param name="success">Success flag.</param>
        private void TransferComplete(bool success)
        {
            // Cleared before marshalling so that MainForm_FormClosing's wait can end while the UI
            // thread is blocked; the call repeated on the UI thread clears it again.
            _isTransferring = false;

            // On a worker thread the method queues itself on the UI thread with BeginInvoke and
            // returns at once; only the UI-thread call shows the result.
            if (InvokeRequired)
            {
                VoidDelegate d = new VoidDelegate(TransferComplete);
                BeginInvoke(d, success);
            }
            else
            {
                if (success)
                {
                    MessageBox.Show(this,
                        StringResources.Message_FileSuccessfullySent,
                        StringResources.MessageTitle_TransferComplete,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                else
                {
                    // An aborted transfer exits without an error box.
                    if (!_cancel)
                    {
                        MessageBox.Show(this,
                        StringResources.Message_FileTransferFailed,
                        StringResources.Misc_Title_Error,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    }
                }

                // The application exits after every outcome, so each run sends exactly one file.
                Application.Exit();
            }
        }

        /// <summary>
        /// Callback function for when a transfer is complete.
        /// </summary>
        /// <param name="success">Success flag.</param>
        private void TransferComplete(bool success, string errorMessage)
        {
            // Behaves like the one-argument overload, but shows the caller's error text on
            // failure.
            _isTransferring = false;

            if (InvokeRequired)
            {
                VoidDelegate2 d = TransferComplete;
                BeginInvoke(d, success, errorMessage);
            }
            else
            {
                if (success)
                {
                    MessageBox.Show(this,
                        StringResources.Message_FileSuccessfullySent,
                        StringResources.MessageTitle_TransferComplete,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                else
                {
                    if (!_cancel)
                    {
                        MessageBox.Show(this,
                        errorMessage,
                        StringResources.Misc_Title_Error,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    }
                }

                Application.Exit();
            }
        }

        /// <summary>
        /// Signatures matching the two TransferComplete overloads, used to queue them with
        /// BeginInvoke.
        /// </summary>
        private delegate void VoidDelegate(bool p);
        private delegate void VoidDelegate2(bool p, string s);
        #endregion

        /// <summary>
        /// Delegate for the file transfer thread to update UI.
        /// </summary>
        /// <param name="value">Integer value</param>
        /// <param name="cancel">Value telling the thread whether or not to cancel the transfer.</param>
        private void TransferProgressCallback(int value, ref bool cancel)
        {
            // The ref argument is set on the calling thread, so the worker sees the abort when the
            // call returns; the copy queued with BeginInvoke is boxed, and changes made on the UI
            // thread do not flow back.
            if (_cancel)
            {
                cancel = _cancel;
            }

            if (InvokeRequired)
            {
                ProgressCallback d = TransferProgressCallback;
                BeginInvoke(d, value, cancel);
            }
            else
            {
                // A negative value sets the scale instead of a position: -100 resets the bar and
                // sets Maximum to 100.
                if (value < 0)
                {
                    _maxProgress = value * -1;

                    progressBar1.Value = 0;
                    progressBar1.Minimum = 0;
                    progressBar1.Maximum = _maxProgress;
                }
                else
                {
                    progressBar1.Value = value;
                    float v = _maxProgress;
                    // For example, with a maximum of 100 and a value of 25, 25 / 100 gives 0.25
                    // and the bar text becomes "25%".
                    double p = Math.Round(value / v, 3);
                    progressBar1.Text = Math.Round(p * 100, 0).ToString() + "%";
                }
            }
        }

        /// <summary>
        /// Options we have selected, close form and start transfer.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void destinationPanel_DestinationSelected(object sender, SelectDestinationPanel.SelectDestinationPanelEventArgs e)
        {
            // When the panel raises the event off the UI thread, the handler queues itself with
            // BeginInvoke and runs again there.
            if (this.InvokeRequired)
            {
                EventHandler<SelectDestinationPanel.SelectDestinationPanelEventArgs> d = destinationPanel_DestinationSelected;
                this.BeginInvoke(d, sender, e);
            }
            else
            {
                // The progress panel returns in place of the selection panel before the transfer
                // starts.
                panel1.Visible = true;
                _destinationPanel.Visible = false;

                // If the selected target is neither value, no transfer begins and the form stays
                // open.
                if (e.SelectedTarget == SelectDestinationPanel.TargetEnum.Printer)
                {
                    BeginTransferPrinter();
                }
                else if (e.SelectedTarget == SelectDestinationPanel.TargetEnum.PSim)
                {
                    BeginTransferPsim();
                }
            }
        }
    }
}
