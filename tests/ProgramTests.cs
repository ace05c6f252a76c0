/*
 * Tests start the built program under Mono as a separate process and check its console output and
 * the files it leaves in a new temporary folder. Run sets up each launch: it puts stubs/ ahead of
 * the existing PATH so programs there are found first, points ADB_PHONE at the phone folder, and
 * answers the prompts. The download test starts a local server and waits until it accepts
 * connections before calling Run.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace First_time_config.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// With BaseDirectory at repo/tests/bin/Debug/net8.0/, the four ".." steps remove net8.0,
        /// Debug, bin and tests, so Root is repo.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        /// <summary>
        /// The name of the test build's configuration folder is reused, so a Debug test run loads
        /// src/bin/Debug/net48/First_time_config.exe.
        /// </summary>
        static readonly string Exe = Path.Combine(Root, "src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48/First_time_config.exe");

        // Runs the program under Mono in a new folder, stubs/ first on PATH, pressing Enter at each
        // prompt; the phone (the folder phone/ there) is unplugged when a line starting with unplugAt shows.
        static (string Output, string Folder) Run(bool testFile = true, bool phone = true, string? unplugAt = null, string? proxy = null)
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var phoneFolder = Path.Combine(folder, "phone");
            if (testFile) File.WriteAllText(Path.Combine(folder, "delete_me.png"), "test file");
            if (phone) Directory.CreateDirectory(phoneFolder);
            var start = new ProcessStartInfo("mono", Exe) { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + start.Environment["PATH"];
            start.Environment["ADB_PHONE"] = phoneFolder;
            if (proxy != null) start.Environment["http_proxy"] = proxy;
            using var process = Process.Start(start)!;
            // Standard error is drained in the background while standard output is read line by
            // line, so a full pipe cannot stall the child.
            var errors = process.StandardError.ReadToEndAsync();
            var output = new StringBuilder();
            for (string? line; (line = process.StandardOutput.ReadLine()) != null;)
            {
                output.AppendLine(line);
                // The folder is renamed before Enter is sent, so the step that follows this line
                // finds no phone at the ADB_PHONE path.
                if (unplugAt != null && line.StartsWith(unplugAt)) Directory.Move(phoneFolder, phoneFolder + "-unplugged");
                // Every other output line gets one Enter; this progress line gets none.
                if (line == "Detecting Device...") continue;
                // Writing fails once the program has exited or closed its input; the error is
                // ignored so reading goes on to the end of the output.
                try { process.StandardInput.WriteLine(); } catch (IOException) { }
            }
            process.WaitForExit();
            // Error text is appended after the normal output, so the assertions search both.
            return (output + errors.Result, folder);
        }

        [Fact]
        public void WholeRunPushesTheTestFileAndStartsTheMainTool()
        {
            var (output, folder) = Run();
            Assert.Equal("test file", File.ReadAllText(Path.Combine(folder, "phone/sdcard/delete_me.png")));
            Assert.True(File.Exists(Path.Combine(folder, "invalid.txt")));
            Assert.Contains("Main tool started in " + folder, output);
        }

        [Fact]
        public void NoPhoneIsNotDetected()
        {
            var (output, folder) = Run(phone: false);
            Assert.Contains("I can't detect your device.", output);
            Assert.False(Directory.Exists(Path.Combine(folder, "phone")));
        }

        [Fact]
        public void PhoneUnpluggedAtThePushFailsThePush()
        {
            var (output, _) = Run(unplugAt: "Great, I detected your device.");
            Assert.Contains("I wasn't able to push the test file", output);
            Assert.DoesNotContain("Success!", output);
        }

        [Fact]
        public void PhoneNotSeenInRecoverySendsTheUserToTheDrivers()
        {
            var (output, folder) = Run(unplugAt: "Hit enter when your device is booted into recovery.");
            Assert.Contains("You might not have the adb drivers installed", output);
            Assert.False(File.Exists(Path.Combine(folder, "invalid.txt")));
            Assert.DoesNotContain("Main tool started", output);
        }

        [Fact]
        public void TestFileIsDownloadedFromTheServer()
        {
            using var server = Process.Start(new ProcessStartInfo(Path.Combine(Root, "stubs/download-server")) { RedirectStandardOutput = true, RedirectStandardError = true })!;
            try
            {
                // Polls every 200 ms, giving up after 100 tries (about 20 seconds) or as soon as
                // the server process exits.
                for (var tries = 0; !Listening(); tries++)
                {
                    Assert.True(tries < 100 && !server.HasExited, "the download server did not start");
                    Thread.Sleep(200);
                }
                var (_, folder) = Run(testFile: false, phone: false);
                Assert.Equal(File.ReadAllBytes(Path.Combine(Root, "stubs/downloads/Delete_me.png")), File.ReadAllBytes(Path.Combine(folder, "delete_me.png")));
                // The absence of Urgent.txt shows that no download error was logged.
                Assert.False(File.Exists(Path.Combine(folder, "Urgent.txt")));
            }
            finally
            {
                server.Kill();
            }
        }

        static bool Listening()
        {
            // A completed connection to local port 443 counts as the server listening; a refusal
            // means it is not up yet.
            try { using var client = new TcpClient("127.0.0.1", 443); return true; }
            catch (SocketException) { return false; }
        }

        [Fact]
        public void FailedDownloadIsLoggedAndThePushFails()
        {
            // The proxy points at port 1 on the local host, so the download fails and its
            // WebException should end up in Urgent.txt.
            var (output, folder) = Run(testFile: false, proxy: "http://127.0.0.1:1");
            Assert.Contains("WebException", File.ReadAllText(Path.Combine(folder, "Urgent.txt")));
            Assert.Contains("I wasn't able to push the test file", output);
        }
    }
}
