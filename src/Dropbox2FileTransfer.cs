namespace SyncDotNet {
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Dropbox2Wrapper;
    using System.IO;
    using System.Windows.Forms;

    /// <summary>
    /// Shows the login page at tokenUrl and returns the address that the login ended on, or null
    /// when the user closed the prompt.
    /// </summary>
    public delegate string Dropbox2LoginPrompt(string tokenUrl, string callbackUrl);

    /// <summary>
    /// <para>This class provides a programming interface for working with Dropbox cloud storage.</para>
    /// <para>It contains all the low-level functionality needed to perform cloud wallet syncing with Dropbox.</para>
    /// <para>This class is preparation for syncing with Dropbox, and requires additional code written in eWallet to
    /// handle apspects of setting up the soncing with Dropbox and keeping it updated.</para>
    /// </summary>
    public class Dropbox2FileTransfer {
        private const int ERROR_NONE = 0;
        private const int ERROR_USER_ABORT = 1;
        private const int ERROR_USER_SESSION_UNAUTHORIZED = 2;
        private const int ERROR_DROPBOX_SESSION = 3;
        private const int ERROR_CANT_OPEN_WALLET = 4;
        private const int ERROR_INVALID_ARGUMENTS = 5;
        private const int ERROR_INITIALIZATION_FAILURE = 6;

        /// <summary>
        /// Client shared by all operations that work with an existing session.
        /// </summary>
        private static Dropbox2Client dropboxClient;

        /// <summary>
        /// Url used by the LoginPrompt if it needs to authenticate this application to connect
        /// to Dropbox.
        /// <para>This value is provided by Dropbox for 2.x SDK.</para>
        /// </summary>

        public String dropboxLoginCallbackUrl = "db-YOUR_APP_KEY://2/token";
        
        
        /// <summary>
        /// Constructs a Dropbox2FileTransfer object and does nothing else.
        /// </summary>
        public Dropbox2FileTransfer() {
        }

        // =================================================
        //                   Public Methods
        // =================================================

        /// <summary>
        /// <para>Verifies that the login information is valid. In so doing, creates a session
        /// that can be used for Dropbox POST and API calls. If the login info is not valid, user
        /// is prompted to enter login information.</para>
        /// <para>Use this method to correct expired login information. This method should also be
        /// used to create a Dropbox client and verify login information when a new key owner is created.</para>
        /// <para>If the returned object is not null, be sure and examine the Uid value. This value should
        /// be stored and checked every time a Dropbox2AccountInfo object is returned.</para>
        /// </summary>
        /// <param name="userToken">User access key for a previous session, null for new connections.</param>
        /// <param name="userSecret">User secret key for a previous session, null for new connections.</param>
        /// <param name="dropboxLoginPrompt">Callback delegate for getting login information from the user.</param>
        /// <param name="error">Returns error information.</param>
        /// <returns>null if error is not zero. Otherwise a non-null object.</returns>
        public Dropbox2AccountInfo VerifyLoginInfo(string userToken, string userSecret, Dropbox2LoginPrompt dropboxLoginPrompt, ref int error) {
            Dropbox2Client dropboxClient = null;

            string tokenUrl = null;
            string loginResult = null;
            DropboxLoginResult loginStatus;
            UserLogin userLogin = null;
            AccountInfo accountInfo = null;

            Dropbox2AccountInfo dropbox2AccountInfo = null;

            // A local client that shadows the static one, so a login never replaces the shared
            // client used by the other calls.
            dropboxClient = new Dropbox2Client(publicAppKey, secretAppKey, userToken, userSecret);
            if (dropboxClient == null) {
                error = ERROR_INVALID_ARGUMENTS;
                return null;
            }

            try {
                // Stored credentials that Dropbox still accepts are used without showing the prompt.
                if (!String.IsNullOrEmpty(userToken)) {
                    try {
                        accountInfo = dropboxClient.AccountInfo();
                        userLogin = dropboxClient.GetAccessToken();
                        error = ERROR_NONE;
                        return new Dropbox2AccountInfo(accountInfo.uid, accountInfo.accountId, accountInfo.display_name, userLogin.Token, userLogin.Secret);
                    } catch (DropboxUnauthorizedException) {
                    }
                }

                // On a new client we have to get the tokenUrl and open it in a webview.
                tokenUrl = dropboxClient.GetTokenAndBuildUrl(dropboxLoginCallbackUrl);
                // A null result means the user closed the prompt; anything else is handed to the
                // wrapper to decide whether the login succeeded.
                loginResult = dropboxLoginPrompt(tokenUrl, dropboxLoginCallbackUrl);
                if (loginResult == null) {
                    error = ERROR_USER_ABORT;
                    dropboxClient = null;
                    return null;
                }
                loginStatus = dropboxClient.InterpretLoginResult(loginResult);
                if (loginStatus != DropboxLoginResult.Successful) {
                    // Only a wrong password maps to the unauthorized code; every other failed
                    // login result counts as an initialization failure.
                    error = (loginStatus == DropboxLoginResult.WrongPassword) ? ERROR_USER_SESSION_UNAUTHORIZED : ERROR_INITIALIZATION_FAILURE;
                    dropboxClient = null;
                    return null;
                }

                userLogin = dropboxClient.GetAccessToken();
                accountInfo = dropboxClient.AccountInfo();
                // The token and secret come from the completed login, not from the arguments, so a
                // new connection may pass null for both.
                dropbox2AccountInfo = new Dropbox2AccountInfo(accountInfo.uid, accountInfo.accountId, accountInfo.display_name, userLogin.Token, userLogin.Secret);
            } catch (DropboxException) {
                error = ERROR_DROPBOX_SESSION;
                return null;
            }

            error = ERROR_NONE;
            return dropbox2AccountInfo;
        }


        /// <summary>
        /// <para>Gets the names of the cloud wallets in the root folder of the Dropbox account.</para>
        /// </summary>
        /// <param name="dropboxUid">The Dropbox UID associated with this account.</param>
        /// <param name="userToken">User access key for a previous session, empty for new connections.</param>
        /// <param name="userSecret">User access secret for a previous session, empty for new connections.</param>
        /// <param name="error">error code.</param>
        /// <returns></returns>
        public List<string> GetDropboxCloudWallets(string dropboxUid, string userToken, string userSecret, ref int error) {
            var cloudWalletNames = new List<string>();
            List<MetaData> rootMetaData = null;

            // On failure the list comes back empty, never null, so callers must check error to
            // tell "no wallets" apart from "could not list".
            int e = SelectDropboxClient(dropboxUid, userToken, userSecret);
            if (e != ERROR_NONE) {
                error = e;
                return cloudWalletNames;
            }

            try {
                rootMetaData = dropboxClient.GetFilesInRootFolder();

                foreach (MetaData md in rootMetaData) {
                    // Deleted entries can still be listed, so they are skipped to keep removed
                    // wallets out of the result.
                    if (md.Is_Deleted) {
                        continue;
                    }
                    // The comparison is ordinal and case-sensitive, so a name ending in ".CWLT" is
                    // not counted as a wallet.
                    if(!String.IsNullOrEmpty(md.Extension) && md.Extension.Equals(".cwlt")) {
                        cloudWalletNames.Add(md.Name);
                    }
                }

                error = ERROR_NONE;
                return cloudWalletNames;

            } catch (DropboxUnauthorizedException) {
                error = ERROR_USER_SESSION_UNAUTHORIZED;
                return cloudWalletNames;
            } catch (DropboxException) {
                error = ERROR_DROPBOX_SESSION;
                return cloudWalletNames;
            }
        }

        /// <summary>
        /// Checks to see if the current client is valid for the specified accountId and its
        /// current userToken and userSecret. May perform operations with the Dropbox website
        /// which takes processing time to complete.
        /// </summary>
        /// <param name="dropboxUid">The Dropbox UID associated with this account.</param>
        /// <param name="userToken">User access key for a previous session, empty for new connections.</param>
        /// <param name="userSecret">User access secret for a previous session, empty for new connections.</param>
        /// <param name="error">error code.</param>
        /// <returns></returns>
        public bool IsDropboxAccountUnauthorized(string dropboxUid, string userToken, string userSecret, ref int error) {
            int returnedError = SelectDropboxClient(dropboxUid, userToken, userSecret);
            error = returnedError;
            // An unauthorized session is reported through the return value and clears error to
            // zero; every other code, including success, returns false with error left set.
            if (returnedError == ERROR_USER_SESSION_UNAUTHORIZED) {
                error = ERROR_NONE;
                return true;
            } else {
                return false;
            }
        }

        // =================================================
        //                  Internal Methods
        // =================================================

        /// <summary>
        /// Checks whether a cloud wallet with the given name exists and is not deleted.
        /// </summary>
        internal static unsafe int DoesCloudWalletExist(string dropboxUid, string userToken, string userSecret, string cloudWalletName, bool* exists) {
            MetaData metaData = null;

            *exists = false;
            int e = SelectDropboxClient(dropboxUid, userToken, userSecret);
            if (e != ERROR_NONE) {
                return e;
            }

            try {
                // A name without ".cwlt" has any other extension replaced, so "a.txt" is looked up
                // as "/a.cwlt".
                if (!cloudWalletName.EndsWith(".cwlt")) {
                    cloudWalletName = Path.ChangeExtension(cloudWalletName, "cwlt");
                }
                string path = cloudWalletName.StartsWith("/") ? cloudWalletName : String.Format("/{0}", cloudWalletName);
                metaData = dropboxClient.GetMetaData(path);
                if (!metaData.Is_Deleted) {
                    *exists = true;
                }
                return ERROR_NONE;
            } catch (DropboxUnauthorizedException) {
                return ERROR_USER_SESSION_UNAUTHORIZED;
            } catch (DropboxFileNotFoundException) {
                return ERROR_NONE;
            } catch (DropboxException) {
                return ERROR_DROPBOX_SESSION;
            }
        }

        /// <summary>
        /// Copies the current access token and the account id into the supplied buffers,
        /// truncated to the buffer sizes.
        /// </summary>
        internal static int GetUserTokenAndAccountId(string dropboxUid, string userToken, string userSecret, StringBuilder tokenBuffer, int tokenBufferSize, StringBuilder accountIdBuffer, int accountIdBufferSize) {
            AccountInfo accountInfo = null;

            int error = SelectDropboxClient(dropboxUid, userToken, userSecret);
            // Nothing is written to either buffer unless a client is selected; the token buffer
            // must be non-null before the account id is even fetched.
            if (error == ERROR_NONE && tokenBuffer != null) {
                UserLogin userLogin = dropboxClient.GetAccessToken();
                tokenBuffer.Clear();
                // At most size - 1 characters are copied, leaving room for a terminator; with a
                // size of 10, a 40-character token becomes its first 9 characters.
                if (userLogin.Token.Length >= tokenBufferSize) {
                    tokenBuffer.Append(userLogin.Token.Substring(0, tokenBufferSize - 1));
                } else {
                    tokenBuffer.Append(userLogin.Token);
                }

                try {
                    accountInfo = dropboxClient.AccountInfo();
                } catch (DropboxUnauthorizedException) {
                    error = ERROR_USER_SESSION_UNAUTHORIZED;
                } catch (DropboxException) {
                    error = ERROR_DROPBOX_SESSION;
                }

                if (error == ERROR_NONE && accountIdBuffer != null) {
                    accountIdBuffer.Clear();
                    if (accountInfo.accountId.Length >= accountIdBufferSize) {
                        accountIdBuffer.Append(accountInfo.accountId.Substring(0, accountIdBufferSize - 1));
                    } else {
                        accountIdBuffer.Append(accountInfo.accountId);
                    }
                }
            }
            return error;
        }

        /// <summary>
        /// Gets the revision of the named cloud wallet, or an empty string if it can't be read.
        /// </summary>
        internal static unsafe string GetCloudWalletRevision(string dropboxUid, string userToken, string userSecret, string cloudWalletName, int* error) {
            MetaData metaData = null;
            string path = null;

            int e = SelectDropboxClient(dropboxUid, userToken, userSecret);
            if (e != ERROR_NONE) {
                *error = e;
                return String.Empty;
            }

            try {
                if (!cloudWalletName.EndsWith(".cwlt")) {
                    cloudWalletName = Path.ChangeExtension(cloudWalletName, "cwlt");
                }
                path = cloudWalletName.StartsWith("/") ? cloudWalletName : String.Format("/{0}", cloudWalletName);
                metaData = dropboxClient.GetMetaData(path);
                if (!metaData.Is_Deleted) {
                    *error = ERROR_NONE;
                    return metaData.Rev;
                }
            } catch (DropboxUnauthorizedException) {
                *error = ERROR_USER_SESSION_UNAUTHORIZED;
                return String.Empty;
            } catch (DropboxFileNotFoundException) {
                *error = ERROR_CANT_OPEN_WALLET;
                return String.Empty;
            } catch (DropboxException) {
                *error = ERROR_DROPBOX_SESSION;
                return String.Empty;
            }

            *error = ERROR_CANT_OPEN_WALLET;
            return String.Empty;
        }

        // =================================================
        //                  Private Methods
        // =================================================

        /// <summary>
        /// Makes sure the shared client belongs to the given token and secret, creating
        /// a new client and checking it with Dropbox when it does not.
        /// </summary>
        private static int SelectDropboxClient(string dropboxUid, string userToken, string userSecret) {
            UserLogin userLogin = null;
            IDisposable disposable;
            int error;

            // A secret is not checked here, only the uid and the token; an empty secret still
            // reaches the comparison and the new client.
            if (String.IsNullOrEmpty(dropboxUid) || String.IsNullOrEmpty(userToken)) {
                return ERROR_INVALID_ARGUMENTS;
            }

            // The shared client is reused only if its current token and secret match both
            // arguments; any mismatch or failure disposes it so that a client for another account
            // is never used.
            if (dropboxClient != null) {
                try {
                    userLogin = dropboxClient.GetAccessToken();
                    if (userLogin.Token.Equals(userToken) && userLogin.Secret.Equals(userSecret)) {
                        return ERROR_NONE;
                    }
                    disposable = dropboxClient as IDisposable;
                    if (disposable != null) {
                        disposable.Dispose();
                    }
                    dropboxClient = null;
                } catch (DropboxException) {
                    if (dropboxClient != null) {
                        disposable = dropboxClient as IDisposable;
                        if (disposable != null) {
                            disposable.Dispose();
                        }
                        dropboxClient = null;
                    }
                }
            }

            dropboxClient = new Dropbox2Client(publicAppKey, secretAppKey, userToken, userSecret);
            if (dropboxClient == null) {
                return ERROR_INITIALIZATION_FAILURE;
            }

            error = ERROR_NONE;
            try {
                // A throwaway account request proves the new credentials before the client is
                // kept; on failure the static is cleared, so the next call builds a fresh client.
                dropboxClient.AccountInfo();
            } catch (DropboxUnauthorizedException) {
                error = ERROR_USER_SESSION_UNAUTHORIZED;
            } catch (DropboxException) {
                error = ERROR_DROPBOX_SESSION;
            }
            if (error != ERROR_NONE) {
                disposable = dropboxClient as IDisposable;
                if (disposable != null) {
                    disposable.Dispose();
                }
                dropboxClient = null;
            }
            return error;
        }

        /// <summary>
        /// These keys are shared by every client this class creates, including the local one in
        /// VerifyLoginInfo.
        /// </summary>
        private static string publicAppKey = "YOUR_APP_KEY";
        private static string secretAppKey = "YOUR_APP_SECRET";
    }
}
