using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Google;
using Google.Apis.Oauth2.v2;
using Google.Apis.Util.Store;
using Newtonsoft.Json;
using IOPath = System.IO.Path;

namespace CB_Email_Ext.Gmail
{
    /// <summary>
    /// Keeps each account's token JSON in its own file. Clear and Delete do nothing, so nothing
    /// here removes a file.
    /// </summary>
    public class GmailDataStore : IDataStore
    {
        public Task ClearAsync()
        {
            return Task.Delay(0);
        }

        public Task DeleteAsync<T>(string key)
        {
            return Task.Delay(0);
        }

        public Task<T> GetAsync<T>(string key)
        {
            var taskCompletionSource = new TaskCompletionSource<T>();

            key = key ?? string.Empty;

            string json = UserInfo(key);

            // A missing or unreadable file gives default(T), which the broker treats as no stored
            // token.
            taskCompletionSource.SetResult(string.IsNullOrEmpty(json) ? default (T) : JsonConvert.DeserializeObject<T>(json));

            return taskCompletionSource.Task;
        }

        public Task StoreAsync<T>(string key, T value)
        {
            const string AccessTokenKeyName = "access_token";

            string json = JsonConvert.SerializeObject(value);
            var info = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            // The file is named by the account address looked up from the access token, not by
            // key. So GetAsync finds it only when asked with that address. The value must
            // serialize to a flat string map with an access_token entry.
            string userName = GetEmail(info[AccessTokenKeyName]);

            SaveUserInfo(userName, json);

            return Task.Delay(0);
        }

        private static string GetEmail(string accessToken)
        {
            try
            {
                var oauth2Service = new Oauth2Service(new Google.Apis.Services.BaseClientService.Initializer());
                var request = oauth2Service.Tokeninfo();

                request.AccessToken = accessToken;

                var info = request.Execute();

                return info.Email;
            }
            catch (GoogleApiException ex)
            {
                throw new InvalidOperationException("Unable to extract email address from access token.", ex);
            }
        }

        private string UserInfo(string userName)
        {
            try
            {
                return File.ReadAllText(TokensFile(userName), Encoding.UTF8);
            }
            catch (Exception )
            {
            }

            return null;
        }

        private void SaveUserInfo(string userName, string json)
        {
            // Every user of the machine shares the tokens folder, so only the file's owner may read
            // or write it: a new file is made so, and one stored before is set so when it is written.
            const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };

            if (!OperatingSystem.IsWindows())
            {
                options.UnixCreateMode = OwnerOnly;
            }

            using (var stream = new FileStream(TokensFile(userName), options))
            using (var writer = new StreamWriter(stream, Encoding.UTF8))
            {
                if (!OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(stream.SafeFileHandle, OwnerOnly);
                }

                writer.Write(json);
            }
        }

        private string TokensFile(string userName)
        {
            string tokensFolder = IOPath.Combine(
                IOPath.Combine(
                    IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"DorreNia\Express\ExportConnectors"), @"Gmail"), "Tokens");

            Directory.CreateDirectory(tokensFolder);

            // Each invalid path character becomes "&#x", its hex code and ";". For example, "a|b"
            // gives "User_a&#x7c;b.CBTokens".
            string safeUser = IOPath.GetInvalidPathChars().Aggregate(userName, (current, ch) => current.Replace(ch.ToString(), string.Format("&#x{0:x2};", (int)ch)));

            return IOPath.Combine(tokensFolder, $@"User_{safeUser}.CBTokens");
        }
    }
}
