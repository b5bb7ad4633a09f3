using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.IO;
using System.Timers;
using System.Text;
using System.Collections.Generic;
using System.Configuration.Install;

namespace EllaRen
{
    /// <summary>
    /// The values match the Windows SC_ACTION_TYPE codes and are written unchanged into the native
    /// action array.
    /// </summary>
    public enum RecoverAction : int
    {
        None = 0,
        Restart = 1,
        Reboot = 2,
        RunCommand = 3
    }

    public class EllaRen : ServiceBase
    {
        /// <summary>
        /// An empty path means no debug file. The output handlers then skip writing to disk.
        /// </summary>
        private string stderrPath = string.Empty;
        private string stdoutPath = string.Empty;
        /// <summary>
        /// MinValue makes the first detected change always count as newer.
        /// </summary>
        private DateTime lastModifiedPxie = DateTime.MinValue;

        // used for locating RALSANO App Data folder and server settings, i.e. RALSANO PXIe Server port number and debug file locations
        private readonly string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RALSANO Instruments Corporation");

        /// <summary>
        /// pxiesys.ini is looked for directly in the Windows folder.
        /// </summary>
        private readonly string pxisysPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // timer to delay the PXIeSys.ini service restart in cases where multiple events are raised (every time the file is saved)
        private readonly Timer restartServiceTimer = new Timer(2000);
        /// <summary>
        /// The lock keeps two elapsed timer callbacks from running stop and start at the same time.
        /// </summary>
        private readonly object restartLock = new object();

        private System.Diagnostics.EventLog RALSANOServiceLog;

        // the PCIe service process
        private Process appPy;
        private readonly string pxisysFileName = "pxiesys.ini";
        private FileSystemWatcher pxisysWatcher;

        // log any other output to the RALSANO event log under the EllaRen source
        StringBuilder procerrors = new StringBuilder();

        // true from the server's start until stopServer has stopped it, so a server that failed to start is left alone
        private bool serverStarted = false;

        private void initPxieWatcher()
        {
            // The watcher covers only this one file name in pxisysPath.
            pxisysWatcher = new FileSystemWatcher(pxisysPath, pxisysFileName);
            pxisysWatcher.EnableRaisingEvents = true;
            // Stopping the timer ensures no restart is pending when the watcher is created.
            restartServiceTimer.Stop();
            // when our service notices changes to PXIeSys.ini, restart the delay timer
            pxisysWatcher.Changed += delegate (object sender, FileSystemEventArgs e)
            {
                // Stop followed by Start resets the 2 s interval rather than letting an earlier
                // countdown fire.
                restartServiceTimer.Stop();
                restartServiceTimer.Start();
            };
        }

        // update service settings based on the PXIeServerSettings.ini
        private void updateSettings()
        {
            string ini_path = Path.Combine(appDataPath, "PXIeServerSettings.ini");

            // initialize process arguments to --card and --cabled arguments (common to both options)
            List<String> cmdArgs = new List<String>{
                "--card",
                "--cabled"
            };

            // Port 80 applies when PXIeServerSettings.ini is missing or sets no port.
            int port = 80;  // default (if no settings yet) port number to connect to

            // configure the debug output for stdout and stderr from VTIPXIe.exe if a PXIeServerSettings.ini file exists
            redirectStandard();
            // Redirection is set up even without a settings file, so stderr always reaches
            // procerrors. Only the file writes depend on a Debug section.
            if (File.Exists(ini_path))
            {
                // open ini file located in the RALSANO ProgramData folder
                IniParser.Model.IniData parsedFile = new IniParser.FileIniDataParser().ReadFile(ini_path);

                // parse and configure port number
                if (parsedFile.Sections.ContainsSection("Configuration") && parsedFile["Configuration"].ContainsKey("port"))
                {
                    port = Int32.Parse(parsedFile["Configuration"]["port"]);
                }

                // check is debug option is defined in the RALSANO App Data ini file
                if (parsedFile.Sections.ContainsSection("Debug"))
                {
                    // default debug file names for debug stdout (if not specified)
                    stdoutPath = "stdout.log";

                    // default debug file names for debug stderr (if not specified)
                    stderrPath = "stderr.log";

                    // we can configure either a standard output file or a standard err file or both
                    if (parsedFile["Debug"].ContainsKey("stdout")) stdoutPath = parsedFile["Debug"]["stdout"];

                    // A key that is present replaces the default name. An absent key leaves
                    // "stdout.log" or "stderr.log".
                    if (parsedFile["Debug"].ContainsKey("stderr")) stderrPath = parsedFile["Debug"]["stderr"];

                    // setup redirection of stdout and stderr
                    redirectOutput();
                }
            }

            // add port number to command line arguments
            cmdArgs.Add(String.Format("--port={0}", port));

            // compile the list of command line arguments into string for Process.Arguments component
            appPy.StartInfo.Arguments = string.Join(" ", cmdArgs);
        }

        /// <summary>
        /// Removing the handlers before adding them keeps repeated calls from attaching each one
        /// twice, which would duplicate every logged line.
        /// </summary>
        private void redirectStandard()
        {
            appPy.StartInfo.RedirectStandardOutput = true;
            appPy.StartInfo.RedirectStandardError = true;

            appPy.OutputDataReceived -= appPy_OutputDataReceived;
            appPy.ErrorDataReceived -= appPy_ErrorDataReceived;

            // setup the standard output and standard err to use delegate events that check if a debug file exists
            appPy.OutputDataReceived += appPy_OutputDataReceived;
            appPy.ErrorDataReceived += appPy_ErrorDataReceived;
        }

        /// <summary>
        /// Relative names are placed under appDataPath. For example, "stdout.log" becomes
        /// CommonApplicationData\RALSANO Instruments Corporation\stdout.log. Rooted paths are kept
        /// unchanged.
        /// </summary>
        private void redirectOutput()
        {
            // if provided debug/log file is not absolute, configure the RALSANO App Data path with the file name
            if (!Path.IsPathRooted(stdoutPath)) stdoutPath = Path.Combine(appDataPath, stdoutPath);

            if (!Path.IsPathRooted(stderrPath)) stderrPath = Path.Combine(appDataPath, stderrPath);
        }

        // configure the file name associated with the VTIPXIe.exe process, based on the location of VTIPCIe.exe (this Windows service)
        private void setupProcess()
        {
            appPy = new Process();
            // Redirecting stdout and stderr requires UseShellExecute to be false.
            appPy.StartInfo.UseShellExecute = false;

            // VTIPXIe.exe is expected in the same folder as this service's executable.
            string mainDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            appPy.StartInfo.FileName = Path.Combine(mainDir, "VTIPXIe.exe");
            RALSANOServiceLog.WriteEntry("Path VTIe.exe " + appPy.StartInfo.FileName, EventLogEntryType.Information);
        }

        /// <summary>
        /// This runs only when the server exits on its own, because stopServer detaches it before
        /// killing the process. It passes the child's exit code to the service and stops the
        /// service.
        /// </summary>
        private void AppPy_Exited(object sender, EventArgs e)
        {
            // Exited can come before the last stderr lines. With no timeout, WaitForExit also
            // waits for the redirected streams to end.
            appPy.WaitForExit();
            StringBuilder strBld = new StringBuilder();
            strBld.AppendLine("VTIPXIe.exe exit unexpected");
            strBld.Append(procerrors.ToString());
            procerrors.Clear();
            RALSANOServiceLog.WriteEntry(strBld.ToString(), EventLogEntryType.Error);
            base.ExitCode = appPy.ExitCode;
            Stop();
        }

        /// <summary>
        /// The order matters: setupProcess creates appPy before updateSettings writes its
        /// StartInfo, and the watcher exists before the server starts.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            setupProcess();
            updateSettings();
            initPxieWatcher();
            startServer();

            RALSANOServiceLog.WriteEntry("Starting RALSANO PXIe Server", EventLogEntryType.Information);
        }

        protected override void OnStop()
        {
            stopServer();

            RALSANOServiceLog.WriteEntry("Stopping RALSANO PXIe Server", EventLogEntryType.Information);
        }

        /// <summary>
        /// This is called only because InitializeComponent sets CanHandlePowerEvent to true.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            switch (powerStatus)
            {
                // when standby or some sleeping state is preparing to occur, stop and turn off the VTIPXIe.exe
                case PowerBroadcastStatus.QuerySuspend:
                case PowerBroadcastStatus.Suspend:
                    stopServer();

                    // log the event
                    RALSANOServiceLog.WriteEntry("Preparing to suspend", EventLogEntryType.Information);
                    // Returning true allows the suspend to go ahead after the server has been
                    // stopped.
                    return true;

                // when resuming from standby or some sleeping state, turn VTIPXIe.exe back on
                case PowerBroadcastStatus.ResumeSuspend:
                    startServer();

                    // log the event
                    RALSANOServiceLog.WriteEntry("Resuming from suspend", EventLogEntryType.Information);
                    return true;

                // all other events do need any actions through the service
                default:
                    return base.OnPowerEvent(powerStatus);
            }
        }

        private void startServer()
        {
            try
            {
                // Exited is raised only when EnableRaisingEvents is true.
                appPy.EnableRaisingEvents = true;

                // add listen for process exit such that our service is notified and stops accordingly
                appPy.Exited -= AppPy_Exited;
                // Removing before adding keeps exactly one subscription across restarts on the
                // same Process object.
                appPy.Exited += AppPy_Exited;

                // Start VTIPXIe.exe
                procerrors.Clear();
                appPy.Start();
                serverStarted = true;

                // Asynchronous reads must begin after Start and are valid only for redirected
                // streams.
                if (appPy.StartInfo.RedirectStandardOutput) appPy.BeginOutputReadLine();

                if (appPy.StartInfo.RedirectStandardError) appPy.BeginErrorReadLine();
            }
            // if any errors occur, stop the service by setting the exit code, which is thrown back to Windows, to an error code and calling the onStop() event.
            catch (System.ComponentModel.Win32Exception ex)
            {
                string message = string.Format("Failed to start RALSANO PXIe Server.\nError Code: {0}\n{1}", ex.ErrorCode, ex.Message);
                RALSANOServiceLog.WriteEntry(message, EventLogEntryType.Error);

                // ExitCode is the code Windows records once Stop completes.
                base.ExitCode = ex.ErrorCode;
                Stop();
            }
            catch (System.InvalidOperationException ex)
            {
                string message = string.Format("Failed to start RALSANO PXIe Server.\n{0}", ex);
                RALSANOServiceLog.WriteEntry(message, EventLogEntryType.Error);

                // InvalidOperationException carries no Win32 code, so -1 is reported instead.
                base.ExitCode = -1;
                Stop();
            }
        }

        private void stopServer()
        {
            if (!serverStarted) return;

            try
            {
                // stop over stdout if debug output was configured to ensure Process.Kill() has all file streams freed for service restart
                if (appPy.StartInfo.RedirectStandardOutput) appPy.CancelOutputRead();

                // stop over stderr if debug output was configured to ensure Process.Kill() has all file streams freed for service restart
                if (appPy.StartInfo.RedirectStandardError) appPy.CancelErrorRead();

                // remove event listeners that stop the service if the process exits. We want to stop the service not just the VTIPXIe.exe process
                appPy.Exited -= AppPy_Exited;

                // stop the process if it is still running
                if (appPy.HasExited)
                {
                    RALSANOServiceLog.WriteEntry(String.Format("RALSANO PXIe Server with PID {0} already exited.", appPy.Id),
                        EventLogEntryType.Warning);
                }
                else
                {
                    // Kill does not wait for the process to exit, so WaitForExit keeps a restart from finding the port still held.
                    appPy.Kill();
                    appPy.WaitForExit();
                }

                // Clearing procerrors drops the collected stderr, so a later exit report lists
                // only output from the next run.
                procerrors.Clear();
                serverStarted = false;
            }
            // if any errors occur, log them and stop the service.
            catch (System.ComponentModel.Win32Exception ex)
            {
                string message = String.Format("Failed to stop RALSANO PXIe Server with PID {0}" +
                    "\nError Code: {1}" +
                    "\n{2}", appPy.Id, ex.ErrorCode, ex.Message);

                RALSANOServiceLog.WriteEntry(message, EventLogEntryType.Error);
                // Any failure to stop the server also stops the service.
                Stop();
            }
            // if any errors occur, log them and stop the service.
            catch (System.InvalidOperationException ex)
            {
                string message = String.Format("Error stopping RALSANO PXIe Server with PID {0}." +
                    "\n{1}", appPy.Id, ex);

                RALSANOServiceLog.WriteEntry(message, EventLogEntryType.Error);
                Stop();
            }
        }

        // restart services if PXIeSys.ini attributes change
        private void restartServiceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer auto-resets, so it is stopped first to keep it from firing every 2 s.
            restartServiceTimer.Stop();
            lock (restartLock)
            {
                // The last write time prevents a restart when the watcher fires but the file time
                // has not moved past the last restart.
                DateTime tempModified = File.GetLastWriteTime(Path.Combine(pxisysPath, pxisysFileName));

                // only restart if the file is newer than the last change that caused a restart
                if (tempModified > lastModifiedPxie)
                {
                    lastModifiedPxie = tempModified;
                    RALSANOServiceLog.WriteEntry("PXIeSys.ini file has been changed. Restarting.", EventLogEntryType.Information);

                    // The restart reuses the arguments built in OnStart. PXIeServerSettings.ini is
                    // not read again here.
                    stopServer();
                    startServer();
                }
            }
        }

        // process error stream output in the RALSANO event log
        private void appPy_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // e.Data is null at the end of the stream, in which case only a line break is
            // appended.
            procerrors.AppendLine(e.Data);

            // write to given debug file if it was provided
            if (!String.IsNullOrEmpty(stderrPath)) File.AppendAllText(stderrPath, e.Data + Environment.NewLine);
        }

        // write standard out to given debug file
        private void appPy_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Each line opens and closes the file, so the file is not held between lines.
            if (!String.IsNullOrEmpty(stdoutPath)) File.AppendAllText(stdoutPath, e.Data + Environment.NewLine);
        }

        public EllaRen()
        {
            InitializeComponent();

            // the delay timer, started by the pxiesys.ini watcher, runs the restart
            restartServiceTimer.Elapsed += restartServiceTimer_Elapsed;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.RALSANOServiceLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.RALSANOServiceLog)).BeginInit();
            // 
            // RALSANOLog
            // 
            this.RALSANOServiceLog.Log = "Application";
            this.RALSANOServiceLog.Source = "EllaRen";
            //
            // RALSANOService
            // 
            this.CanHandlePowerEvent = true;
            this.ServiceName = "EllaRen";
            ((System.ComponentModel.ISupportInitialize)(this.RALSANOServiceLog)).EndInit();
        }
        #endregion
    }
}
