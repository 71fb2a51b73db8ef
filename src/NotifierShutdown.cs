namespace SyncDotNet {
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Pipes;

    internal enum Notification {
        SyncStarting,
        SyncEnded
    }

    public partial class Notifier {
        /// <summary>
        /// Stops the pipe thread and closes both mutexes; safe to call twice and from the finalizer.
        /// </summary>
        public void Shutdown() {
            if (pipeMonitorThread == null) {
                return;
            }
            shuttingDown = true;
            // A connection to our own notification pipe makes WaitForConnection return.
            try {
                using (var pipe = new NamedPipeClientStream(NotificationPipeForProcessId(Process.GetCurrentProcess().Id))) {
                    pipe.Connect(1000);
                }
            } catch (TimeoutException) {
            } catch (IOException) {
            }
            pipeMonitorThread.Join();
            pipeMonitorThread = null;
            processMutex.Close();
            masterPipeMutex.Close();
        }
    }
}
