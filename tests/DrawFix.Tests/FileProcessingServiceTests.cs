/*
 * Checks FileProcessingService.ProcessFileAsync end to end inside a sandbox folder. Each test
 * installs a chosen set of AutoCAD programs, writes a drawing as plain lines, passes a Messages
 * collector as the progress sink, and then checks the returned flag, the reported lines and the
 * files left on disk. The cases cover a sound drawing, a damaged one with and without Acad.exe, no
 * AutoCAD at all, and a visible run that exceeds the timeout.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DrawFix.Services;
using Xunit;

namespace DrawFix.Tests
{
    public class FileProcessingServiceTests : Sandbox
    {
        [Fact]
        public async Task SoundDrawingIsCleanedInPlaceAndKeptAsBak()
        {
            InstallAutoCAD("accoreconsole", "acad");
            var baseTemp = new ProcessingConfig().BaseTempFolder;
            // A leftover subfolder in the base temp folder; the final assertion expects processing
            // to leave that folder empty, so older leftovers are removed too.
            Directory.CreateDirectory(Path.Combine(baseTemp, "20200101000000000"));
            var file = Drawing("plan.dwg", "line 1");
            var messages = new Messages();

            Assert.True(await new FileProcessingService().ProcessFileAsync(file, messages));

            Assert.Contains("✓ Processing complete.", messages);
            // The .bak copy holds the drawing as it was before processing, and the file in place
            // ends with the same single line.
            Assert.Equal("line 1\n", File.ReadAllText(Path.ChangeExtension(file, ".bak")));
            Assert.Equal("line 1\n", File.ReadAllText(file));
            Assert.Empty(Directory.GetDirectories(baseTemp));
        }

        [Fact]
        public async Task DamagedDrawingIsRecoveredThroughAcad()
        {
            InstallAutoCAD("accoreconsole", "acad");
            // The DAMAGED line makes the console step fail, so success here depends on the
            // Acad.exe recovery path.
            var file = Drawing("plan.dwg", "line 1", "DAMAGED");
            var messages = new Messages();

            Assert.True(await new FileProcessingService().ProcessFileAsync(file, messages));

            Assert.Contains("✓ Processing complete (with recovery).", messages);
            Assert.Equal("line 1\n", File.ReadAllText(file));
        }

        [Fact]
        public async Task DamagedDrawingWithoutAcadFailsAndKeepsTheOriginal()
        {
            InstallAutoCAD("accoreconsole");
            var file = Drawing("plan.dwg", "line 1", "DAMAGED");
            var messages = new Messages();

            Assert.False(await new FileProcessingService().ProcessFileAsync(file, messages));

            // messages[^1] is the last reported line, so the error must come after every other
            // message.
            Assert.Equal("✗ Error: Result file not created.", messages[^1]);
            // On failure the original is left untouched and no .bak is created.
            Assert.Equal("line 1\nDAMAGED\n", File.ReadAllText(file));
            Assert.False(File.Exists(Path.ChangeExtension(file, ".bak")));
        }

        [Fact]
        public async Task WithoutAutoCADNothingRuns()
        {
            var messages = new Messages();

            Assert.False(await new FileProcessingService().ProcessFileAsync(Drawing("plan.dwg", "line 1"), messages));

            // With no programs installed, exactly one message is reported and nothing else runs.
            Assert.Equal(new[] { "✗ Error: AutoCAD not found" }, messages);
        }

        [Fact]
        public async Task AVisibleRunPastTheTimeoutEndsTheConsoleWithItsWindow()
        {
            InstallAutoCAD("accoreconsole");
            var path = Environment.GetEnvironmentVariable("PATH");
            // The ':' separator prepends the stubs folder to PATH in Unix form, so any program
            // looked up by name resolves there first.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(AppContext.BaseDirectory, "stubs") + ":" + path);
            try
            {
                var service = new FileProcessingService();
                service.SetTimeout(1);
                var messages = new Messages();

                Assert.False(await service.ProcessFileAsync(Drawing("plan.dwg", "HANG"), messages, silentMode: false));

                Assert.Contains("✗ Error: Process timeout", messages);
                // The half-second pause gives ended processes time to leave /proc before it is
                // scanned.
                await Task.Delay(500);
                // No running process may still have the sandbox Root in its command line, which
                // means the console and anything it started are gone.
                Assert.DoesNotContain(Directory.GetDirectories("/proc"), dir => ReadCommandLine(dir).Contains(Root));
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        /// <summary>
        /// Returns "" when a process exits between listing /proc and reading its cmdline, so the
        /// scan does not fail on that race.
        /// </summary>
        private static string ReadCommandLine(string processFolder)
        {
            try { return File.ReadAllText(Path.Combine(processFolder, "cmdline")); }
            catch (IOException) { return ""; }
        }
    }
}
