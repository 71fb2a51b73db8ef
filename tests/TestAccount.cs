using System;
using System.IO;
using DropboxStub;
using SyncDotNet;
using Xunit;

// Dropbox2FileTransfer and the engine keep process-wide state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyncDotNet.Tests {
    /// <summary>
    /// A fresh stand-in Dropbox with one account, signed in through VerifyLoginInfo.
    /// </summary>
    internal class TestAccount {
        internal const string Email = "ann@example.com";
        internal const string Password = "ann's password";
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "syncdotnet-tests-" + Guid.NewGuid().ToString("N"));
        internal readonly string Uid;
        internal readonly string Token;
        internal readonly string Secret;

        internal TestAccount() {
            Environment.SetEnvironmentVariable("DROPBOX_STUB_ROOT", Path.Combine(Folder, "dropbox"));
            DropboxService.CreateAccount(Email, Password, "Ann Example");
            int error = 0;
            Dropbox2AccountInfo info = new Dropbox2FileTransfer().VerifyLoginInfo(null, null, (tokenUrl, callbackUrl) => DropboxService.SignIn(tokenUrl, Email, Password), ref error);
            Uid = info.Uid.ToString();
            Token = info.Token;
            Secret = info.Secret;
        }

        /// <summary>
        /// Writes a local wallet: password, DB version, device ids, then the records.
        /// </summary>
        internal WalletTargetLink Link(string name, string walletText, string token = null) {
            string path = Path.Combine(Folder, name + ".wlt");
            File.WriteAllText(path, walletText);
            return new WalletTargetLink { LocalWalletPath = path, DropboxUid = Uid, UserToken = token ?? Token, UserSecret = Secret, CloudWalletName = name + ".cwlt" };
        }

        internal string[] CloudWallet(string name) {
            return DropboxService.Download(Token, name).Split('\n');
        }

        /// <summary>
        /// Syncs the links, giving the password "right" unless told otherwise, and leave to sync
        /// without one; returns the results.
        /// </summary>
        internal int[] Sync(WalletTargetLink[] links, GetPasswordDelegate getPassword = null, string processToNotify = null) {
            var results = new int[links.Length];
            Main.PerformSync(links, new PerformSyncDelegates {
                GetPassword = getPassword ?? (walletName => "right"),
                HasNoPassword = walletName => true,
                Status = status => { },
                Result = (link, error) => results[Array.IndexOf(links, link)] = error,
                Progress = percent => { }
            }, processToNotify);
            return results;
        }
    }
}
