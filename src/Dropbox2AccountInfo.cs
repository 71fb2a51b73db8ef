namespace SyncDotNet {
    using System;

    /// <summary>
    /// Object returned by the VerifyLoginInfo() method of Dropbox2FileTransfer.
    /// </summary>
    public class Dropbox2AccountInfo {
        /// <summary>
        /// Held as ValueType so any numeric id the SDK hands back can be kept without a cast;
        /// callers compare it to the stored Uid rather than reading a number out of it.
        /// </summary>
        internal ValueType uid;
        internal string accountId;
        internal string token;
        internal string secret;
        internal string display_name;

        /// <summary>
        /// Constructs an Dropbox2AccountInfo object from the required parameters.
        /// </summary>
        /// <param name="uid">A number that uniquely identifies this key owner.</param>
        /// <param name="accountId">A string that uniquely identifies this account.</param>
        /// <param name="displayName">The name that should be displayed to app users.</param>
        /// <param name="token">The user's access token.</param>
        /// <param name="secret">The user's access token secret.</param>
        public Dropbox2AccountInfo(ValueType uid, string accountId, String displayName, string token, string secret) {
            // All five values are copied in as given and never changed afterwards, so a null
            // passed here comes back unchanged from the matching getter.
            this.uid = uid;
            this.accountId = accountId;
            this.display_name = displayName;
            this.token = token;
            this.secret = secret;
        }

        /// <summary>
        /// gets a number that uniquely identifies this key owner.
        /// </summary>
        public ValueType Uid {
            get {
                return uid;
            }
        }
        
        /// <summary>
        /// gets a string that uniquely identifies this account
        /// </summary>
        public string AccountId {
            get {
                return accountId;
            }
        }

        /// <summary>
        /// gets a name that should be displayed to the user.
        /// </summary>
        public string DisplayName {
            get {
                return display_name;
            }
        }

        /// <summary>
        /// gets a users's access token.
        /// </summary>
        public string Token {
            // Together with Secret, this is the pair that SelectDropboxClient compares against the
            // shared client, so it should be stored exactly as returned.
            get {
                return token;
            }
        }

        /// <summary>
        /// gets the user's access token secret.
        /// </summary>
        public string Secret {
            get {
                return secret;
            }
        }
    }
}
