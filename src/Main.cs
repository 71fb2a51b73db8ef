namespace SyncDotNet {
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Sync interface
    /// </summary>
    public static partial class Main {

        static private bool initialized;

        // Callbacks retained in statics so they are not collected while native code uses them.
        private static Delegate getPasswordDelegate;
        private static Delegate hasNoPasswordDelegate;
        private static Delegate detectPuzzleDelegate;
        private static Delegate receiveDelegate;
        private static Delegate statusDelegate;
        private static Delegate resultDelegate;
        private static Delegate progressDelegate;

        /// <summary>
        /// Returns true if Bonjour has successfully been initialized.
        /// </summary>
        public static bool IsBonjourInstalled {get {
                // Any nonzero value from bonjour_tested counts as installed.
                return bonjour_tested() != 0;
            }
        }

        /// <summary>
        /// Sets the DB version assigned to new cloud wallets which do not yet have a DB version.
        /// </summary>
        public static int DefaultDbVersion {
            set {
                // The setting applies only to wallets created after it is set; wallets that
                // already have a DB version keep it.
                set_default_db_version(value);
            }
        }

        // Handles retained in statics so the pinned values and delegates are not collected while native code uses them.
        static GCHandle nameHandle = new GCHandle();
        static GCHandle pinHandle = new GCHandle();
        static GCHandle pobHandle = new GCHandle();
        static GCHandle pahHandle = new GCHandle();
        static GCHandle doesCloudWalletExistHandle = new GCHandle();
        static GCHandle sendHandle = new GCHandle();

        /// <summary>
        /// <para>Syncs all targets supplied, reporting through the supplied callbacks.</para>
        /// </summary>
        /// <param name="walletTargetLinks"></param>
        /// <param name="performSyncDelegates"></param>
        public static void PerformSync(WalletTargetLink[] walletTargetLinks, PerformSyncDelegates performSyncDelegates) {
            // The third argument is passed as null, which the other overload receives.
            PerformSync(walletTargetLinks, performSyncDelegates, null);
        }
    }
}
