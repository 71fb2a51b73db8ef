namespace SyncDotNet {
    using cloudwalletdotnet;

    public partial class DropboxCloudWallet {
        /// <summary>
        /// Opens an engine handle for the cloud wallet as of its current revision; true when one is open.
        /// </summary>
        private unsafe bool OpenCloudWallet() {
            if (cloudWalletHandle != null) {
                return true;
            }
            Main.Initialize();
            int error;
            cloudWalletRevision = Dropbox2FileTransfer.GetCloudWalletRevision(dropboxUid, token, secret, cloudWalletName, &error);
            if (error != 0) {
                return false;
            }
            cloudWalletHandle = Methods.cloudwallet_open(cloudWalletName, cloudWalletRevision);
            return true;
        }

        /// <summary>
        /// Hands the handle this wallet's Dropbox account, which reads the cloud wallet.
        /// </summary>
        private bool SelectDropboxClient() {
            return 0 == Methods.cloudwallet_select_dropbox(cloudWalletHandle, dropboxUid, token, secret);
        }

        /// <summary>
        /// Uploads the handle's wallet; false when the cloud wallet has changed since it was read.
        /// </summary>
        private bool UpdateCloudWallet() {
            return 0 == Methods.cloudwallet_update(cloudWalletHandle);
        }

        private void ReleaseCloudWallet() {
            if (cloudWalletHandle != null) {
                Methods.cloudwallet_release(cloudWalletHandle);
                cloudWalletHandle = null;
            }
        }
    }
}
