using System.Diagnostics;
using Xunit;

namespace CB_Email_Ext.Tests
{
    public class ProgramTests : IDisposable
    {
        private readonly string infoFile = TempFile();

        public void Dispose()
        {
            File.Delete(infoFile);
        }

        [Fact]
        public void RequestNotTakenEndsWithOneAndNoInfoFile()
        {
            Assert.Equal(1, Run(TempFile()));
            Assert.Equal(1, Run(Request("Method=GetGmailAccessInfo", "Version=2", "UserName=job", "InfoFileName=" + infoFile)));
            Assert.Equal(1, Run(Request("Method=GetGmailAccessInfo", "Version=1", "UserName=job")));
            Assert.False(File.Exists(infoFile));
        }

        private static string Request(params string[] lines)
        {
            string file = TempFile();
            File.WriteAllLines(file, lines);
            return file;
        }

        private static string TempFile()
        {
            return Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.txt");
        }

        // Runs the program as its host does, with the request file's path as the rest of the
        // command line.
        private int Run(string requestFile)
        {
            var start = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "CB_Email_Ext.dll"), requestFile } };

            using var program = Process.Start(start);
            Assert.True(program.WaitForExit(60000));
            return program.ExitCode;
        }
    }
}
