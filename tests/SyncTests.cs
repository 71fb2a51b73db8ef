/*
 * Runs Main.PerformSync end to end against the stub Dropbox. The tests cover creating one cloud
 * wallet while merging into another, the per-link result codes for a wrong password, a cancelled
 * prompt and an unknown token, and a sync given a process name to notify. A separate test compares
 * Main.IsBonjourInstalled with the loader cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DropboxStub;
using Xunit;

namespace SyncDotNet.Tests {
    public class SyncTests {
        [Fact]
        public void PerformSyncCreatesOneCloudWalletAndMergesAnother() {
            var account = new TestAccount();
            WalletTargetLink withPassword = account.Link("Home", "right\n\n\nbank\n");
            WalletTargetLink withoutPassword = account.Link("Work", "\n\n\nmail\n");
            // An existing Work cloud wallet with DB version 5 and a "vpn" record forces a merge
            // rather than a create.
            DropboxService.Upload(account.Token, "Work.cwlt", "\n5\n\nvpn\n");
            // Newly created cloud wallets take this version, so Home ends with "7" while the
            // merged Work keeps its existing 5.
            Main.DefaultDbVersion = 7;
            var results = new List<int>();
            var progress = new List<int>();

            // Home gets the password "right"; Work gets null, and HasNoPassword allows Work to
            // sync without one.
            Main.PerformSync(new[] { withPassword, withoutPassword }, new PerformSyncDelegates {
                GetPassword = walletName => walletName == "Home" ? "right" : null,
                HasNoPassword = walletName => walletName == "Work",
                Status = status => { },
                Result = (link, error) => results.Add(error),
                Progress = percent => progress.Add(percent)
            });

            Assert.Equal(new[] { 0, 0 }, results);
            Assert.Equal(100, progress[progress.Count - 1]);
            // The trailing empty element comes from splitting on the final newline.
            Assert.Equal(new[] { "right", "7", "", "bank", "" }, account.CloudWallet("Home.cwlt"));
            string deviceId = cloudwalletdotnet.Methods.get_no_password_device_id().ToString();
            Assert.Equal(new[] { "", "5", deviceId, "mail", "vpn", "" }, account.CloudWallet("Work.cwlt"));
            // The merge also reaches the local file: after the three header lines, the local
            // wallet holds both "mail" and "vpn".
            Assert.Equal(new[] { "mail", "vpn" }, File.ReadAllText(withoutPassword.LocalWalletPath).Split('\n').Skip(3).Where(line => line != ""));
        }

        [Fact]
        public void PerformSyncReportsAWrongPasswordACancelAndAnUnknownToken() {
            var account = new TestAccount();
            WalletTargetLink[] links = { account.Link("Wrong", "right\n\n\nbank\n"), account.Link("Cancelled", "right\n\n\nbank\n"), account.Link("Unknown", "\n\n\nbank\n", "unknown") };
            // Codes follow link order because Sync stores each result at its link's index: "wrong"
            // gives 4, a null password on a protected wallet gives 1, and the unknown token gives
            // 2.
            Assert.Equal(new[] { 4, 1, 2 }, account.Sync(links, walletName => walletName == "Wrong" ? "wrong" : null));
        }

        [Fact]
        public void PerformSyncSyncsWhenNoNotifierListens() {
            var account = new TestAccount();
            // The current process name is passed as the process to notify, and the sync still
            // reports 0.
            Assert.Equal(new[] { 0 }, account.Sync(new[] { account.Link("Home", "\n\n\nbank\n") }, null, Process.GetCurrentProcess().ProcessName));
            Assert.Contains("bank", account.CloudWallet("Home.cwlt"));
        }

        [Fact]
        public void IsBonjourInstalledAnswersWhetherTheLoaderFindsTheLibrary() {
            var ldconfig = Process.Start(new ProcessStartInfo("/sbin/ldconfig", "-p") { UseShellExecute = false, RedirectStandardOutput = true });
            // The trailing space matches only the exact soname as ldconfig -p prints it, not
            // longer names that share this prefix.
            bool listed = ldconfig.StandardOutput.ReadToEnd().Contains("libdns_sd.so.1 ");
            ldconfig.WaitForExit();
            Assert.Equal(listed, Main.IsBonjourInstalled);
        }
    }
}
