// Stand-in for the native cloud wallet engine and its .NET binding (namespace cloudwalletdotnet), which
// can't be had here: plain managed code with the binding's C-style names. It reaches Dropbox only
// through the three registered callbacks and the stand-in service in DropboxService.cs. Its wallet
// files, local (.wlt) and cloud (.cwlt), are plain text: the password (empty: none), the DB version
// (empty in local wallets), the ids of the devices that sync without a password, then a record a line.
namespace cloudwalletdotnet {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using Dropbox2Wrapper;
    using DropboxStub;

    public unsafe delegate int DoesCloudWalletExistCallback(string dropboxUid, string userToken, string userSecret, string cloudWalletName, bool* exists);
    public delegate int GetUserTokenAndAccountIdCallback(string dropboxUid, string userToken, string userSecret, StringBuilder tokenBuffer, int tokenBufferSize, StringBuilder accountIdBuffer, int accountIdBufferSize);
    public unsafe delegate string GetCloudWalletRevisionCallback(string dropboxUid, string userToken, string userSecret, string cloudWalletName, int* error);
    public delegate string GetPasswordCallback(string walletName);
    public delegate bool HasNoPasswordCallback(string walletName);
    public delegate void StatusCallback(string status);

    /// <summary>
    /// A cloud wallet opened by cloudwallet_open, read by cloudwallet_select_dropbox.
    /// </summary>
    public class CloudWalletHandle {
        internal string cloudWalletName;
        internal string revision;
        internal string dropboxUid;
        internal string userToken;
        internal string userSecret;
        internal string accessToken;
        internal string accountId;
        internal Wallet wallet;
    }

    /// <summary>
    /// A wallet in the stand-in's plain text format.
    /// </summary>
    internal class Wallet {
        internal string password;
        internal string dbVersion;
        internal List<ulong> deviceIds;
        internal List<string> records;

        internal Wallet(string text) {
            string[] lines = text.Replace("\r", "").Split('\n');
            password = lines[0];
            dbVersion = lines.ElementAtOrDefault(1) ?? "";
            deviceIds = (lines.ElementAtOrDefault(2) ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(UInt64.Parse).ToList();
            records = lines.Skip(3).Where(line => line != "").ToList();
        }

        public override string ToString() {
            return String.Join("\n", new[] { password, dbVersion, String.Join(" ", deviceIds) }.Concat(records)) + "\n";
        }
    }

    public static class Methods {
        private const int ERROR_NONE = 0;
        private const int ERROR_USER_ABORT = 1;
        private const int ERROR_DROPBOX_SESSION = 3;
        private const int ERROR_CANT_OPEN_WALLET = 4;
        private const int ERROR_CLOUD_WALLET_CHANGED = 7;

        private static int defaultDbVersion;
        private static ulong noPasswordDeviceId;
        private static DoesCloudWalletExistCallback doesCloudWalletExist;
        private static GetUserTokenAndAccountIdCallback getUserTokenAndAccountId;
        private static GetCloudWalletRevisionCallback getCloudWalletRevision;

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);

        /// <summary>
        /// Nonzero when the Bonjour (DNS-SD) library loads on this machine.
        /// </summary>
        public static int bonjour_tested() {
            try {
                return dlopen("libdns_sd.so.1", 1) != IntPtr.Zero ? 1 : 0;
            } catch (DllNotFoundException) {
                return 0;
            }
        }

        /// <summary>
        /// The DB version that cloud wallets created afterwards get.
        /// </summary>
        public static void set_default_db_version(int version) {
            defaultDbVersion = version;
        }

        public static void set_dropbox_callbacks(DoesCloudWalletExistCallback doesExist, GetUserTokenAndAccountIdCallback getTokenAndAccountId, GetCloudWalletRevisionCallback getRevision) {
            doesCloudWalletExist = doesExist;
            getUserTokenAndAccountId = getTokenAndAccountId;
            getCloudWalletRevision = getRevision;
        }

        /// <summary>
        /// Syncs a local wallet with a cloud wallet: merges the two, or creates the cloud wallet.
        /// </summary>
        public static unsafe int cloudwallet_sync(string localWalletPath, string dropboxUid, string userToken, string userSecret, string cloudWalletName,
            GetPasswordCallback getPassword, HasNoPasswordCallback hasNoPassword, StatusCallback status) {
            string walletName = Path.GetFileNameWithoutExtension(localWalletPath);
            Wallet local;
            try {
                local = new Wallet(File.ReadAllText(localWalletPath));
            } catch (IOException) {
                return ERROR_CANT_OPEN_WALLET;
            }
            if (local.password != "") {
                string password = getPassword(walletName);
                if (password == null) {
                    return ERROR_USER_ABORT;
                }
                if (password != local.password) {
                    return ERROR_CANT_OPEN_WALLET;
                }
            } else {
                if (!hasNoPassword(walletName)) {
                    return ERROR_USER_ABORT;
                }
                while (noPasswordDeviceId == 0) {
                    noPasswordDeviceId = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0);
                }
            }

            bool exists;
            int error = doesCloudWalletExist(dropboxUid, userToken, userSecret, cloudWalletName, &exists);
            if (error != ERROR_NONE) {
                return error;
            }
            CloudWalletHandle handle = cloudwallet_open(cloudWalletName, null);
            error = Connect(handle, dropboxUid, userToken, userSecret);
            if (error == ERROR_NONE && exists) {
                error = Download(handle);
            }
            if (error != ERROR_NONE) {
                return error;
            }
            if (!exists) {
                handle.wallet = new Wallet(String.Format("\n{0}\n", defaultDbVersion));
            }
            status(String.Format("{0} {1} of Dropbox account {2} with {3}.", exists ? "Merging" : "Creating", handle.cloudWalletName, handle.accountId, walletName));

            Wallet cloud = handle.wallet;
            cloud.records = local.records.Union(cloud.records).ToList();
            local.records = cloud.records;
            cloud.password = local.password;
            if (local.password == "" && !cloud.deviceIds.Contains(noPasswordDeviceId)) {
                cloud.deviceIds.Add(noPasswordDeviceId);
            }
            try {
                File.WriteAllText(localWalletPath, local.ToString());
                DropboxService.Upload(handle.accessToken, handle.cloudWalletName, cloud.ToString());
            } catch (IOException) {
                return ERROR_CANT_OPEN_WALLET;
            } catch (DropboxException) {
                return ERROR_DROPBOX_SESSION;
            }
            return ERROR_NONE;
        }

        // =================================================
        //                  Handle calls
        // =================================================

        /// <summary>
        /// Opens a handle for the cloud wallet as of the given revision.
        /// </summary>
        public static CloudWalletHandle cloudwallet_open(string cloudWalletName, string revision) {
            return new CloudWalletHandle {
                cloudWalletName = cloudWalletName.EndsWith(".cwlt") ? cloudWalletName : Path.ChangeExtension(cloudWalletName, "cwlt"),
                revision = revision
            };
        }

        /// <summary>
        /// Gives the handle a Dropbox account and reads the cloud wallet from it.
        /// </summary>
        public static int cloudwallet_select_dropbox(CloudWalletHandle handle, string dropboxUid, string userToken, string userSecret) {
            int error = Connect(handle, dropboxUid, userToken, userSecret);
            return error != ERROR_NONE ? error : Download(handle);
        }

        public static bool cloudwallet_has_no_password(CloudWalletHandle handle) {
            return handle.wallet.password == "";
        }

        /// <summary>
        /// The id that a sync without a password gave this process, 0 before.
        /// </summary>
        public static ulong get_no_password_device_id() {
            return noPasswordDeviceId;
        }

        public static int cloudwallet_remove_device_id(CloudWalletHandle handle, ulong deviceId) {
            return handle.wallet.deviceIds.Remove(deviceId) ? ERROR_NONE : 1;
        }

        /// <summary>
        /// Nonzero while the cloud wallet lists this process's device id.
        /// </summary>
        public static int cloudwallet_device_id_is_available(CloudWalletHandle handle) {
            return handle.wallet.deviceIds.Contains(noPasswordDeviceId) ? 1 : 0;
        }

        /// <summary>
        /// Uploads the handle's wallet, unless the cloud wallet has changed since the handle's revision.
        /// </summary>
        public static unsafe int cloudwallet_update(CloudWalletHandle handle) {
            int error;
            string revision = getCloudWalletRevision(handle.dropboxUid, handle.userToken, handle.userSecret, handle.cloudWalletName, &error);
            if (error != ERROR_NONE) {
                return error;
            }
            if (revision != handle.revision) {
                return ERROR_CLOUD_WALLET_CHANGED;
            }
            try {
                DropboxService.Upload(handle.accessToken, handle.cloudWalletName, handle.wallet.ToString());
            } catch (DropboxException) {
                return ERROR_DROPBOX_SESSION;
            }
            handle.revision = getCloudWalletRevision(handle.dropboxUid, handle.userToken, handle.userSecret, handle.cloudWalletName, &error);
            return error;
        }

        public static void cloudwallet_release(CloudWalletHandle handle) {
            handle.wallet = null;
        }

        // =================================================
        //                  Private Methods
        // =================================================

        /// <summary>
        /// Gets the access token and account id for the handle's account through the callback.
        /// </summary>
        private static int Connect(CloudWalletHandle handle, string dropboxUid, string userToken, string userSecret) {
            var token = new StringBuilder(1024);
            var accountId = new StringBuilder(256);
            int error = getUserTokenAndAccountId(dropboxUid, userToken, userSecret, token, token.Capacity, accountId, accountId.Capacity);
            handle.dropboxUid = dropboxUid;
            handle.userToken = userToken;
            handle.userSecret = userSecret;
            handle.accessToken = token.ToString();
            handle.accountId = accountId.ToString();
            return error;
        }

        private static int Download(CloudWalletHandle handle) {
            try {
                handle.wallet = new Wallet(DropboxService.Download(handle.accessToken, handle.cloudWalletName));
                return ERROR_NONE;
            } catch (DropboxFileNotFoundException) {
                return ERROR_CANT_OPEN_WALLET;
            } catch (DropboxException) {
                return ERROR_DROPBOX_SESSION;
            }
        }
    }
}
