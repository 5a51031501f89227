/*
 * Handles the uninstall side of a program that works as both installer and uninstaller. Handle
 * reads the command-line verb. Register copies the running executable into the install folder and
 * writes a per-user uninstall entry whose command runs that copy with /uninstall. Run checks the
 * folder by its marker files and refuses while the game runs from it. If the running executable is
 * inside the folder, Run hands off to a temporary copy started with /uninstall-copy. After the
 * user confirms, it removes an assets link first, then deletes the folder, the desktop shortcut,
 * the registry entry and optionally the saves, and the temporary copy finally arranges its own
 * deletion.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Juiced2Setup
{
    /// <summary>
    /// Removes the install it was put in. One copy of this program is both installer and
    /// uninstaller, so this has to be right - it only ever deletes a folder that really is
    /// an Juiced 2 Recompiled install, and never goes near a game folder, a Git checkout,
    /// or Visual Studio.
    /// </summary>
    internal static class Uninstaller
    {
        /// <summary>
        /// The key lives under the current user's hive, so writing it needs no elevation;
        /// FindInstalled, Register and RemoveRegistration all read or write this same key.
        /// </summary>
        private const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Juiced2Recompiled";
        private const string Title = "Juiced 2 Recompiled - Uninstall";
        /// <summary>
        /// File name of the uninstaller copy kept inside the install folder; UninstallString points
        /// at it.
        /// </summary>
        private const string CopyName = "Juiced2-Recompiled-Setup.exe";

        /// <summary>Called from Main. Returns true if this run was an uninstall action.</summary>
        public static bool Handle(string[] args)
        {
            // With no arguments this is an ordinary install run, so Main carries on.
            if (args == null || args.Length == 0) return false;
            // Verbs are matched case-insensitively, so "/Uninstall" works too.
            string a = args[0].ToLowerInvariant();
            // The second argument names the folder. Without it, the folder of the running
            // executable is used, which is right when the installed copy itself was started.
            string dir = args.Length > 1 ? args[1] : Path.GetDirectoryName(Application.ExecutablePath);

            // Run from the installed copy (uninstalling from Windows' list runs the copy already in the folder).
            if (a == "/uninstall") { Run(null, dir, false); return true; }
            // Run by the copy that the installer left outside the folder, so it can be deleted too.
            if (a == "/uninstall-copy") { Run(null, dir, true); return true; }
            // The folder is normalized first, and results are shown in a message box because no
            // installer log exists in this path.
            if (a == "/register") { Register(Normalize(dir), s => MessageBox.Show(s, Title)); return true; }
            return false;
        }

        /// <summary>The install folder of an existing install, or null.</summary>
        public static string FindInstalled()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
                {
                    if (k == null) return null;
                    // A missing or non-string value, or a folder that has since been deleted,
                    // makes a stale key read as no install.
                    string dir = k.GetValue("InstallLocation") as string;
                    if (dir != null && Directory.Exists(dir)) return dir;
                }
            }
            catch (Exception) { }
            // Any registry error is swallowed and treated as no install.
            return null;
        }

        /// <summary>
        /// Make the install visible to Windows (Settings, Apps, Installed apps) and give it a
        /// real uninstaller - a copy of this program kept in the install folder.
        /// </summary>
        public static void Register(string dir, Action<string> log)
        {
            if (dir == null) return;
            try
            {
                string copy = Path.Combine(dir, CopyName);
                string self = Application.ExecutablePath;
                // SamePath skips copying a file onto itself when the running program already is
                // the kept copy; overwrite replaces an older copy.
                if (!SamePath(self, copy)) File.Copy(self, copy, true); // kept for uninstalling

                string gameDir = Path.Combine(dir, "dist");
                string icon = Path.Combine(gameDir, "juiced2.ico");

                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
                {
                    k.SetValue("DisplayName", "Juiced 2 Recompiled");
                    k.SetValue("DisplayVersion", "0.1");
                    k.SetValue("Publisher", "Example Publisher");
                    k.SetValue("InstallLocation", dir);
                    // Falls back to the game executable as the icon source when no .ico file
                    // exists.
                    k.SetValue("DisplayIcon", File.Exists(icon) ? icon : Path.Combine(gameDir, "juiced2.exe"));
                    // Both paths are quoted so folders with spaces survive. Example:
                    // "D:\Apps\Game\Juiced2-Recompiled-Setup.exe" /uninstall "D:\Apps\Game", which
                    // Handle then passes to Run.
                    k.SetValue("UninstallString", "\"" + copy + "\" /uninstall \"" + dir + "\"");
                    // These two DWORD flags make Windows offer only an uninstall action, with no
                    // modify or repair.
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
                log("Added to Windows' list of installed apps (Settings, Apps). Uninstaller: " + copy);
            }
            catch (Exception e) { log("Could not add the uninstall entry: " + e.Message); }
        }

        /// <summary>Uninstall. Returns 0 = nothing done, 1 = removed, 2 = handed over to a temporary copy.</summary>
        public static int Run(IWin32Window owner, string dir)
        {
            // Return codes: 0 means nothing was done or it stopped, 1 means removed, and 2 means
            // the work was handed to a temporary copy.
            return Run(owner, dir, false);
        }

        /// <summary>
        /// fromCopy is true when this process already is the temporary copy, which stops it from
        /// handing off again.
        /// </summary>
        public static int Run(IWin32Window owner, string dir, bool fromCopy)
        {
            try
            {
                // Normalization strips spaces, quotes and a trailing separator; a path that cannot
                // be resolved becomes null, which CheckFolder rejects.
                dir = Normalize(dir);
                string check = CheckFolder(dir);
                // Returns before anything on disk or in the registry has changed.
                if (check != null) { MessageBox.Show(owner, check, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning); return 0; }

                // A running game would hold its files open, so nothing is removed while it runs.
                if (GameIsRunning(dir))
                {
                    MessageBox.Show(owner, "The game is running. Close it and try again.", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 0;
                }

                // If we are running from inside the folder we want to delete, move to a copy first.
                if (!fromCopy && IsInside(Application.ExecutablePath, dir))
                {
                    // The first 8 hex digits of a new GUID give a unique temp name, so runs
                    // started at the same time do not overwrite each other's copy.
                    string tmp = Path.Combine(Path.GetTempPath(), "Juiced2-uninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                    File.Copy(Application.ExecutablePath, tmp, true);
                    // A running executable cannot delete its own file, so the copy outside the
                    // folder does the deleting while this process exits.
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(tmp, "/uninstall-copy \"" + dir + "\"") { UseShellExecute = false });
                    return 2; // the copy will do it
                }

                string assets = Path.Combine(dir, "assets");
                // A reparse point here is a link to another folder; deleting recursively through
                // it could reach the files it points to, so it is handled separately.
                bool assetsIsLink = IsReparse(assets);
                // A real assets folder, not a link, is preserved.
                bool keepAssets = !assetsIsLink && Directory.Exists(assets);

                string msg = "This removes Juiced 2 Recompiled from:\r\n" + dir + "\r\n\r\n"
                           + "It does NOT touch your game files, Git or Visual Studio.";
                if (keepAssets)
                    msg += "\r\n\r\nThe 'assets' folder inside it holds real files (it is not a link to your game folder), so it will be kept.";
                msg += "\r\n\r\nContinue?";

                // The default button is No, so pressing Enter cancels.
                if (MessageBox.Show(owner, msg, Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return 0;

                // An environment variable can override the documents folder; otherwise the user's
                // Documents folder is used.
                string docs = Environment.GetEnvironmentVariable("JUICED2_DOCS_OVERRIDE");
                if (string.IsNullOrEmpty(docs)) docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string savesDir = Path.Combine(docs, "juiced2");

                bool deleteSaves = false;
                if (Directory.Exists(savesDir))
                {
                    string s = "Your saves, achievements, settings and shader cache are stored in:\r\n" + savesDir +
                               "\r\n\r\nEvery build of this game on this PC shares them. Delete them too?\r\n\r\n" +
                               "Yes = delete them permanently\r\nNo = keep them (recommended)";
                    deleteSaves = MessageBox.Show(owner, s, Title, MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                }

                // Waits 1.5 seconds so the process that launched this copy can finish exiting.
                if (fromCopy) Thread.Sleep(1500); // give the copy that started this one a moment to exit

                // Remove the link first, so the game folder is not touched whatever happens after.
                if (assetsIsLink)
                {
                    // rmdir without /s removes only the link entry and leaves the target's
                    // contents alone.
                    RunCmd("rmdir \"" + assets + "\"");
                    // If the link survives, throwing jumps to the catch below, which returns 0
                    // before anything is deleted.
                    if (IsReparse(assets) || Directory.Exists(assets))
                        throw new Exception("The link to your game folder could not be removed, so nothing was deleted. Your game files are safe.");
                }

                bool leftovers = false;
                if (keepAssets)
                {
                    // When assets is kept, each other subfolder and each top-level file is deleted
                    // on its own instead of removing the whole folder.
                    foreach (string sub in Directory.GetDirectories(dir))
                        if (!SamePath(sub, assets)) { if (!DeleteDir(sub)) leftovers = true; }
                    foreach (string f in Directory.GetFiles(dir))
                        if (!DeleteFileSafe(f)) leftovers = true;
                }
                else
                {
                    // The whole folder goes here; in the hand-off case this process runs from the
                    // temp folder, so the executable does not block the delete.
                    if (!DeleteDir(dir)) leftovers = true;
                }

                // The desktop shortcut belongs to us, but only remove it if it is ours.
                try
                {
                    string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Juiced 2 Recompiled.lnk");
                    if (File.Exists(lnk))
                    {
                        string target = ShortcutTarget(lnk);
                        // Only a shortcut whose target lies inside the removed folder is deleted;
                        // an unreadable target gives null and keeps it.
                        if (target != null && IsInside(target, dir)) File.Delete(lnk);
                    }
                }
                catch (Exception) { }

                // The entry is removed only when its InstallLocation matches this folder, so
                // uninstalling another copy leaves a registered install listed.
                RemoveRegistration(dir);

                bool savesLeft = false;
                // Saves are deleted last, only after the install itself has been handled.
                if (deleteSaves && !DeleteDir(savesDir)) savesLeft = true;

                string done = "Juiced 2 Recompiled was removed from " + dir + ".";
                if (leftovers) done += "\r\n\r\nSome files could not be deleted. Close anything that is using them and delete the folder by hand.";
                if (keepAssets) done += "\r\n\r\nThe 'assets' folder was kept because it holds real files.";
                if (deleteSaves)
                    done += savesLeft ? "\r\n\r\nSome of your saves could not be deleted." : "\r\n\r\nYour saves and settings were deleted.";
                else if (Directory.Exists(savesDir))
                    done += "\r\n\r\nYour saves and settings were kept.";
                done += "\r\n\r\nYour game folder, Git and Visual Studio were not touched.";

                MessageBox.Show(owner, done, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Only the temporary copy deletes itself: cmd waits a few seconds with ping so
                // this process can exit, then deletes the file.
                if (fromCopy)
                {
                    // This copy deletes itself once this process has gone.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        "cmd.exe", "/c ping 127.0.0.1 -n 4 >nul & del /f /q \"" + Application.ExecutablePath + "\"")
                        { UseShellExecute = false, CreateNoWindow = true }); }
                    catch (Exception) { }
                }
                return 1;
            }
            catch (Exception ex)
            {
                // Any thrown error ends the run with 0, though steps already done stay done.
                MessageBox.Show(owner, "The uninstall stopped: " + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 0;
            }
        }

        // ------------------------------------------------------------------

        /// <summary>Null if this is really an install of the game; otherwise why not.</summary>
        private static string CheckFolder(string dir)
        {
            // Paths shorter than six characters, such as "C:\ab", are rejected outright.
            if (dir == null || dir.Length < 6) return "That install folder is not valid.";
            if (!Directory.Exists(dir)) return "The folder does not exist:\r\n" + dir;
            // Refuses a drive root, such as "D:\".
            if (SamePath(dir, Path.GetPathRoot(dir))) return "That is a whole drive, not an install folder.";
            // All three marker files must exist, so a folder lacking any one of them is refused.
            if (!File.Exists(Path.Combine(dir, "setup.bat")) ||
                !File.Exists(Path.Combine(dir, "scripts", "setup.ps1")) ||
                !File.Exists(Path.Combine(dir, "juiced2_manifest.toml")))
                return "This does not look like an Juiced 2 Recompiled install folder, so nothing was changed:\r\n" + dir;
            return null;
        }

        /// <summary>True if a game of this build is running out of the folder.</summary>
        private static bool GameIsRunning(string dir)
        {
            // Matches by process name, then by executable location, so the same game running from
            // another folder does not block this uninstall.
            foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName("juiced2"))
            {
                // Reading MainModule can throw, for example when access is denied; such a process
                // is counted as not inside.
                try { if (IsInside(p.MainModule.FileName, dir)) return true; }
                catch (Exception) { }
            }
            return false;
        }

        private static string Normalize(string dir)
        {
            if (dir == null) return null;
            // Trims whitespace, then surrounding quotes, and resolves to a full path without a
            // trailing separator.
            try { return Path.GetFullPath(dir.Trim().Trim('"')).TrimEnd(Path.DirectorySeparatorChar); }
            catch (Exception) { return null; }
        }

        private static bool SamePath(string a, string b)
        {
            if (a == null || b == null) return false;
            // Both sides are resolved and compared case-insensitively, like Windows paths; any
            // null or bad path gives false.
            try { return string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }

        /// <summary>True if <paramref name="path"/> is inside <paramref name="dir"/>.</summary>
        private static bool IsInside(string path, string dir)
        {
            if (path == null || dir == null) return false;
            try
            {
                string p = Path.GetFullPath(path);
                // The trailing separator stops false matches: "C:\Game2\x.exe" is not inside
                // "C:\Game".
                string d = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return p.StartsWith(d, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        private static bool IsReparse(string path)
        {
            // A missing path throws and is reported as not a reparse point.
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns cmd's exit code, or -1 if it could not start; callers ignore it and check the
        /// disk instead.
        /// </summary>
        private static int RunCmd(string args)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c " + args) { UseShellExecute = false, CreateNoWindow = true };
                using (var p = System.Diagnostics.Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
            }
            catch (Exception) { return -1; }
        }

        /// <summary>Best-effort recursive delete, tolerating files that are still locked.</summary>
        private static bool DeleteDir(string path)
        {
            // Up to three attempts, one second apart, to give locked files time to be released;
            // true as soon as the folder is gone.
            for (int i = 0; i < 3; i++)
            {
                if (!Directory.Exists(path)) return true;
                RunCmd("rmdir /s /q \"" + path + "\"");
                if (!Directory.Exists(path)) return true;
                Thread.Sleep(1000);
            }
            return !Directory.Exists(path);
        }

        private static bool DeleteFileSafe(string path)
        {
            // Clears attributes such as read-only, which would otherwise make the delete fail; the
            // result comes from checking that the file is gone.
            try { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
            catch (Exception) { }
            return !File.Exists(path);
        }

        private static string ShortcutTarget(string lnk)
        {
            try
            {
                // Uses the WScript.Shell COM object through late binding; CreateShortcut on an
                // existing .lnk loads that shortcut.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                // Any failure gives null, which makes the caller keep the shortcut.
                return sc.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, sc, null) as string;
            }
            catch (Exception) { return null; }
        }

        private static void RemoveRegistration(string dir)
        {
            try
            {
                string loc = null;
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey)) { if (k != null) loc = k.GetValue("InstallLocation") as string; }
                if (loc != null && SamePath(loc, dir)) Registry.CurrentUser.DeleteSubKey(RegKey, false);
            }
            catch (Exception) { }
        }
    }
}
