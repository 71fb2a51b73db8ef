/*
 * Checks DropboxCloudWallet against the stub Dropbox. Each test builds a fresh TestAccount and
 * creates cloud wallets, either by syncing local wallets or by uploading directly. It then opens a
 * wallet by its cloud name and checks three things: password detection, device-id removal on
 * dispose, and the exact exception messages for a missing wallet or one changed after opening.
 */
using System;
using DropboxStub;
using Xunit;

namespace SyncDotNet.Tests {
    public class CloudWalletTests {
        [Fact]
        public void DoesCloudWalletHavePasswordReadsTheCloudWallet() {
            var account = new TestAccount();
            // Home's first line is "right" and Work's is empty, so the synced Home cloud wallet
            // carries a password and Work's does not, which the next two asserts check.
            account.Sync(new[] { account.Link("Home", "right\n\n\nbank\n"), account.Link("Work", "\n\n\nmail\n") });

            Assert.True(new DropboxCloudWallet(account.Uid, account.Token, account.Secret, "Home.cwlt").DoesCloudWalletHavePassword());
            Assert.False(new DropboxCloudWallet(account.Uid, account.Token, account.Secret, "Work.cwlt").DoesCloudWalletHavePassword());
            var missing = new DropboxCloudWallet(account.Uid, account.Token, account.Secret, "Missing.cwlt");
            // A name with no cloud wallet behind it throws a plain Exception, and its message is
            // matched exactly.
            Assert.Equal("Can't open cloud wallet.", Assert.Throws<Exception>(() => missing.DoesCloudWalletHavePassword()).Message);
        }

        [Fact]
        public void RemoveDeviceIdUnlinksThisProcessOnlyWhenUploading() {
            var account = new TestAccount();
            account.Sync(new[] { account.Link("Work", "\n\n\nmail\n") });
            string[] synced = account.CloudWallet("Work.cwlt");
            // Syncing a wallet without a password writes the no-password device id into the third
            // line, index 2, of the cloud wallet.
            Assert.Equal(cloudwalletdotnet.Methods.get_no_password_device_id().ToString(), synced[2]);

            using (var cloudWallet = new DropboxCloudWallet(account.Uid, account.Token, account.Secret, "Work.cwlt")) {
                cloudWallet.RemoveDeviceId(false);
            }
            // With false, opening and disposing leaves every line of the cloud wallet as it was
            // synced.
            Assert.Equal(synced, account.CloudWallet("Work.cwlt"));
            using (var cloudWallet = new DropboxCloudWallet(account.Uid, account.Token, account.Secret, "Work.cwlt")) {
                cloudWallet.RemoveDeviceId(true);
            }
            // With true, the device id line is emptied and the other lines stay in place.
            Assert.Equal("", account.CloudWallet("Work.cwlt")[2]);
        }

        [Fact]
        public void RemoveDeviceIdRefusesToOverwriteACloudWalletThatChangedSinceItWasOpened() {
            var account = new TestAccount();
            account.Sync(new[] { account.Link("Work", "\n\n\nmail\n") });
            using (var cloudWallet = new DropboxCloudWallet(account.Uid, account.Token, account.Secret, "Work.cwlt")) {
                // Reading the password opens the wallet, so the upload below changes the cloud
                // copy after this instance has already read it.
                cloudWallet.DoesCloudWalletHavePassword();
                DropboxService.Upload(account.Token, "Work.cwlt", String.Join("\n", account.CloudWallet("Work.cwlt")) + "vpn\n");

                // Because the cloud content moved on after opening, the unlink throws instead of
                // writing over the newer "vpn" record.
                Assert.Equal("Can't unlink device from cloud wallet.", Assert.Throws<Exception>(() => cloudWallet.RemoveDeviceId(true)).Message);
            }
        }
    }
}
