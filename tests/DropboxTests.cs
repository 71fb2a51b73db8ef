/*
 * Checks Dropbox2FileTransfer against the stub service. The areas covered are sign-in through a
 * caller-supplied prompt callback, listing and existence checks of cloud wallets, authorization
 * checks, copying the token into fixed-size buffers, and revision lookup. Results come back either
 * as return values with an error code through a ref int or int pointer, or as a returned status.
 * The tests tie specific codes to specific cases: 0 for success, 1 for a closed prompt or stale
 * token, 2 for a wrong password or unknown token, 4 for a missing wallet, 5 for an empty uid, and
 * 6 for a prompt that ends on an unrelated page.
 */
using System;
using System.Text;
using DropboxStub;
using Xunit;

namespace SyncDotNet.Tests {
    public class DropboxTests {
        [Fact]
        public void VerifyLoginInfoSignsInThroughThePrompt() {
            var account = new TestAccount();
            // Starts at null so the asserts below fail unless the prompt callback actually ran.
            string endedOn = null;
            int error = -1;
            // The callback receives the token URL and callback URL and returns the address the
            // prompt ended on; here that is the stub's sign-in result, which is kept to check
            // against the returned info.
            Dropbox2AccountInfo info = new Dropbox2FileTransfer().VerifyLoginInfo(null, null,
                (tokenUrl, callbackUrl) => endedOn = DropboxService.SignIn(tokenUrl, TestAccount.Email, TestAccount.Password), ref error);

            Assert.Equal(0, error);
            Assert.Contains("access_token=" + info.Token + "&", endedOn);
            Assert.Contains("&uid=" + info.Uid + "&", endedOn);
            // The account id is escaped before matching, since the ended-on address carries it as
            // an escaped query value.
            Assert.Contains("&account_id=" + Uri.EscapeDataString(info.AccountId) + "&", endedOn);
            Assert.Equal("Ann Example", info.DisplayName);
            // A second sign-in issues a token that differs from the one TestAccount received.
            Assert.NotEqual(account.Token, info.Token);

            // Stored credentials that still work skip the prompt; stale ones bring it up.
            Dropbox2AccountInfo stored = new Dropbox2FileTransfer().VerifyLoginInfo(info.Token, info.Secret, (tokenUrl, callbackUrl) => null, ref error);
            Assert.Equal(0, error);
            Assert.Equal(info.Token, stored.Token);
            Assert.Equal(info.Uid, stored.Uid);
            // With a stale token the prompt is shown, and because it returns null the call fails
            // with code 1, the same code as a closed prompt.
            Assert.Null(new Dropbox2FileTransfer().VerifyLoginInfo("stale", info.Secret, (tokenUrl, callbackUrl) => null, ref error));
            Assert.Equal(1, error);
        }

        [Fact]
        public void VerifyLoginInfoReportsAClosedPromptAWrongPasswordAndAnUnknownAddress() {
            // Only the constructor's side effects are needed here: it points the stub at a fresh
            // folder and creates the account.
            new TestAccount();
            var transfer = new Dropbox2FileTransfer();
            int error = 0;
            // The three calls show the mapping: a null from the prompt gives 1, a wrong password
            // gives 2, and a prompt ending on "about:blank" gives 6.
            Assert.Null(transfer.VerifyLoginInfo(null, null, (tokenUrl, callbackUrl) => null, ref error));
            Assert.Equal(1, error);
            Assert.Null(transfer.VerifyLoginInfo(null, null, (tokenUrl, callbackUrl) => DropboxService.SignIn(tokenUrl, TestAccount.Email, "wrong"), ref error));
            Assert.Equal(2, error);
            Assert.Null(transfer.VerifyLoginInfo(null, null, (tokenUrl, callbackUrl) => "about:blank", ref error));
            Assert.Equal(6, error);
        }

        [Fact]
        public void GetDropboxCloudWalletsListsOnlyCloudWalletsThatAreNotDeleted() {
            var account = new TestAccount();
            // notes.txt is uploaded so the listing can show that files without the .cwlt extension
            // are left out.
            foreach (string name in new[] { "Home.cwlt", "Old.cwlt", "notes.txt" }) {
                DropboxService.Upload(account.Token, name, "\n");
            }
            DropboxService.DeleteFile(TestAccount.Email, "/Old.cwlt");
            var transfer = new Dropbox2FileTransfer();
            int error = -1;

            Assert.Equal(new[] { "Home.cwlt" }, transfer.GetDropboxCloudWallets(account.Uid, account.Token, account.Secret, ref error));
            Assert.Equal(0, error);
            // An unknown token yields an empty list rather than null, together with error 2.
            Assert.Empty(transfer.GetDropboxCloudWallets(account.Uid, "unknown", account.Secret, ref error));
            Assert.Equal(2, error);
        }

        [Fact]
        public void IsDropboxAccountUnauthorizedTellsUnknownTokensFromGoodOnesAndMissingArguments() {
            var account = new TestAccount();
            var transfer = new Dropbox2FileTransfer();
            int error = -1;
            // An unknown token counts as unauthorized and still reports error 0; an empty uid
            // returns false with error 5.
            Assert.True(transfer.IsDropboxAccountUnauthorized(account.Uid, "unknown", account.Secret, ref error));
            Assert.Equal(0, error);
            Assert.False(transfer.IsDropboxAccountUnauthorized(account.Uid, account.Token, account.Secret, ref error));
            Assert.Equal(0, error);
            Assert.False(transfer.IsDropboxAccountUnauthorized("", account.Token, account.Secret, ref error));
            Assert.Equal(5, error);
        }

        [Fact]
        public unsafe void DoesCloudWalletExistAddsTheExtensionAndSkipsDeletedWallets() {
            var account = new TestAccount();
            DropboxService.Upload(account.Token, "Home.cwlt", "\n");
            DropboxService.Upload(account.Token, "Old.cwlt", "\n");
            DropboxService.DeleteFile(TestAccount.Email, "Old.cwlt");
            bool exists;

            // The name "Home.txt" still finds Home.cwlt, so a different extension on the input
            // does not stop the lookup.
            Assert.Equal(0, Dropbox2FileTransfer.DoesCloudWalletExist(account.Uid, account.Token, account.Secret, "Home.txt", &exists));
            Assert.True(exists);
            Assert.Equal(0, Dropbox2FileTransfer.DoesCloudWalletExist(account.Uid, account.Token, account.Secret, "Old.cwlt", &exists));
            Assert.False(exists);
            // A wallet that was never uploaded is not an error: the call returns 0 and sets exists
            // to false.
            Assert.Equal(0, Dropbox2FileTransfer.DoesCloudWalletExist(account.Uid, account.Token, account.Secret, "Missing", &exists));
            Assert.False(exists);
        }

        [Fact]
        public void GetUserTokenAndAccountIdTruncatesToTheBufferSizeLessOne() {
            var account = new TestAccount();
            var token = new StringBuilder();
            var accountId = new StringBuilder();

            // With a buffer size of 10, the token is cut to 9 characters; an account id buffer of
            // 100 holds the whole id here.
            Assert.Equal(0, Dropbox2FileTransfer.GetUserTokenAndAccountId(account.Uid, account.Token, account.Secret, token, 10, accountId, 100));
            Assert.Equal(account.Token.Substring(0, 9), token.ToString());
            Assert.Equal(DropboxService.GetAccount(account.Token).accountId, accountId.ToString());
        }

        [Fact]
        public unsafe void GetCloudWalletRevisionFollowsTheContentAndReportsAMissingWallet() {
            var account = new TestAccount();
            DropboxService.Upload(account.Token, "Home.cwlt", "\n");
            int error = -1;
            // Passing "Home" without the extension resolves to Home.cwlt.
            string first = Dropbox2FileTransfer.GetCloudWalletRevision(account.Uid, account.Token, account.Secret, "Home", &error);
            Assert.Equal(0, error);
            DropboxService.Upload(account.Token, "Home.cwlt", "\n\n\nrecord\n");
            Assert.NotEqual(first, Dropbox2FileTransfer.GetCloudWalletRevision(account.Uid, account.Token, account.Secret, "Home", &error));
            Assert.Equal(0, error);

            // A missing wallet gives an empty revision string and error 4.
            Assert.Equal("", Dropbox2FileTransfer.GetCloudWalletRevision(account.Uid, account.Token, account.Secret, "Missing", &error));
            Assert.Equal(4, error);
        }
    }
}
