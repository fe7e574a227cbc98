/*
 * Runs the built program end to end against the sign-in stub. The fixture picks a free loopback
 * port, starts the stub on it and waits for its CA file, and one stub serves every test of the
 * class. Each test writes a request file, runs the program's DLL as a child process with the
 * proxy, the CA file, the browser folder and SIGN_IN_AS in its environment, then checks the exit
 * code, the info file and the token file kept under the test's own address. Tests that need a
 * stored token first call SignIn to make one.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace CB_Email_Ext.Tests
{
    /// <summary>
    /// Starts the stand-in for Google's sign-in servers on a free port, and ends it.
    /// </summary>
    public sealed class SignInServer : IDisposable
    {
        public readonly string Proxy;
        public readonly string BrowserFolder;
        public readonly string CaFile = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.pem");
        private readonly Process stub;

        public SignInServer()
        {
            // Port 0 lets the system pick a free port, which is read back and released so the stub
            // can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Proxy = $"http://127.0.0.1:{port}";
            string root = AppContext.BaseDirectory;
            // Walks up from the output folder to the first one holding stubs; TrimEnd is needed
            // because BaseDirectory ends in a slash, so /repo/tests/X/bin/ becomes
            // /repo/tests/X/bin and then /repo/tests/X.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            BrowserFolder = Path.Combine(root, "stubs", "bin");
            // The arguments match the stub's args[0] and args[1]: port, then CA path.
            stub = Process.Start("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "GoogleSignIn.dll"), port.ToString(), CaFile });

            // The stub writes the CA file only after its listener has started, and by a move, so
            // once the file exists the port accepts connections and the file is complete; a stub
            // that dies also ends the wait.
            while (!File.Exists(CaFile) && !stub.HasExited)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            stub.Kill();
            File.Delete(CaFile);
        }
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so each one gets a fresh address and files while
    /// sharing one stub.
    /// </summary>
    public class ProgramTests : IClassFixture<SignInServer>, IDisposable
    {
        private const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        private readonly SignInServer server;
        private readonly string address = $"{Guid.NewGuid():N}@example.com";
        private readonly string infoFile = TempFile();
        private readonly string requestFile = TempFile();

        public ProgramTests(SignInServer server)
        {
            this.server = server;
        }

        public void Dispose()
        {
            File.Delete(TokenFile);
            File.Delete(infoFile);
            File.Delete(requestFile);
        }

        private string TokenFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"DorreNia\Express\ExportConnectors", "Gmail", "Tokens", $"User_{address}.CBTokens");

        [Fact]
        public void RequestNotTakenEndsWithOneAndNoInfoFile()
        {
            // The person at the browser would sign in, so only the request's check stands between.
            Assert.Equal(1, Run(TempFile(), address));
            Assert.Equal(1, Run(Request("Method=GetGmailAccessInfo", "Version=2", "UserName=job", "InfoFileName=" + infoFile), address));
            Assert.Equal(1, Run(Request("Method=GetGmailAccessInfo", "Version=1", "UserName=job"), address));
            Assert.False(File.Exists(infoFile));
        }

        [Fact]
        public void SignInWritesInfoFileAndKeepsTokenUnderAddress()
        {
            string token = SignIn();

            // The third line is the XOAUTH2 string: base64 of user=, the address, 0x01,
            // auth=Bearer and the token, then two 0x01 bytes.
            string response = Convert.ToBase64String(Encoding.ASCII.GetBytes($"user={address}\u0001auth=Bearer {token}\u0001\u0001"));
            Assert.Equal(new[] { token, address, response }, File.ReadAllLines(infoFile));
            Assert.Equal(token, StoredToken()["access_token"].ToString());
            Assert.Equal(OwnerOnly, File.GetUnixFileMode(TokenFile));
        }

        [Fact]
        public void StoredTokenIsUsedWithoutSignIn()
        {
            string token = SignIn();

            // With no one to sign in, the browser would decline, as DeclinedSignInEndsWithOne
            // shows, so exit 0 means the stored token was used.
            Assert.Equal(0, Run(Request(address), null));
            Assert.Equal(token, File.ReadAllLines(infoFile)[0]);
        }

        [Fact]
        public void StaleTokenIsRefreshedAndStored()
        {
            string token = SignIn();
            JsonNode stored = StoredToken();
            // A day-old token is stale, so the program must use its refresh token, which the stub
            // still holds.
            stored["Issued"] = DateTime.Now.AddDays(-1);
            stored["IssuedUtc"] = DateTime.UtcNow.AddDays(-1);
            File.WriteAllText(TokenFile, stored.ToJsonString());
            // As a token stored before the file was kept to its owner.
            File.SetUnixFileMode(TokenFile, OwnerOnly | UnixFileMode.GroupRead | UnixFileMode.OtherRead);

            Assert.Equal(0, Run(Request(address), null));
            string refreshed = File.ReadAllLines(infoFile)[0];
            Assert.NotEqual(token, refreshed);
            Assert.Equal(refreshed, StoredToken()["access_token"].ToString());
            Assert.Equal(OwnerOnly, File.GetUnixFileMode(TokenFile));
        }

        [Fact]
        public void DeclinedSignInEndsWithOne()
        {
            Assert.Equal(1, Run(Request(address), null));
            Assert.False(File.Exists(infoFile));
        }

        // Signs in as this test's address under a job's name, and gives the access token.
        private string SignIn()
        {
            // The user name is no address, so the token can only be stored under the address
            // signed in with.
            Assert.Equal(0, Run(Request("Monthly report"), address));
            return File.ReadAllLines(infoFile)[0];
        }

        private JsonNode StoredToken()
        {
            return JsonNode.Parse(File.ReadAllText(TokenFile));
        }

        private string Request(string userName)
        {
            return Request("Method=GetGmailAccessInfo", "Version=1", "UserName=" + userName, "InfoFileName=" + infoFile);
        }

        /// <summary>
        /// Both overloads write the same requestFile, so each call replaces the last request.
        /// </summary>
        private string Request(params string[] lines)
        {
            File.WriteAllLines(requestFile, lines);
            return requestFile;
        }

        private static string TempFile()
        {
            return Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.txt");
        }

        // Runs the program as its host does, with the request file's path as the rest of the
        // command line, against the stand-ins; the person at the browser signs in as signInAs.
        private int Run(string requestFile, string signInAs)
        {
            var start = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "CB_Email_Ext.dll"), requestFile } };
            // Colon-separated, so the browser folder is searched before the inherited PATH.
            start.Environment["PATH"] = server.BrowserFolder + ":" + start.Environment["PATH"];
            start.Environment["HTTPS_PROXY"] = server.Proxy;
            start.Environment["SSL_CERT_FILE"] = server.CaFile;
            start.Environment["SIGN_IN_AS"] = signInAs;

            using var program = Process.Start(start);
            // A run longer than 60 seconds fails the test.
            Assert.True(program.WaitForExit(60000));
            return program.ExitCode;
        }
    }
}
