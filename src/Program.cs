/*
 * Reads a request file named on the command line. If it asks for Gmail access info, signs the
 * named user in and writes the access token, email address and XOAUTH2 response to the requested
 * file. Returns 0 on success and 1 otherwise.
 */
using System;
using System.IO;
using CB_Email_Ext.Gmail;

namespace CB_Email_Ext
{
    internal static class Program
    {
        [STAThread]
        private static int Main()
        {
            try
            {
                string commandLine = Environment.CommandLine;

                // Skips the quoted program path: for "a.exe" r.txt the closing quote is at 5 in
                // the tail, so Substring(7) keeps " r.txt", which is trimmed below.
                if ('"' == commandLine[0])
                {
                    commandLine = commandLine.Substring(2 + commandLine.Substring(1).IndexOf('"'));
                }
                else
                {
                    // When the path is unquoted, the text after the first space is the request
                    // path; with no space the whole line stays.
                    int commandLineSpace = commandLine.IndexOf(' ');

                    if (-1 != commandLineSpace)
                    {
                        commandLine = commandLine.Substring(1 + commandLineSpace);
                    }
                }

                string[] lines = File.ReadAllLines(commandLine.Trim());

                // The file must have exactly four lines: Method=GetGmailAccessInfo, Version=1,
                // then UserName= and InfoFileName= entries.
                if ((2 <= lines.Length) && ("Method=GetGmailAccessInfo" == lines[0]) && (4 == lines.Length) && ("Version=1" == lines[1]))
                {
                    return GetGmailAccessInfo(Argument(lines, 2, "UserName"), Argument(lines, 3, "InfoFileName"));
                }
            }
            catch (Exception)
            {
            }

            return BadArguments;
        }

        /// <summary>
        /// Returns the text after name=, so UserName=bob gives bob; any other line throws, and Main
        /// turns that into 1.
        /// </summary>
        private static string Argument(string[] arguments, int argumentNumber, string argumentName)
        {
            if ((argumentNumber < arguments.Length) && (arguments[argumentNumber].StartsWith(argumentName + "=")))
            {
                return arguments[argumentNumber].Substring(argumentName.Length + 1);
            }

            throw new Exception();
        }

        private static int GetGmailAccessInfo(string userName, string infoFileName)
        {
            string accessToken = GmailConnector.GetAccessToken(new GmailDataStore(), userName);

            if (string.IsNullOrEmpty(accessToken))
            {
                return FailedResult;
            }

            string email = GmailConnector.GetEmail(accessToken);
            string response = GmailConnector.PrepareInitialResponse(email, accessToken);

            // Writes three lines to the file in this order: token, email, response.
            File.WriteAllLines(infoFileName, new string[] { accessToken, email, response });

            return OkResult;
        }

        private const int OkResult = 0;
        private const int BadArguments = 1;
        private const int FailedResult = 1;
    }
}
