// The calling application's part, once, on the stand-ins in stubs/.
namespace Example {
    using System;
    using System.IO;
    using DropboxStub;
    using SyncDotNet;

    public static class Program {
        public static void Main() {
            string folder = Path.Combine(Path.GetTempPath(), "syncdotnet-example-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("DROPBOX_STUB_ROOT", Path.Combine(folder, "dropbox"));
            DropboxService.CreateAccount("ann@example.com", "ann's password", "Ann Example");

            var transfer = new Dropbox2FileTransfer();
            int error = 0;
            // The callback plays the login page: it signs in at the authorize address and returns
            // the callback address carrying the access token.
            Dropbox2AccountInfo account = transfer.VerifyLoginInfo(null, null,
                (tokenUrl, callbackUrl) => DropboxService.SignIn(tokenUrl, "ann@example.com", "ann's password"), ref error);
            Console.WriteLine("VerifyLoginInfo: error {0}, uid {1}, {2}", error, account.Uid, account.DisplayName);
            string uid = account.Uid.ToString();

            // Password, DB version (none in a local wallet), device ids, then a record a line.
            string localWallet = Path.Combine(folder, "Home.wlt");
            // The password line is empty, so the engine asks HasNoPassword (true here) instead of
            // GetPassword, and it adds this process's device id to the cloud wallet.
            File.WriteAllText(localWallet, "\n\n\nbank: 1234\nmail: abcd\n");
            SyncDotNet.Main.DefaultDbVersion = 3;
            var link = new WalletTargetLink { LocalWalletPath = localWallet, DropboxUid = uid, UserToken = account.Token, UserSecret = account.Secret, CloudWalletName = "Home.cwlt" };
            // With one link, Progress reports (0 + 1) * 100 / 1 = 100 once.
            SyncDotNet.Main.PerformSync(new[] { link }, new PerformSyncDelegates {
                GetPassword = walletName => null,
                HasNoPassword = walletName => true,
                Status = status => Console.WriteLine("Status: {0}", status),
                Result = (walletTargetLink, result) => Console.WriteLine("Result: {0} → {1}", walletTargetLink.CloudWalletName, result),
                Progress = percent => Console.WriteLine("Progress: {0}%", percent)
            });

            // The same error variable goes by ref into each later call, so read it only right
            // after the call it belongs to.
            Console.WriteLine("GetDropboxCloudWallets: {0} (error {1})", String.Join(", ", transfer.GetDropboxCloudWallets(uid, account.Token, account.Secret, ref error)), error);
            using (var cloudWallet = new DropboxCloudWallet(uid, account.Token, account.Secret, "Home.cwlt")) {
                Console.WriteLine("DoesCloudWalletHavePassword: {0}", cloudWallet.DoesCloudWalletHavePassword());
                Console.WriteLine("IsDropboxAccountUnauthorized: {0} (error {1})", transfer.IsDropboxAccountUnauthorized(uid, account.Token, account.Secret, ref error), error);
                Console.WriteLine("IsBonjourInstalled: {0}", SyncDotNet.Main.IsBonjourInstalled);
                cloudWallet.RemoveDeviceId(true);
                Console.WriteLine("RemoveDeviceId(true): done");
            }
        }
    }
}
