/*
 * Each test runs the built MelmeTra.exe as a user does: under Mono with MONO_IOMAP=all, and with
 * HOME, TMPDIR and the working folder set to a fresh temp folder. The window tests need an X
 * display and click through xdotool; the host tests start the stand-in of stubs/illustrator.sh.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// Every install closes every process named Illustrator, so no two tests may overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelmeTra.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp home from the
    /// field below, and Dispose removes it again.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The folder name carries a fresh GUID, so tests never share files; Start passes it as
        /// HOME, TMPDIR and working folder.
        /// </summary>
        readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "melmetra-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// The path lies under home, so the installer finds it only through the HOME that Start
        /// sets.
        /// </summary>
        string Dest => Path.Combine(home, ".config/Adobe/CEP/extensions/store.pelravan.dielinepro");
        string Manifest => Path.Combine(Dest, "CSXS/manifest.xml");

        public void Dispose()
        {
            // Kill can throw when the process has already ended between listing and killing, and
            // the empty catch drops that. Hosts then waits for the ended ones to leave the list,
            // so the next test starts with none running.
            foreach (var p in Process.GetProcessesByName("Illustrator")) try { p.Kill(); } catch { }
            Hosts();
            // The recursive delete also takes the .mono registry folders and the log folder that
            // installs write under home.
            Directory.Delete(home, true);
        }

        // An ended process stays listed until its parent reaps it, so this waits up to 10 s for none.
        static Process[] Hosts()
        {
            for (int i = 0; i < 100 && Process.GetProcessesByName("Illustrator").Any(); i++) Thread.Sleep(100);
            // Returns whatever is still listed after the wait, so callers can assert it is empty.
            return Process.GetProcessesByName("Illustrator");
        }

        Process Start(string file, params string[] args)
        {
            // Each argument is wrapped in double quotes, so a path with spaces stays one argument.
            var info = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")))
                { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = home };
            // The chained assignment gives both variables the temp home, so the extension folder,
            // the Mono registry and temp files all land inside it.
            info.EnvironmentVariables["HOME"] = info.EnvironmentVariables["TMPDIR"] = home;
            // With MONO_IOMAP=all, Mono matches paths without regard to case and accepts
            // backslashes as separators.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        /// <summary>
        /// The exe path goes first. For example, Run("/S") runs mono ".../MelmeTra.exe" "/S".
        /// </summary>
        Process StartInstaller(params string[] args) => Start("mono", new[] { Path.Combine(Bin, "MelmeTra.exe") }.Concat(args).ToArray());

        int Run(params string[] args)
        {
            // The test fails if the installer takes more than 60 s. The exit code is returned for
            // the assertions: 0 on success, 2 where the folder cannot be made.
            using (var p = StartInstaller(args)) { Assert.True(p.WaitForExit(60000)); return p.ExitCode; }
        }

        int StartHost()
        {
            // ReadToEnd returns only once the script closes its output. The script must print a
            // bare process id, or int.Parse throws.
            using (var p = Start("sh", Path.Combine(Bin, "stubs/illustrator.sh"))) return int.Parse(p.StandardOutput.ReadToEnd());
        }

        static string Output(string file, string args)
        {
            // UTF-8 decoding lets window names with Chinese text compare equal to the literals.
            // Trim drops the trailing newline.
            var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            using (var p = Process.Start(info)) return p.StandardOutput.ReadToEnd().Trim();
        }

        /// <summary>
        /// xdotool prints one id per line. The pattern "." matches any name, and --onlyvisible
        /// leaves out hidden windows.
        /// </summary>
        static string[] Ids() => Output("xdotool", "search --onlyvisible --name .").Split('\n');

        static string Name(string window) => Output("xdotool", "getwindowname " + window);

        // Under Mono each form, button and message box is an X window named by its text.
        static string Window(string name, string skip = null)
        {
            // The sleep sits in the loop step, so it follows each full failed scan. At most 200
            // scans of 100 ms give about 20 s.
            for (int i = 0; i < 200; i++, Thread.Sleep(100))
                foreach (var w in Ids())
                    if (w != skip && Name(w) == name) return w;
            throw new TimeoutException(name);
        }

        static string Click(string name, string skip = null)
        {
            var w = Window(name, skip);
            // Moves the pointer to 10,10 inside the window and clicks there. The id is returned so
            // a caller can skip that window when it looks for another of the same name.
            Output("xdotool", "mousemove --window " + w + " 10 10 click 1");
            return w;
        }

        void InWizard(Action steps)
        {
            using (var p = StartInstaller())
            {
                // The wait for the main form keeps clicks from racing startup. The finally kills a
                // wizard still open after a failed step or timeout.
                try { Window("tellanix·智能刀模 v2.6.0"); steps(); Assert.True(p.WaitForExit(60000)); }
                finally { if (!p.HasExited) p.Kill(); }
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void SilentInstallReplacesFolderAndSetsDebugMode()
        {
            // The stray file shows whether the install replaces the folder or merges into it.
            Directory.CreateDirectory(Dest);
            File.WriteAllText(Path.Combine(Dest, "stray.txt"), "");
            Assert.Equal(0, Run("/S"));
            Assert.True(File.Exists(Manifest));
            Assert.False(File.Exists(Path.Combine(Dest, "stray.txt")));
            // Mono keeps each registry key as a folder holding values.xml. Range(8, 8) gives 8 to
            // 15, so csxs.8 to csxs.15 are expected; both sides are sorted because GetDirectories
            // has no set order.
            var keys = Directory.GetDirectories(Path.Combine(home, ".mono/registry/CurrentUser/software/adobe"));
            Assert.Equal(Enumerable.Range(8, 8).Select(v => "csxs." + v).OrderBy(k => k), keys.Select(Path.GetFileName).OrderBy(k => k));
            foreach (var key in keys)
            {
                var value = Assert.Single(XElement.Load(Path.Combine(key, "values.xml")).Elements("value"));
                Assert.Equal("PlayerDebugMode", (string)value.Attribute("name"));
                Assert.Equal("1", value.Value);
            }
        }

        [Fact]
        public void SilentInstallFailsWhereFolderCannotBeMade()
        {
            // A plain file named .config blocks creating the folder path beneath it.
            File.WriteAllText(Path.Combine(home, ".config"), "");
            Assert.Equal(2, Run("/S"));
        }

        [Fact]
        public void SilentUninstallKeepsCopyAndRemovesFolder()
        {
            Assert.Equal(0, Run("/S"));
            Assert.Equal(0, Run("/U"));
            Assert.False(Directory.Exists(Dest));
            // Assert.Single requires exactly one uninstall- copy.
            var copy = Assert.Single(Directory.GetDirectories(Path.Combine(home, "MelmeTra-Logs"), "uninstall-*"));
            Assert.True(File.Exists(Path.Combine(copy, "CSXS/manifest.xml")));
        }

        [Fact]
        public void SilentUninstallWithNothingInstalledCreatesNothing()
        {
            Assert.Equal(0, Run("/U"));
            // Even the .mono registry and log folders must be absent.
            Assert.Empty(Directory.GetFileSystemEntries(home));
        }

        [Fact]
        public void FirstRecognisedSwitchCountsWhateverItsCase()
        {
            // "--quiet" is not recognised. Lowercase "/s" counts as install, and the later "/U" is
            // ignored; the second run reverses this.
            Assert.Equal(0, Run("--quiet", "/s", "/U"));
            Assert.True(File.Exists(Manifest));
            Assert.Equal(0, Run("--quiet", "/u", "/S"));
            Assert.False(Directory.Exists(Dest));
        }

        [Fact]
        public void SilentInstallRestartsRunningHost()
        {
            int id = StartHost();
            Assert.Equal(0, Run("/S"));
            // The host started before the install is excluded by id, so a restart shows as a host
            // with a new id.
            Assert.Contains(Process.GetProcessesByName("Illustrator"), p => p.Id != id);
        }

        [Fact]
        public void SilentUninstallEndsHost()
        {
            Assert.Equal(0, Run("/S"));
            StartHost();
            Assert.Equal(0, Run("/U"));
            Assert.Empty(Hosts());
        }

        [Fact]
        public void WindowInstallsAfterBothPrompts()
        {
            // The inner Click runs first and returns the first OK box's id. The outer Click skips
            // that id, so it reaches the second prompt.
            InWizard(() => { Click("一键安装"); Click("OK", Click("OK")); });
            Assert.True(File.Exists(Manifest));
        }

        [Fact]
        public void WindowCancelInstallsNothing()
        {
            InWizard(() => { Click("一键安装"); Click("Cancel"); });
            Assert.False(Directory.Exists(Dest));
        }

        [Fact]
        public void WindowUninstallWithNothingInstalledSaysSo()
        {
            InWizard(() =>
            {
                // The 未检测到已安装的插件。 box is titled 卸载 and, unlike the prompt, has no Cancel.
                Window("卸载", Click("卸载"));
                Window("OK");
                Assert.DoesNotContain("Cancel", Ids().Select(Name));
                Click("OK");
            });
            Assert.False(Directory.Exists(Dest));
        }
    }
}
