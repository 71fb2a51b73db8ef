// Stand-in for Dropbox's servers and website, which can't be reached here. It keeps its state in
// plain files under DROPBOX_STUB_ROOT (default: dropbox-stub in the temp folder): accounts/<e-mail>,
// tokens/<token> (the e-mail it was issued to), files/<uid>/<name> and deleted/<uid>/<name>.
namespace DropboxStub {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using Dropbox2Wrapper;

    /// <summary>
    /// The stand-in service: what the client's calls need, and what a person does on the website.
    /// </summary>
    public static class DropboxService {
        public const string AuthorizeAddress = "https://www.dropbox.com/oauth2/authorize";
        private static readonly Random random = new Random();

        private static string Folder(params string[] names) {
            string root = Environment.GetEnvironmentVariable("DROPBOX_STUB_ROOT");
            if (String.IsNullOrEmpty(root)) {
                root = Path.Combine(Path.GetTempPath(), "dropbox-stub");
            }
            string folder = Path.Combine(root, Path.Combine(names));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // =================================================
        //                   Website
        // =================================================

        /// <summary>
        /// Makes an account with a new numeric uid and account id.
        /// </summary>
        public static void CreateAccount(string email, string password, string displayName) {
            long uid;
            lock (random) {
                uid = random.Next(1, Int32.MaxValue);
            }
            File.WriteAllLines(Path.Combine(Folder("accounts"), email), new[] { password, uid.ToString(), "dbid:" + NewId(), displayName });
        }

        /// <summary>
        /// The login page: returns the address the browser ends on, the callback named in the
        /// authorize address with a new access token, or with an error for a wrong password.
        /// </summary>
        public static string SignIn(string authorizeAddress, string email, string password) {
            Dictionary<string, string> query = ParseParameters(authorizeAddress.Substring(authorizeAddress.IndexOf('?') + 1));
            string[] account = ReadAccount(email);
            if (account == null || account[0] != password) {
                return String.Format("{0}#error=access_denied&error_description=wrong_password&state={1}", query["redirect_uri"], query["state"]);
            }
            string token = NewId();
            File.WriteAllText(Path.Combine(Folder("tokens"), token), email);
            return String.Format("{0}#access_token={1}&token_type=bearer&uid={2}&account_id={3}&state={4}",
                query["redirect_uri"], token, account[1], Uri.EscapeDataString(account[2]), query["state"]);
        }

        /// <summary>
        /// Deletes a file of the account; the service remembers it as deleted.
        /// </summary>
        public static void DeleteFile(string email, string path) {
            string uid = ReadAccount(email)[1];
            string deleted = Path.Combine(Folder("deleted", uid), FileName(path));
            File.Delete(deleted);
            File.Move(Path.Combine(Folder("files", uid), FileName(path)), deleted);
        }

        // =================================================
        //                   API
        // =================================================

        /// <summary>
        /// The token's account: uid, account id and display name.
        /// </summary>
        public static AccountInfo GetAccount(string token) {
            string[] account = AccountForToken(token);
            return new AccountInfo { uid = Int64.Parse(account[1]), accountId = account[2], display_name = account[3] };
        }

        /// <summary>
        /// The files in the root folder of the token's account, deleted ones included.
        /// </summary>
        public static List<MetaData> ListRootFolder(string token) {
            string uid = AccountForToken(token)[1];
            return Directory.GetFiles(Folder("files", uid)).Select(file => MetaDataOf(file, false))
                .Concat(Directory.GetFiles(Folder("deleted", uid)).Select(file => MetaDataOf(file, true))).ToList();
        }

        public static MetaData GetMetaData(string token, string path) {
            string uid = AccountForToken(token)[1];
            string file = Path.Combine(Folder("files", uid), FileName(path));
            string deleted = Path.Combine(Folder("deleted", uid), FileName(path));
            if (File.Exists(file)) {
                return MetaDataOf(file, false);
            }
            if (File.Exists(deleted)) {
                return MetaDataOf(deleted, true);
            }
            throw new DropboxFileNotFoundException(path);
        }

        public static string Download(string token, string path) {
            string file = Path.Combine(Folder("files", AccountForToken(token)[1]), FileName(path));
            if (!File.Exists(file)) {
                throw new DropboxFileNotFoundException(path);
            }
            return File.ReadAllText(file);
        }

        public static void Upload(string token, string path, string content) {
            string uid = AccountForToken(token)[1];
            File.WriteAllText(Path.Combine(Folder("files", uid), FileName(path)), content);
            File.Delete(Path.Combine(Folder("deleted", uid), FileName(path)));
        }

        // =================================================
        //                   Private Methods
        // =================================================

        /// <summary>
        /// Reads the name=value pairs of an address's query or fragment.
        /// </summary>
        internal static Dictionary<string, string> ParseParameters(string parameters) {
            return parameters.Split('&').Select(pair => pair.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "");
        }

        private static string[] ReadAccount(string email) {
            string file = Path.Combine(Folder("accounts"), email);
            return File.Exists(file) ? File.ReadAllLines(file) : null;
        }

        private static string[] AccountForToken(string token) {
            string file = String.IsNullOrEmpty(token) ? null : Path.Combine(Folder("tokens"), Path.GetFileName(token));
            if (file == null || !File.Exists(file)) {
                throw new DropboxUnauthorizedException("invalid_access_token");
            }
            return ReadAccount(File.ReadAllText(file));
        }

        private static string FileName(string path) {
            return path.TrimStart('/');
        }

        /// <summary>
        /// The revision is the content's hash, so it changes whenever the content does.
        /// </summary>
        private static MetaData MetaDataOf(string file, bool deleted) {
            using (var sha1 = SHA1.Create()) {
                string rev = BitConverter.ToString(sha1.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
                return new MetaData { Name = Path.GetFileName(file), Extension = Path.GetExtension(file), Is_Deleted = deleted, Rev = rev.Substring(0, 16) };
            }
        }

        private static string NewId() {
            return Guid.NewGuid().ToString("N");
        }
    }
}
