namespace SyncDotNet {
    using System;
    using System.Diagnostics;
    using System.IO.Pipes;
    using System.Threading;
    using System.IO;

    public class SyncStartingEventArgs : EventArgs {
        internal bool readyForSync = true;

        public SyncStartingEventArgs() { }

        /// <summary>
        /// If true, when the thee event gets returned from waiting for the user to act, 
        /// sync will be started. Set to false if this app is not in a valid state for syncing.
        /// </summary>
        public bool Ready {
            get {
                return readyForSync;
            }
            set {
                // Once cleared, the flag can't be set again.
                if (!value) {
                    readyForSync = false;
                }
            }
        }
    }

    /// <summary>
    /// Class to notify a client application that a sync is due to being.
    /// </summary>
    public partial class Notifier : IDisposable {
        /// <summary>
        /// pipe name of notification pipe.
        /// </summary>
        private const string notificationPipeName = "eWalletSyncNotify";
        private volatile bool shuttingDown = false;
        private Mutex masterPipeMutex;
        private Thread pipeMonitorThread;
        private Mutex processMutex;
        private EventHandler<SyncStartingEventArgs> OnSyncStartingHandlers;
        private EventHandler OnSyncEndedHandlers;

        public Notifier() {
            shuttingDown = false;
            // We have a lot of freedom in naming this process specific mutex, but it must
            // start with "Local\" in order to be accessible from outside the .NET space.
            processMutex = new Mutex(false, MutexNameForProcessId(Process.GetCurrentProcess().Id));
            // The same name is opened by NotifyProcessAboutSyncStatus, so senders in every process
            // take turns on the notification pipes.
            masterPipeMutex = new Mutex(false, notificationPipeName);
            pipeMonitorThread = new Thread(new ThreadStart(ClientPipeSelectionLoop));
            pipeMonitorThread.Start();
        }

        private void ReleaseManagedResources() {
            Shutdown();
        }

        private void ReleaseUnmanagedResources() {
            Shutdown();
        }

        public event EventHandler<SyncStartingEventArgs> OnSyncStarting {
            add {
                OnSyncStartingHandlers += value;
            }
            remove {
                OnSyncStartingHandlers -= value;
            }
        }

        /// <summary>Client side Event raising method.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="ssea"></param>
        public void raise_OnSyncStarting(object obj, SyncStartingEventArgs ssea) {
            EventHandler<SyncStartingEventArgs> handlers = OnSyncStartingHandlers;
            if (handlers != null) {
                handlers(obj, ssea);
            }
        }

        public event EventHandler OnSyncEnded {
            add {
                OnSyncEndedHandlers += value;
            }
            remove {
                OnSyncEndedHandlers -= value;
            }
        }
        
        /// <summary>Client side Event raising method.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="ssea"></param>
        public void raise_OnSyncEnded(object obj, EventArgs ssea) {
            EventHandler handlers = OnSyncEndedHandlers;
            if (handlers != null) {
                handlers(obj, ssea);
            }
        }

        // =================================================
        //               Internal Static Methods
        // =================================================

        /// <summary>
        /// Notify a process that we are starting or stopping a sync operation.
        /// </summary>
        /// <param name="processName">Name of process to notify.</param>
        /// <param name="status">Notification status.</param>
        /// <returns>True if the notify attempt occurred with no errors.</returns>
        internal static bool NotifyProcessAboutSyncStatus(string processName, Notification status) {
            NamedPipeClientStream clientPipe = null;
            StreamWriter sw;

            Mutex masterPipeMutex = new Mutex(false, notificationPipeName);
            try {
                // Wait until exclusive control of pipecreation is obtained.
                masterPipeMutex.WaitOne();

                // Get all matching processes based on supplied process base name.
                Process[] processArray = Process.GetProcesses();
                for (int counter = 0; counter < processArray.Length; counter++) {
                    Process p = processArray[counter];

                    if (p.ProcessName == processName) {

                        // Check for a process specific mutex. Make sure the process is still running.
                        bool createdNew = true;
                        // If createdNew comes back true, the mutex was just created, so no listener
                        // owns that pid's name, and the process is skipped.
                        Mutex m = new Mutex(false, MutexNameForProcessId(p.Id), out createdNew);
                        m.Close();
                        if (createdNew) {
                            continue;
                        }

                        // Connect to the notification pipe.
                        clientPipe = new NamedPipeClientStream(NotificationPipeForProcessId(p.Id));

                        // Timeout after 5 seconds.
                        clientPipe.Connect(5000);
                        if (status == Notification.SyncStarting) {

                            // Write that we're syncing.
                            sw = new StreamWriter(clientPipe);
                            sw.WriteLine("STARTING");
                            sw.Flush();

                            // Check if client is ready. Default is ready.
                            // This will block until the client gives a positive response.
                            string response = new StreamReader(clientPipe).ReadLine();
                            if (response != "READY") {
                                // The first client that does not reply "READY" stops the loop and
                                // returns false; processes later in the list never hear
                                // "STARTING".
                                return false;
                            }

                        } else {

                            // Write that we're done syncing.
                            sw = new StreamWriter(clientPipe);
                            sw.WriteLine("ENDED");
                            sw.Flush();

                        }

                        // This closes only the current pipe; the variable still refers to it, so
                        // the finally closes it a second time.
                        clientPipe.Close();
                    }
                }
            } finally {
                if (clientPipe != null) {
                    clientPipe.Close();
                }
                if (masterPipeMutex != null) {
                    masterPipeMutex.ReleaseMutex();
                    masterPipeMutex.Close();
                }
            }
            return true;
        }

        // =================================================
        //                  Private Methods
        // =================================================
        
        /// <summary>
        /// Responds to hits on the publicized pipe by forking new pipes and
        /// replying with the new pipe's name. Also, sets a polling callback.
        /// </summary>
        private void ClientPipeSelectionLoop() {
            while (true) {
                // Access to the pipe is given to the user running this process.
                PipeSecurity ps = new PipeSecurity();
                System.Security.Principal.SecurityIdentifier sid = System.Security.Principal.WindowsIdentity.GetCurrent().User;
                // Full control goes only to the current user's SID, so processes run by other
                // accounts can't connect.
                ps.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

                NamedPipeServerStream masterPipe = new NamedPipeServerStream(NotificationPipeForProcessId(Process.GetCurrentProcess().Id),
                    PipeDirection.InOut, 2, PipeTransmissionMode.Byte,
                    PipeOptions.None, 256, 256, ps, HandleInheritability.None);

                try {
                    masterPipe.WaitForConnection();
                } catch (IOException ) {
                    // When we are shutting down, we may be stopped here and need to fail somehow to exit.
                    shuttingDown = true;
                }
                if (shuttingDown) {
                    masterPipe.Close();
                    break;
                }
                SyncStartingEventArgs ssea = new SyncStartingEventArgs();

                // Any line other than "STARTING", including null from a client that closed early,
                // is treated as a sync end.
                string sync = new StreamReader(masterPipe).ReadLine();
                if (sync == "STARTING") {
                    EventHandler<SyncStartingEventArgs> handlers = OnSyncStartingHandlers;
                    if (handlers != null) {
                        handlers(this, ssea);
                    }
                    StreamWriter sw = new StreamWriter(masterPipe);
                    // Handlers run on the pipe thread and the sender blocks until this reply, so a
                    // slow handler holds up the sync.
                    sw.WriteLine(ssea.readyForSync ? "READY" : "BUSY");  
                    sw.Flush();
                } else {
                    EventHandler handlers = OnSyncEndedHandlers;
                    if (handlers != null) {
                        // The ended event is raised with null args, not EventArgs.Empty, so
                        // handlers must not read from it.
                        handlers(this, null);
                    }
                }

                masterPipe.Close();
            }
        }

        // =================================================
        //                   Utilities
        // =================================================
                
        /// <summary>
        /// Private utility to compute process specific pipe name from process id.
        /// </summary>
        private static string NotificationPipeForProcessId(int pid) {
            // Invariant culture keeps the pid digits the same on every machine, so the name built
            // by the sender and the name the listener opens always agree.
            return String.Format(System.Globalization.CultureInfo.InvariantCulture, "eWalletSyncNotifier-{0}", pid);
        }

        /// <summary>
        /// Private utility to compute process specific mutex name from process ID.
        /// </summary>
        private static string MutexNameForProcessId(int pid) {
            return String.Format(System.Globalization.CultureInfo.InvariantCulture, "eWalletSyncNotifierMutx-{0}", pid);
        }

        /// <summary>
        /// Private utility to create the mutex guarding the notification pipe.
        /// </summary>
        private static Mutex CreateMasterPipeMutex() {
            return new Mutex(false, notificationPipeName);
        }

        // =================================================
        //               Destructors and Cleanup
        // =================================================
        
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                // Free Managed Resources.
                ReleaseManagedResources();
            } else {
                // Free Unmanaged Resources
                ReleaseUnmanagedResources();
            }
        }

        /// <summary>
        /// Also reached from the finalizer, so Shutdown must be safe to call during finalization.
        /// </summary>
        ~Notifier() {
            Dispose(false);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
