namespace SyncDotNet {
    using System;
    using cloudwalletdotnet;

    /// <summary>
    /// Represents a Dropbox cloud wallet.
    /// </summary>
    public partial class DropboxCloudWallet : IDisposable {
        private string dropboxUid;
        private string token;
        private string secret;
        private string cloudWalletName;
        private string noPasswordDeviceId;
        private string cloudWalletRevision;
        /// <summary>
        /// Opened and released by OpenCloudWallet and ReleaseCloudWallet, and released on Dispose.
        /// </summary>
        private CloudWalletHandle cloudWalletHandle;
        /// <summary>Create a Dropbox Cloud Wallet.
        /// <para>The cloud wallet does not need to exist in the users Dropbox directory.</para>
        /// <para>Current directory, blocksize, and cache are defaults.</para>
        /// <para>cloudWalletName is relative to the current directory.</para>
        /// </summary>
        /// <param name="dropboxUid"></param>
        /// <param name="userToken"></param>
        /// <param name="userSecret"></param>
        /// <param name="cloudWalletName"></param>
        public DropboxCloudWallet(string dropboxUid, string userToken, string userSecret, string cloudWalletName) {
            this.dropboxUid = dropboxUid;
            this.token = userToken;
            this.secret = userSecret;
            this.cloudWalletName = cloudWalletName;

        }

        // =================================================
        //                   Public Methods
        // =================================================

        /// <summary>
        /// Checks the cloud wallet to see if it has no password.
        /// </summary>
        /// <returns></returns>
        public bool DoesCloudWalletHavePassword() {
            if (!OpenCloudWallet()) {
                throw new Exception("Can't open cloud wallet.");
            }
            if (!SelectDropboxClient()) {
                throw new Exception("Can't create Dropbox interface.");
            }
            return !Methods.cloudwallet_has_no_password(cloudWalletHandle);
        }

        /// <summary>
        /// <para>Removes this device from the cloud wallet.</para>
        /// </summary>
        /// <param name="upload">tells whether to upload changes if they exist.</param>
        public void RemoveDeviceId(bool upload) {
            // This id is global to the process rather than per wallet; zero means this device
            // holds no such id, so there is nothing to unlink.
            ulong deviceId = Methods.get_no_password_device_id();

            // We don't do anything if there is no device id.
            if (deviceId == 0) {
                return;
            }

            // This may not be necessary, but does indicate that we have a valid handle.
            if (!OpenCloudWallet()) {
                throw new Exception("Can't open cloud wallet.");
            }
            if (!SelectDropboxClient()) {
                throw new Exception("Can't create Dropbox interface.");
            }

            // An upload happens only when the removal returns 0 and the availability check also
            // returns 0; otherwise the call returns quietly with nothing uploaded.
            if (0 == Methods.cloudwallet_remove_device_id(cloudWalletHandle, deviceId)
                && 0 == Methods.cloudwallet_device_id_is_available(cloudWalletHandle)) {
                if (upload) {
                    if (!UpdateCloudWallet()) {
                        throw new Exception("Can't unlink device from cloud wallet.");
                    }
                }
            }
        }

        // =================================================
        //               Destructors and Cleanup
        // =================================================

        protected virtual void Dispose(bool disposing) {
            // Only the disposing path releases the wallet; with no finalizer, an undisposed object
            // keeps its handle open.
            if (disposing) {
                ReleaseCloudWallet();
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
