namespace SyncDotNet {
    using System.Runtime.InteropServices;
    using cloudwalletdotnet;

    public delegate string GetPasswordDelegate(string walletName);
    public delegate bool HasNoPasswordDelegate(string walletName);
    public delegate void StatusDelegate(string status);
    public delegate void ResultDelegate(WalletTargetLink walletTargetLink, int error);
    public delegate void ProgressDelegate(int percent);

    /// <summary>
    /// A local wallet and the Dropbox cloud wallet that it syncs with.
    /// </summary>
    public class WalletTargetLink {
        public string LocalWalletPath { get; set; }
        public string DropboxUid { get; set; }
        public string UserToken { get; set; }
        public string UserSecret { get; set; }
        public string CloudWalletName { get; set; }
    }

    /// <summary>
    /// Callbacks through which PerformSync asks for passwords and reports.
    /// </summary>
    public class PerformSyncDelegates {
        /// <summary>wallet name → its password, or null to cancel.</summary>
        public GetPasswordDelegate GetPassword { get; set; }
        /// <summary>wallet name → true to sync it without a password.</summary>
        public HasNoPasswordDelegate HasNoPassword { get; set; }
        public StatusDelegate Status { get; set; }
        public ResultDelegate Result { get; set; }
        /// <summary>Percent of the links done.</summary>
        public ProgressDelegate Progress { get; set; }
    }

    public static partial class Main {
        private static int bonjour_tested() {
            return Methods.bonjour_tested();
        }

        private static void set_default_db_version(int version) {
            Methods.set_default_db_version(version);
        }

        /// <summary>
        /// Registers the Dropbox callbacks with the engine, once, before any sync or cloud wallet call.
        /// </summary>
        internal static unsafe void Initialize() {
            if (initialized) {
                return;
            }
            var doesCloudWalletExist = new DoesCloudWalletExistCallback(Dropbox2FileTransfer.DoesCloudWalletExist);
            doesCloudWalletExistHandle = GCHandle.Alloc(doesCloudWalletExist);
            Methods.set_dropbox_callbacks(doesCloudWalletExist, Dropbox2FileTransfer.GetUserTokenAndAccountId, Dropbox2FileTransfer.GetCloudWalletRevision);
            initialized = true;
        }

        /// <summary>
        /// <para>Syncs all targets supplied, reporting through the supplied callbacks.</para>
        /// <para>When processToNotify is not null, that process is told that a sync starts, and if it
        /// answers that it is busy, nothing is synced and each link's result is 1.</para>
        /// </summary>
        public static void PerformSync(WalletTargetLink[] walletTargetLinks, PerformSyncDelegates performSyncDelegates, string processToNotify) {
            if (processToNotify != null && !Notifier.NotifyProcessAboutSyncStatus(processToNotify, Notification.SyncStarting)) {
                foreach (WalletTargetLink walletTargetLink in walletTargetLinks) {
                    performSyncDelegates.Result(walletTargetLink, 1);
                }
                return;
            }

            Initialize();
            getPasswordDelegate = new GetPasswordCallback(performSyncDelegates.GetPassword);
            hasNoPasswordDelegate = new HasNoPasswordCallback(performSyncDelegates.HasNoPassword);
            statusDelegate = new StatusCallback(performSyncDelegates.Status);
            resultDelegate = performSyncDelegates.Result;
            progressDelegate = performSyncDelegates.Progress;
            for (int counter = 0; counter < walletTargetLinks.Length; counter++) {
                WalletTargetLink link = walletTargetLinks[counter];
                int error = Methods.cloudwallet_sync(link.LocalWalletPath, link.DropboxUid, link.UserToken, link.UserSecret, link.CloudWalletName,
                    (GetPasswordCallback)getPasswordDelegate, (HasNoPasswordCallback)hasNoPasswordDelegate, (StatusCallback)statusDelegate);
                performSyncDelegates.Result(link, error);
                performSyncDelegates.Progress((counter + 1) * 100 / walletTargetLinks.Length);
            }

            if (processToNotify != null) {
                Notifier.NotifyProcessAboutSyncStatus(processToNotify, Notification.SyncEnded);
            }
        }
    }
}
