using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace EllaRen
{
    /// <summary>
    /// This class installs the RALSANO PXIe Service and manages configuration of the failure
    /// actions of the service.
    /// </summary>
    [RunInstaller(true)]
    public class PCIeServiceInstaller : Installer
    {
        /// <summary>
        /// Full manager access includes the lock right that LockServiceDatabase needs on this
        /// handle.
        /// </summary>
        private const int SC_MANAGER_ALL_ACCESS = 0xf003f;  // full access to Windows Service DB

        /// <summary>
        /// Full service access includes the change-config right ChangeServiceConfig2 needs, and the
        /// start right Windows requires when a failure action is a restart.
        /// </summary>
        private const int SERVICE_ALL_ACCESS = 0xf01ff; // Full service access

        /// <summary>
        /// Info level telling ChangeServiceConfig2 that lpInfo is a SERVICE_FAILURE_ACTIONS
        /// structure.
        /// </summary>
        private const int SERVICE_CONFIG_FAILURE_ACTIONS = 2;   // service configuration
        private const int SERVICE_NO_CHANGE = -1;   // do not change the current value
        /// <summary>
        /// This error code gives a failed ChangeServiceFailureActions call its own message.
        /// </summary>
        private const int ERROR_ACCESS_DENIED = 5;  // OS returns when user lcks permissions

        /// <summary>
        /// Contains failure actions information for a service. Actions performed by Service 
        /// Control Manager in case of the service's failure. 
        /// </summary>
        public struct SERVICE_FAILURE_ACTIONS
        {
            /// <summary>
            /// Time after which to reset the failure count to zero if there are no failures,
            /// in seconds.
            /// </summary>
            public int dwResetPeriod;

            /// <summary>
            /// Message to be broadcast to server users before rebooting. This message is
            /// broadcast only if one of the recovery actions is SC_ACTION_REBOOT.
            /// </summary>
            public string lpRebootMsg;

            /// <summary>
            /// Command line of the process for the Service Controller to execute when taking a
            /// recovery action of SC_ACTION_RUN_COMMAND. This process runs under the same
            /// account as the service.
            /// </summary>
            public string lpCommand;

            /// <summary>
            /// Number of elements in the recovery actions array.
            /// </summary>
            public int cActions;

            /// <summary>
            /// Pointer to the array of recovery actions. Each structure in the array defines a
            /// recovery action for the nth failure, where n is the array index plus 1. So the
            /// first member defines the action for the first failure, the second member
            /// defines the action for the second failure, and so on.
            /// </summary>
            public IntPtr lpsaActions;
        }

        [DllImport("advapi32.dll")]
        public static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, int dwDesiredAccess);

        [DllImport("advapi32.dll")]
        public static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, int dwDesiredAccess);

        [DllImport("advapi32.dll")]
        public static extern IntPtr LockServiceDatabase(IntPtr hSCManager);

        /// <summary>
        /// With the default ANSI character set, "A" is appended to this entry point, so lpRebootMsg
        /// and lpCommand are marshalled as ANSI strings.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2", SetLastError = true)]
        public static extern bool ChangeServiceFailureActions(IntPtr hService, int dwInfoLevel, [MarshalAs(UnmanagedType.Struct)] ref SERVICE_FAILURE_ACTIONS lpInfo);

        [DllImport("advapi32.dll")]
        public static extern bool CloseServiceHandle(IntPtr hSCObject);

        [DllImport("advapi32.dll")]
        public static extern bool UnlockServiceDatabase(IntPtr hSCManager);

        [DllImport("kernel32.dll")]
        public static extern int GetLastError();

        /// <summary>
        /// Constructor, which initializes the service installer and subscribes the service
        /// failure action configuration.
        /// </summary>
        public PCIeServiceInstaller()
        {
            InitializeComponent();
            // Committed is raised only after the whole install transaction succeeds, so the
            // service already exists and OpenService can find it by name.
            Committed += new InstallEventHandler(UpdateServiceConfig);
        }

        /// <summary>
        /// This method is the Committed event handler. It performs the following steps to
        /// configure the installed service:
        ///     - opens the service control manager database
        ///     - locks the service control manager database
        ///     - opens the service
        ///     - changes the service failure actions to the following:
        ///         - At 1st service failure in 24 hour failures counter window, wait 60 seconds 
        ///           and restart
        ///         - At 2nd and higher service failure, take no action
        /// </summary>
        /// <param name="sender">Pointer to the object that raised this event. Not used.</param>
        /// <param name="e">Standard event arguments</param>
        private void UpdateServiceConfig(object sender, InstallEventArgs e)
        {
            IntPtr ptrSCManager = IntPtr.Zero;  // Pointer to service control manager
            IntPtr ptrSCService = IntPtr.Zero;  // Pointer to service instance
            IntPtr ptrSAOpActions = IntPtr.Zero;  // Pointer to service failure actions
            IntPtr ptrSDBLock = IntPtr.Zero;    // Pointer to the service control manager
                                                // lock. This needs to be filled to make
                                                // changes to the service configuration
            try
            {
                // open the service control manager
                ptrSCManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
                // A zero handle means the call failed. The return still runs the finally block.
                if (ptrSCManager == IntPtr.Zero)
                {
                    // write to the event log if the database failed to open
                    EventLog.WriteEntry(serviceInstaller1.ServiceName, "Failed to Open Service Control Manager", EventLogEntryType.Error);
                    return ;
                }

                // lock the service control manager
                ptrSDBLock = LockServiceDatabase(ptrSCManager);
                // The lock is an SC_LOCK value, not a handle. It is zero if the call fails, for
                // example when another process holds the lock.
                if (ptrSDBLock == IntPtr.Zero)
                {
                    // write to the event log if the database failed to lock
                    EventLog.WriteEntry(serviceInstaller1.ServiceName, "Failed to Lock Service Database for Write", EventLogEntryType.Error);
                    return;
                }

                // open Service
                ptrSCService = OpenService(ptrSCManager, serviceInstaller1.ServiceName, SERVICE_ALL_ACCESS);
                // write to the event log if the service fails to open
                if (ptrSCService == IntPtr.Zero)
                {
                    // Returning here leaves the failure actions unchanged. The finally block still
                    // unlocks and closes the manager.
                    EventLog.WriteEntry(serviceInstaller1.ServiceName, "Failed to Open Service", EventLogEntryType.Information);
                    return;
                }

                // Windows repeats the last entry for every failure past the end of the array, so
                // the third entry covers the third and all later failures.
                const int NUM_FAILURE_ACTIONS_STRUCTS = 3;  // actions for 1st, 2nd, and 3rd or higher failure
                // Each SC_ACTION is a Type followed by a Delay, both 32-bit, so the array is laid
                // out as int pairs: 3 actions * 2 ints * 4 bytes = 24 bytes.
                const int ACTION_DATA_LEN = 2;  // data comprised of pairs of SC_ACTION and it's parameter

                // add the action structs to SERVICE_FAILURE_ACTIONS struct
                int[] actionsArray = new int[NUM_FAILURE_ACTIONS_STRUCTS * ACTION_DATA_LEN];
                // The first failure restarts the service after RESTART_DELAY_MS, which is 60000
                // ms, or 60 s.
                actionsArray[0] = (int)RecoverAction.Restart;
                actionsArray[1] = RESTART_DELAY_MS;
                // These values are cast straight from RecoverAction, so that enum must keep the
                // Windows SC_ACTION_TYPE numbers.
                actionsArray[2] = (int)RecoverAction.None;
                actionsArray[3] = 0;
                actionsArray[4] = (int)RecoverAction.None;
                actionsArray[5] = 0;

                // allocate memory (size of struct * NUM_FAILURE.. copied as ints (s different
                // memory types)
                ptrSAOpActions = Marshal.AllocHGlobal(NUM_FAILURE_ACTIONS_STRUCTS * (sizeof(int) * ACTION_DATA_LEN));
                // The count is in ints (6), not bytes.
                Marshal.Copy(actionsArray, 0, ptrSAOpActions, NUM_FAILURE_ACTIONS_STRUCTS * ACTION_DATA_LEN);

                SERVICE_FAILURE_ACTIONS sfActions = new SERVICE_FAILURE_ACTIONS();  // service failure action settings
                sfActions.cActions = NUM_FAILURE_ACTIONS_STRUCTS;
                // The value is in seconds. 24 * 60 * 60 = 86400, so the failure count resets after
                // one day without a failure.
                sfActions.dwResetPeriod = FAIL_COUNT_RESET_TIME;
                sfActions.lpCommand = "";
                sfActions.lpRebootMsg = "";
                // Native code reads the action array through this address, so the block must stay
                // allocated until ChangeServiceFailureActions returns.
                sfActions.lpsaActions = ptrSAOpActions;

                // change the failure actions. A failure throws, so the catch logs it and the
                // finally block frees the actions.
                if (!ChangeServiceFailureActions(ptrSCService, SERVICE_CONFIG_FAILURE_ACTIONS, ref sfActions))
                {
                    if (Marshal.GetLastWin32Error() == ERROR_ACCESS_DENIED)
                    {
                        throw new Exception("Access Denied while setting Failure Actions");
                    }
                    throw new Win32Exception();
                }

                // dealloc the ptr so that finally block does not double free
                Marshal.FreeHGlobal(ptrSAOpActions);
                // Zeroing the pointer keeps the finally block from freeing it a second time.
                ptrSAOpActions = IntPtr.Zero;

                // log the success
                EventLog.WriteEntry(serviceInstaller1.ServiceName, "Successfully configured Failure Actions", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                // log any errors and exit
                EventLog.WriteEntry(serviceInstaller1.ServiceName, ex.Message, EventLogEntryType.Error);
                // The error is logged and not rethrown, so the install is not rolled back when
                // configuring the failure actions fails.
                return;
            }
            finally
            {
                // close service manager, unlock db, and free memory (free unsafe managed objects)
                if (ptrSCManager != IntPtr.Zero)
                {
                    // The lock belongs to the manager handle, so it is released before that handle
                    // is closed.
                    if (ptrSDBLock != IntPtr.Zero)
                    {
                        // UnlockServiceDatabase takes the lock value, not the manager handle.
                        UnlockServiceDatabase(ptrSDBLock);
                        ptrSDBLock = IntPtr.Zero;
                    }

                    CloseServiceHandle(ptrSCManager);
                    ptrSCManager = IntPtr.Zero;
                }

                if (ptrSCService != IntPtr.Zero)
                {
                    CloseServiceHandle(ptrSCService);
                    ptrSCService = IntPtr.Zero;
                }

                if (ptrSAOpActions != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrSAOpActions);
                    ptrSAOpActions = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Milliseconds, written into the SC_ACTION Delay field.
        /// </summary>
        private static int RESTART_DELAY_MS = 60000;
        /// <summary>
        /// Seconds, written into dwResetPeriod.
        /// </summary>
        private static int FAIL_COUNT_RESET_TIME = 24 * 60 * 60;


        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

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
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            //
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "Interface to Sentinel PXIe devices. If this service is stopped, Sentinal PXIe devices may lose some or all functionality.";
            this.serviceInstaller1.DisplayName = "RALSANO PXIe Monitor";
            this.serviceInstaller1.ServiceName = "EllaRen";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }
    }
}
