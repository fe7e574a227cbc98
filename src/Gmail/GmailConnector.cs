/*
 * Gets a Google OAuth 2.0 access token for a connection, looks up the account's email address with
 * it, and builds a base64 XOAUTH2 initial response for mail sign-in. Callers pass GetAccessToken's
 * result to GetEmail, then both values to PrepareInitialResponse. Each call blocks on the Google
 * library's asynchronous methods, and the failures it checks for are rethrown as
 * InvalidOperationException.
 */
using System;
using System.Text;
using System.Threading;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Oauth2.v2;
using Google.Apis.Util;
using Google.Apis.Util.Store;

namespace CB_Email_Ext.Gmail
{
    public static class GmailConnector
    {
        private const string ClientId = "YOUR_CLIENT_ID.apps.googleusercontent.com";
        private const string ClientSecret = "YOUR_CLIENT_SECRET";
        /// <summary>
        /// Full mail scope; the userinfo email scope is also requested so that GetEmail can read
        /// the address from the token.
        /// </summary>
        private const string SmtpMailScope = "https://mail.google.com";

        public static string GetAccessToken(IDataStore dataStore, string connectionId)
        {
            var credentials = new ClientSecrets
                {
                    ClientId = ClientId,
                    ClientSecret = ClientSecret
                };
            string[] scopes = new[] { SmtpMailScope, "https://www.googleapis.com/auth/userinfo.email" };

            // Uses the token stored in dataStore under connectionId, or opens a browser sign-in
            // when none is stored.
            var signInTask = GoogleWebAuthorizationBroker.AuthorizeAsync(credentials, scopes, connectionId, CancellationToken.None, dataStore);

            // Waits at most three minutes; if sign-in faults, Wait throws an AggregateException
            // instead.
            if (!signInTask.Wait(new TimeSpan(hours: 0, minutes: 3, seconds: 0)))
            {
                throw new InvalidOperationException("Failed to sign in, timeout reached.");
            }

            UserCredential credential = signInTask.Result;

            // Refreshes only an expired token, so the returned token can be used at once.
            RefreshToken(credential, force: false);

            return credential.Token.AccessToken;
        }

        private static void RefreshToken(UserCredential credential, bool force)
        {
            if (force || credential.Token.IsExpired(SystemClock.Default))
            {
                GoogleApiException exception = null;
                bool refreshed;

                try
                {
                    refreshed = credential.RefreshTokenAsync(CancellationToken.None).Result;
                }
                catch (GoogleApiException ex)
                {
                    refreshed = false;
                    exception = ex;
                }

                // Reached on a false result or a caught GoogleApiException; exception stays null
                // in the first case.
                if (!refreshed)
                {
                    throw new InvalidOperationException("Unable to refresh OAuth 2.0 token.", exception);
                }
            }
        }

        public static string GetEmail(string accessToken)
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

        public static string PrepareInitialResponse(string email, string accessToken)
        {
            const char Ctrl_A = '\x1';

            string response = $"user={email}{Ctrl_A}auth=Bearer {accessToken}{Ctrl_A}{Ctrl_A}";
            byte[] responseBuffer = Encoding.ASCII.GetBytes(response);

            return Convert.ToBase64String(responseBuffer);
        }
    }
}
