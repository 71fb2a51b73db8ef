// Stand-in for the Dropbox client library (namespace Dropbox2Wrapper), which no registry serves: only
// the members that SyncDotNet calls, working on the stand-in service in DropboxService.cs.
namespace Dropbox2Wrapper {
    using System;
    using System.Collections.Generic;
    using DropboxStub;

    public enum DropboxLoginResult {
        Successful,
        WrongPassword,
        Failed
    }

    public class UserLogin {
        public string Token;
        public string Secret;
    }

    public class AccountInfo {
        public long uid;
        public string accountId;
        public string display_name;
    }

    public class MetaData {
        public string Name;
        public string Extension;
        public bool Is_Deleted;
        public string Rev;
    }

    public class DropboxException : Exception {
        public DropboxException(string message) : base(message) { }
    }

    public class DropboxUnauthorizedException : DropboxException {
        public DropboxUnauthorizedException(string message) : base(message) { }
    }

    public class DropboxFileNotFoundException : DropboxException {
        public DropboxFileNotFoundException(string message) : base(message) { }
    }

    /// <summary>
    /// A client of one account, known by its access token once the login is done.
    /// </summary>
    public class Dropbox2Client {
        private readonly string appKey;
        private string token;
        private readonly string secret;
        private string callbackUrl;
        private string state;

        public Dropbox2Client(string appKey, string appSecret, string userToken, string userSecret) {
            this.appKey = appKey;
            this.token = userToken;
            this.secret = userSecret ?? "";
        }

        /// <summary>
        /// The authorize address, carrying the app key, the callback and a fresh state value.
        /// </summary>
        public string GetTokenAndBuildUrl(string callbackUrl) {
            this.callbackUrl = callbackUrl;
            state = Guid.NewGuid().ToString("N");
            return String.Format("{0}?response_type=token&client_id={1}&redirect_uri={2}&state={3}",
                DropboxService.AuthorizeAddress, Uri.EscapeDataString(appKey), Uri.EscapeDataString(callbackUrl), state);
        }

        /// <summary>
        /// Reads the address that the login ended on; a successful one gives this client its token.
        /// </summary>
        public DropboxLoginResult InterpretLoginResult(string loginResult) {
            if (callbackUrl == null || !loginResult.StartsWith(callbackUrl + "#")) {
                return DropboxLoginResult.Failed;
            }
            Dictionary<string, string> values = DropboxService.ParseParameters(loginResult.Substring(callbackUrl.Length + 1));
            string value;
            if (!values.TryGetValue("state", out value) || value != state) {
                return DropboxLoginResult.Failed;
            }
            if (values.TryGetValue("access_token", out value)) {
                token = value;
                return DropboxLoginResult.Successful;
            }
            return values.TryGetValue("error_description", out value) && value == "wrong_password" ? DropboxLoginResult.WrongPassword : DropboxLoginResult.Failed;
        }

        public UserLogin GetAccessToken() {
            return new UserLogin { Token = token, Secret = secret };
        }

        public AccountInfo AccountInfo() {
            return DropboxService.GetAccount(token);
        }

        public List<MetaData> GetFilesInRootFolder() {
            return DropboxService.ListRootFolder(token);
        }

        public MetaData GetMetaData(string path) {
            return DropboxService.GetMetaData(token, path);
        }
    }
}
