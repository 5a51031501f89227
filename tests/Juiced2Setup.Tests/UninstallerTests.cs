/*
 * Drives Uninstaller end to end against real folders under a fresh temporary root, with the
 * documents folder redirected through an environment variable so that test saves are the ones kept
 * or deleted. Answer runs each call while a WinForms timer clicks its dialogs in the order given,
 * so every test states the exact sequence of prompts it expects. Each test registers a fake
 * install before uninstalling it, because FindInstalled and Main depend on that entry. The symlink
 * and sleeper steps call ln and /bin/sleep, so these tests need a Unix-like host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Juiced2Setup.Tests
{
    public class UninstallerTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps runs from sharing folders.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "juiced2-test-" + Guid.NewGuid().ToString("N"));
        private readonly string docs;

        public UninstallerTests()
        {
            docs = Path.Combine(root, "docs");
            Directory.CreateDirectory(docs);
            // This must be set before anything calls Uninstaller, or saves would be looked for
            // outside the temporary root.
            Environment.SetEnvironmentVariable("JUICED2_DOCS_OVERRIDE", docs);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("JUICED2_DOCS_OVERRIDE", null);
            // Cleanup errors are swallowed so a leftover file cannot fail a passing test.
            try { Directory.Delete(root, true); } catch (Exception) { }
        }

        /// <summary>Runs the call, answering its dialogs in turn by clicking the buttons named; fails where one does not come.</summary>
        private static void Answer(Action call, params string[] buttons)
        {
            int next = 0;
            var unanswered = new List<string>();
            // The deadline is reset after each click, giving every dialog its own 20 seconds.
            DateTime deadline = DateTime.Now.AddSeconds(20);
            // Ticks are handled through the message loop of whatever modal dialog call() has open,
            // which lets the handler click buttons while call() is still blocked.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
                    {
                        // Once every named button is used, b stays null, so any further dialog can
                        // only time out.
                        Button b = next < buttons.Length ? f.Controls.OfType<Button>().FirstOrDefault(x => x.Text == buttons[next]) : null;
                        // Returning after one click avoids touching forms from a list that the
                        // click may have closed.
                        if (b != null) { next++; deadline = DateTime.Now.AddSeconds(20); b.PerformClick(); return; }
                        // A dialog that outlasts the deadline is recorded by its button labels,
                        // for example "Yes/No", and closed so that call() can return.
                        if (DateTime.Now > deadline) { unanswered.Add(string.Join("/", f.Controls.OfType<Button>().Select(x => x.Text))); f.Close(); }
                    }
                };
                timer.Start();
                call();
            }
            Assert.Empty(unanswered);
            Assert.Equal(buttons.Length, next);
        }

        private string MakeInstall()
        {
            string dir = Path.Combine(root, "install");
            Directory.CreateDirectory(Path.Combine(dir, "scripts"));
            Directory.CreateDirectory(Path.Combine(dir, "dist"));
            File.WriteAllText(Path.Combine(dir, "setup.bat"), "");
            File.WriteAllText(Path.Combine(dir, "scripts", "setup.ps1"), "");
            File.WriteAllText(Path.Combine(dir, "juiced2_manifest.toml"), "");
            return dir;
        }

        private string MakeSaves()
        {
            string saves = Path.Combine(docs, "juiced2");
            Directory.CreateDirectory(saves);
            File.WriteAllText(Path.Combine(saves, "save.dat"), "");
            return saves;
        }

        private static void Register(string dir)
        {
            bool handled = false;
            // Registration is expected to show exactly one dialog, answered with OK.
            Answer(() => handled = Uninstaller.Handle(new[] { "/register", dir }), "OK");
            Assert.True(handled);
        }

        [Fact]
        public void RegisterKeepsACopyAndWritesTheEntry()
        {
            string dir = Path.Combine(root, "install");
            Directory.CreateDirectory(dir);
            Register(dir);
            Assert.True(File.Exists(Path.Combine(dir, "Juiced2-Recompiled-Setup.exe")));
            Assert.Equal(dir, Uninstaller.FindInstalled());
        }

        [Fact]
        public void StartRemovesTheRegisteredInstallButNotTheGameFolderOrTheSaves()
        {
            string dir = MakeInstall();
            string game = Path.Combine(root, "game");
            Directory.CreateDirectory(game);
            File.WriteAllText(Path.Combine(game, "game.dat"), "");
            // The assets link points at a folder outside the install, and game.dat must survive,
            // so removal must not follow it.
            using (Process ln = Process.Start("ln", "-s \"" + game + "\" \"" + Path.Combine(dir, "assets") + "\""))
            {
                ln.WaitForExit();
                Assert.Equal(0, ln.ExitCode);
            }
            string saves = MakeSaves();
            Register(dir);

            // Yes confirms removal, No keeps the saves, and OK dismisses the closing message, as
            // the saves assertion below shows.
            Answer(() => Program.Main(new string[0]), "Yes", "No", "OK");

            Assert.False(Directory.Exists(dir));
            Assert.True(File.Exists(Path.Combine(game, "game.dat")));
            Assert.True(File.Exists(Path.Combine(saves, "save.dat")));
            Assert.Null(Uninstaller.FindInstalled());
        }

        [Fact]
        public void UninstallKeepsARealAssetsFolderAndDeletesTheSavesWhenAsked()
        {
            string dir = MakeInstall();
            Directory.CreateDirectory(Path.Combine(dir, "assets"));
            File.WriteAllText(Path.Combine(dir, "assets", "mine.dat"), "");
            string saves = MakeSaves();
            // The trailing separator checks that the entry is still cleared when it was registered
            // with a slash.
            Register(dir + "/");

            Answer(() => Uninstaller.Handle(new[] { "/uninstall", dir }), "Yes", "Yes", "OK");

            // Only the real assets folder is left, so every other file the install holds is
            // removed.
            Assert.Equal(new[] { Path.Combine(dir, "assets") }, Directory.GetFileSystemEntries(dir));
            Assert.True(File.Exists(Path.Combine(dir, "assets", "mine.dat")));
            Assert.False(Directory.Exists(saves));
            Assert.Null(Uninstaller.FindInstalled());
        }

        [Fact]
        public void UninstallRefusesAFolderThatIsNotAnInstallOrWhoseGameRunsOrWhenNotConfirmed()
        {
            string dir = MakeInstall();
            string manifest = Path.Combine(dir, "juiced2_manifest.toml");
            int before = Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).Length;
            Action<string> refused = button =>
            {
                // The -1 start value makes a missed assignment fail the check against 0.
                int result = -1;
                Answer(() => result = Uninstaller.Run(null, dir), button);
                Assert.Equal(0, result);
            };

            // Without the manifest the folder is refused, with a single OK dialog.
            File.Move(manifest, manifest + ".off");
            refused("OK");
            File.Move(manifest + ".off", manifest);

            string game = Path.Combine(dir, "dist", "juiced2");
            // A copy of sleep named like the game stands for a running game; it is killed in
            // finally so it never outlives a failed assertion.
            File.Copy("/bin/sleep", game);
            using (Process p = Process.Start(new ProcessStartInfo(game, "60") { UseShellExecute = false }))
            {
                try { refused("OK"); }
                finally { p.Kill(); p.WaitForExit(); }
            }
            File.Delete(game);

            refused("No");
            // The count taken before the three refusals shows that none of them deleted anything.
            Assert.Equal(before, Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).Length);
        }
    }
}
