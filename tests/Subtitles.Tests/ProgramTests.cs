/*
 * Runs the built Subtitles.exe under mono as a separate process and checks what it leaves behind:
 * its exit code, its combined output and the menu file it saves. Each test instance gets a fresh
 * temporary folder that serves as the config home, so saved menus never carry over between tests,
 * and Dispose deletes that folder. Every test goes through Run. The menu tests then read the file
 * Menu points to, while the search tests look for the site address in the traced Process.Start
 * call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Subtitles.Tests
{
    /// <summary>
    /// Starts Subtitles.exe under mono as a user would, each test with its own XDG_CONFIG_HOME, and
    /// reads the exit code, the output with the Process.Start trace, and the saved menu.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        static readonly DirectoryInfo Bin = new DirectoryInfo(AppContext.BaseDirectory).Parent;
        /// <summary>
        /// Four levels above Bin is the root holding src and stubs; Exe assumes the program was
        /// built under net48 with the same configuration folder name as the tests.
        /// </summary>
        static readonly string Root = Bin.Parent.Parent.Parent.Parent.FullName;
        static readonly string Exe = Path.Combine(Root, "src", "Subtitles", "bin", Bin.Name, "net48", "Subtitles.exe");
        readonly string folder = Directory.CreateTempSubdirectory().FullName;

        string Menu
        {
            // Under mono, ApplicationData follows XDG_CONFIG_HOME, so this is where the program's
            // saved menu lands.
            get { return Path.Combine(folder, "WindowsShellMenu", "Subtitles.menu"); }
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        (int ExitCode, string Output) Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
            // The trace writes each Process.Start call into the output, which is how the search
            // tests see the address the program starts.
            start.ArgumentList.Add("--trace=M:System.Diagnostics.Process:Start");
            start.ArgumentList.Add(Exe);
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["XDG_CONFIG_HOME"] = folder;
            // Puts the stubs folder first on PATH, so commands the program runs are looked up
            // there first.
            start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + start.Environment["PATH"];
            using (Process process = Process.Start(start))
            {
                // Standard error is drained asynchronously while standard output is read to the
                // end, so neither pipe can fill up and block the child.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void InstallSavesThirtyLanguagesUnderSearchSubtitlesOnce()
        {
            // Each expected line is a language item under the parent, with no extensions of its
            // own and a command running this exe with "com" and the language code.
            string[] expected = ("Arabic ara|Bosnian bos|Bulgarian bul|Croatian hrv|Czech cze|Danish dan|Dutch nld|English eng|Estonian est|Farsi fsi|"
                + "Finnish fin|French fra|German deu|Greek grc|Hebrew isr|Hungarian hun|Indonesian ind|Italian ita|Norwegian nor|Polish pol|"
                + "Portuguese por|Portuguese-br bra|Romanian rum|Russian rus|Serbian zaf|Slovak slk|Slovenian slv|Spanish spa|Swedish swe|Turkish tur")
                .Split('|').Select(language => language.Split(' '))
                .Select(language => language[0] + "\tSearch subtitles\t\t\"" + Exe + "\" com " + language[1]).ToArray();
            // Installing twice and expecting the same file both times shows that a repeated
            // install replaces the menu rather than adding a second copy.
            for (int install = 0; install < 2; install++)
            {
                Assert.Equal(0, Run("/install").ExitCode);
                string[] menu = File.ReadAllLines(Menu);
                string[] parent = menu[0].Split('\t');
                // The first line is the parent item: it has no parent and no command, so those
                // fields are empty, and it alone carries the extension list.
                Assert.Equal(new[] { "Search subtitles", "", "" }, new[] { parent[0], parent[1], parent[3] });
                Assert.Equal(77, parent[2].Split(',').Length);
                Assert.Contains("mkv", parent[2].Split(','));
                Assert.Equal(expected, menu.Skip(1));
            }
        }

        [Fact]
        public void UninstallRemovesTheSavedMenu()
        {
            Assert.Equal(0, Run("/install").ExitCode);
            Assert.True(File.Exists(Menu));
            Assert.Equal(0, Run("/uninstall").ExitCode);
            Assert.False(File.Exists(Menu));
        }

        // Hashes worked out beforehand: the file length plus the first and the last 64 KiB as
        // little-endian 8-byte words, modulo 2^64.
        [Theory]
        [InlineData(200000, "e19d5212c9812cd6")]
        [InlineData(4096, "87735f4b37231d0c")]
        public void SearchHandsTheSiteAddressWithHashAndBareFileName(int length, string hash)
        {
            // 200000 bytes is more than 2 × 64 KiB = 131072, so the first and last blocks don't
            // overlap, while 4096 bytes fits inside one block.
            string movie = Path.Combine(folder, "movie.avi");
            File.WriteAllBytes(movie, Enumerable.Range(0, length).Select(i => (byte)(i % 251)).ToArray());
            // Only the bare name movie.avi appears in the address, not its folder.
            Assert.Contains(":http://www.moviecaptions.example/hash-eng-" + hash + "-movie.avi.htm]", Run("com", "eng", movie).Output);
        }

        [Fact]
        public void SearchWithTwoSelectedFilesUsesTheFirst()
        {
            string movie = Path.Combine(folder, "movie.avi"), other = Path.Combine(folder, "other.avi");
            File.WriteAllBytes(movie, Enumerable.Range(0, 4096).Select(i => (byte)(i % 251)).ToArray());
            // other.avi has different contents, so getting the 4096-byte movie's hash shows only
            // the first file was hashed.
            File.WriteAllBytes(other, new byte[5000]);
            Assert.Contains(":http://www.moviecaptions.example/hash-eng-87735f4b37231d0c-movie.avi.htm]", Run("com", "eng", movie, other).Output);
        }

        [Fact]
        public void LaunchWithoutArgumentsDoesNothing()
        {
            var run = Run();
            Assert.Equal(0, run.ExitCode);
            // No traced Process.Start and no WindowsShellMenu folder mean no search ran and
            // nothing was saved.
            Assert.DoesNotContain("Process:Start", run.Output);
            Assert.False(Directory.Exists(Path.Combine(folder, "WindowsShellMenu")));
        }

        [Fact]
        public void SearchForAMissingFileFailsWithoutAnAddress()
        {
            // A path that doesn't exist isn't taken as a file by StartupCommand, so the search has
            // no file to hash.
            var run = Run("com", "eng", Path.Combine(folder, "missing.avi"));
            Assert.NotEqual(0, run.ExitCode);
            Assert.DoesNotContain("Process:Start", run.Output);
        }
    }
}
