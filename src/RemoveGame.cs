/*
 * Uninstalls the game in one of two modes chosen by the arguments. A normal run asks for
 * confirmation unless /silent is given, then deletes the files listed in the manifest. Unless
 * /testmode is given, it also removes the registry entry and shortcuts, then deletes empty
 * subfolders. It then copies itself to TEMP and starts that copy with /cleanup, the install root
 * and its own process id. The copy waits for this process to exit, deletes a byte-identical
 * Uninstall.exe in the root, then deletes the root if it is empty.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
 
internal class RemoveGame {
    [STAThread]
    private static int Main(string[] args) {
        // Only the exact three-argument /cleanup form takes this path; anything else runs the
        // normal uninstall.
        if(args.Length == 3 && args[0] == "/cleanup") {
            // A bad id or an already exited process throws, which is ignored so cleanup continues.
            try { Process.GetProcessById(int.Parse(args[2])).WaitForExit(); } catch { }
            string d = Path.GetFullPath(args[1]);
            string copy = Path.Combine(d, "Uninstall.exe");
            try {
                // The byte comparison limits deletion to a file identical to this helper, which
                // was copied from the uninstaller.
                if(File.Exists(copy) && File.ReadAllBytes(copy).SequenceEqual(File.ReadAllBytes(Application.ExecutablePath))) File.Delete(copy);
                if(Directory.Exists(d) && Directory.GetFileSystemEntries(d).Length == 0) Directory.Delete(d);
            } catch { }
            return 0;
        }
        // Trimming lets root match the stored InstallLocation and form the prefix check, e.g.
        // "C:\Games\X\" becomes "C:\Games\X".
        string root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        bool test = args.Contains("/testmode");
        Application.EnableVisualStyles();
        if(!args.Contains("/silent") && MessageBox.Show("Uninstall Donkey Kong Arcade PC-Port by renretix?\nSaved games and user settings will be kept.", "Uninstall", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
 
        try {
            // a running game locks the game executable, so exit before deleting files
            string game = Path.Combine(root, "DonkeyKong.exe");
            // Opening with FileShare.None throws while the game runs, so the catch reports it
            // before anything is deleted.
            if(File.Exists(game)) using(FileStream locked = File.Open(game, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            string manifest = Path.Combine(root, "installed-files.txt");
            if(!File.Exists(manifest)) throw new Exception("Installation manifest is missing; no files were removed.");
            string currentExe = Path.GetFullPath(Application.ExecutablePath);
            // Each line is resolved against root, e.g. "data\a.pak" becomes root\data\a.pak, and
            // GetFullPath collapses ".." segments before the prefix check.
            string[] files = File.ReadAllLines(manifest, System.Text.Encoding.UTF8).Select(p => Path.GetFullPath(Path.Combine(root, p))).ToArray();
            // Every path is checked before any deletion, so one bad line removes nothing.
            foreach(string f in files) if(!f.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid installation manifest.");
            // remove the complete manifest before deleting its directory
            foreach(string f in files) if(!string.Equals(f, currentExe, StringComparison.OrdinalIgnoreCase) && File.Exists(f)) File.Delete(f);
            if(!test) {
                using(RegistryKey r = Registry.CurrentUser.OpenSubKey(Setup.RegKey)) {
                    // The key is deleted only when it records this same root.
                    if(r != null && string.Equals((string)r.GetValue("InstallLocation"), root, StringComparison.OrdinalIgnoreCase)) {
                        r.Close();
                        Registry.CurrentUser.DeleteSubKeyTree(Setup.RegKey, false);
                    }
                }
                string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Donkey Kong Arcade by renretix");
                foreach(string entry in new[]{"Donkey Kong Arcade.lnk","Installation guide.lnk","Setup guide.lnk","Uninstall.lnk"}) {
                    string link = Path.Combine(programs, entry);
                    if(File.Exists(link)) File.Delete(link);
                }
                if(Directory.Exists(programs) && Directory.GetFileSystemEntries(programs).Length == 0) Directory.Delete(programs);
                string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Donkey Kong Arcade by renretix.lnk");
                if(File.Exists(desktop)) File.Delete(desktop);
            }
            // Sorting by descending length visits deeper folders first, so emptied children let
            // their parents become empty too.
            foreach(string directory in Directory.GetDirectories(root, "*", SearchOption.AllDirectories).OrderByDescending(p => p.Length))
                if(Directory.GetFileSystemEntries(directory).Length == 0) Directory.Delete(directory);
            // a process cannot delete its own executable; copy it to TEMP and
            // pass the exact installation root and process id to remove both after exit
            string helper = Path.Combine(Path.GetTempPath(), "renretix-uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(currentExe, helper);
            Process.Start(new ProcessStartInfo(helper, "/cleanup " + Setup.Quote(root) + " " + Process.GetCurrentProcess().Id) { UseShellExecute=false, CreateNoWindow=true });
            return 0;
        } catch(Exception ex) {
            // In silent mode the only failure signal is exit code 1.
            if(!args.Contains("/silent")) MessageBox.Show("Close the game and try again.\n" + ex.Message, "Uninstall failed");
            return 1;
        }
    }
}
