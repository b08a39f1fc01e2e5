/*
 * Installs a game port for the current Windows user from an application archive embedded in the
 * executable plus a ROM archive the user supplies, either silently from the command line or
 * through a small form. Main stores the slash-style switches in static fields, then installs
 * directly, renders the form to an image, or shows it. Install checks the ROM against an embedded
 * manifest of chip sizes and SHA-256 hashes, unpacks the payload into a staging folder, runs a
 * bundled Node tool to generate assets, and copies the result over the target, backing up any file
 * it replaces. Registry uninstall values and shortcuts come last, and a failure at any step rolls
 * back what this run wrote before rethrowing.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Threading.Tasks;

internal class Setup {
public const bool WithRom = false;
public const string Product = "Donkey Kong Arcade PC-Port by renretix";
public const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\renretix.DonkeyKongArcade";
/// <summary>
/// Main sets these once, before anything else runs; Value reads Args, so it must not be called
/// before Main has stored them.
/// </summary>
static string[] Args; static bool TestMode; static string LogPath;
/// <summary>
/// Returns the text after the first argument that starts with "/name=", ignoring case, or null when
/// there is none; for example "/dir=D:\Games" gives "D:\Games". A bare switch such as /silent has
/// no '=' and never matches here.
/// </summary>
static string Value(string name){ string p="/"+name+"="; string a=Args.FirstOrDefault(x=>x.StartsWith(p,StringComparison.OrdinalIgnoreCase)); return a==null?null:a.Substring(p.Length); }
/// <summary>
/// Without a /log= argument this does nothing, so a silent run writes a log file only when one is
/// asked for.
/// </summary>
static void Log(string s){ if(!string.IsNullOrEmpty(LogPath)) File.AppendAllText(LogPath,s+Environment.NewLine); }
[STAThread] static int Main(string[] args){
 Args=args; TestMode=args.Contains("/testmode"); LogPath=Value("log"); Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
 // The default folder sits under the per-user local application data folder.
 string target=Value("dir") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","renretix","Donkey Kong Arcade");
 // Silent mode passes Log as the status callback, so progress messages go to the log file. It
 // returns exit code 0 on success and 1 on any exception, whose message goes to the log and to
 // standard error.
 if(args.Contains("/silent")){ try{ Install(target,Value("rom"),!args.Contains("/nodesktop"),Log); return 0;}catch(Exception e){ Log("ERROR: "+e.Message); Console.Error.WriteLine(e.Message); return 1; } }
 // With /render=path the form is shown invisibly and pumped once so it lays out, then drawn at its
 // own size and saved to that path; nothing is installed.
 if(Value("render")!=null){ using(var f=new Wizard(target,Value("rom"))){ f.ShowInTaskbar=false; f.Opacity=0; f.Show(); Application.DoEvents(); using(var bmp=new Bitmap(f.Width,f.Height)){ f.DrawToBitmap(bmp,new Rectangle(0,0,f.Width,f.Height)); bmp.Save(Value("render")); } } return 0; }
 Application.Run(new Wizard(target,Value("rom"))); return 0;
}
/// <summary>
/// Shape of one entry in the embedded ROM manifest, keyed by chip file name; the property names are
/// the JSON field names.
/// </summary>
public class Chip { public int length{get;set;} public string sha256{get;set;} }
public static void Install(string target,string rom,bool desktop,Action<string> status){
 // Normalising first makes the drive-root check work: "C:\" becomes "C:", which equals the root
 // "C:\" with its separator trimmed, so the next line throws.
 target=Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
 if(target==Path.GetPathRoot(target).TrimEnd(Path.DirectorySeparatorChar)) throw new Exception("Choose an application folder, not a drive root.");
 // A non-empty folder is accepted only when it holds the manifest an earlier install wrote, so the
 // files of an unrelated folder are never overwritten.
 if(Directory.Exists(target) && Directory.GetFileSystemEntries(target).Length>0 && !File.Exists(Path.Combine(target,"installed-files.txt"))) throw new Exception("Choose an empty folder or an existing installation created by this installer.");
 if(string.IsNullOrEmpty(rom) || !File.Exists(rom)) throw new Exception("Select your supported dkong.zip ROM archive.");
 // This first pass only checks the chips, before anything is created on disk.
 ValidateRom(rom,null);
 string parent=Path.GetDirectoryName(target); Directory.CreateDirectory(parent);
 // The GUID keeps each staging folder unique. written, links and newKey record exactly what the
 // rollback below must undo.
 string staging=Path.Combine(parent,".dkong-stage-"+Guid.NewGuid().ToString("N")), backup=staging+"-backup"; Directory.CreateDirectory(staging); var written=new List<string>(); var links=new List<string>(); bool ok=false, newKey=false;
 try{
  status("Unpacking application files...");
  // Entries with an empty Name are folder entries and are skipped; Inside throws for any entry
  // whose path would land outside staging.
  using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")) using(var z=new ZipArchive(s,ZipArchiveMode.Read)) foreach(var e in z.Entries){ if(string.IsNullOrEmpty(e.Name))continue; string p=Inside(staging,e.FullName); Directory.CreateDirectory(Path.GetDirectoryName(p)); e.ExtractToFile(p); }
  status("Checking ROM and generating graphics, layouts and music...");
  // The second pass writes each verified chip into the import folder, so the conversion tool reads
  // only bytes that passed the hash check.
  string imports=Path.Combine(staging,".rom-import"); Directory.CreateDirectory(imports); ValidateRom(rom,imports);
  Run(Path.Combine(staging,"tools","node.exe"),Quote(Path.Combine(staging,"tools","import-rom.cjs"))+" "+Quote(imports)+" "+Quote(staging),staging);
  Directory.CreateDirectory(Path.Combine(staging,"roms")); File.Copy(rom,Path.Combine(staging,"roms","dkong.zip"),true);
  // The import folder and tools are deleted before the file list is taken, so they are neither
  // copied to the target nor listed in the manifest.
  Directory.Delete(imports,true); Directory.Delete(Path.Combine(staging,"tools"),true);
  // Checks a few expected outputs of the conversion, so a tool run that produced nothing fails
  // before the target is touched.
  foreach(string a in new[]{"pixels.json","boards.json","music/barrels.wav","music/intro.wav"}) if(!File.Exists(Inside(Path.Combine(staging,"assets"),a))) throw new Exception("Missing generated asset: "+a);
  status("Installing application and documentation...");
  Directory.CreateDirectory(target); Directory.CreateDirectory(backup);
  // names holds every staged file relative to staging, plus the two files written just below;
  // manifestNames starts as a copy of it.
  var names=Directory.GetFiles(staging,"*",SearchOption.AllDirectories).Select(f=>f.Substring(staging.Length+1)).ToList(); names.Add("installed-files.txt"); names.Add("install-variant.txt"); var manifestNames=new List<string>(names); string oldm=Path.Combine(target,"installed-files.txt");
  // Files listed by an earlier install stay listed even if this payload no longer ships them, so
  // the uninstaller still finds them. Inside is called only to throw on an old entry that points
  // outside the target.
  if(File.Exists(oldm)) foreach(string old in File.ReadAllLines(oldm,System.Text.Encoding.UTF8)){ Inside(target,old); if(!manifestNames.Contains(old)) manifestNames.Add(old); }
  File.WriteAllLines(Path.Combine(staging,"installed-files.txt"),manifestNames,System.Text.Encoding.UTF8);
  File.WriteAllText(Path.Combine(staging,"install-variant.txt"),WithRom?"WITH-ROM":"WITHOUT-ROM");
  // An existing file is copied to backup before it is overwritten. The name is added to written
  // before the copy, so a copy that fails partway is still restored or deleted by the rollback.
  foreach(string rel in names){
   string src=Inside(staging,rel), dst=Inside(target,rel), bak=Inside(backup,rel);
   Directory.CreateDirectory(Path.GetDirectoryName(dst));
   if(File.Exists(dst)){ Directory.CreateDirectory(Path.GetDirectoryName(bak)); File.Copy(dst,bak,true); }
   written.Add(rel); File.Copy(src,dst,true);
  }
  // Test mode writes no registry values or shortcuts, so test runs leave nothing outside the
  // install folder.
  if(!TestMode){
   // newKey is true only when the key did not exist before this run, so the rollback never deletes
   // an uninstall entry from an earlier install.
   using(var old=Registry.CurrentUser.OpenSubKey(RegKey)) newKey=old==null; using(var k=Registry.CurrentUser.CreateSubKey(RegKey)){ k.SetValue("DisplayName",Product); k.SetValue("DisplayVersion","1.0.2"); k.SetValue("Publisher","renretix"); k.SetValue("InstallLocation",target); k.SetValue("DisplayIcon",Path.Combine(target,"DonkeyKong.exe")); k.SetValue("UninstallString",Quote(Path.Combine(target,"Uninstall.exe"))); k.SetValue("QuietUninstallString",Quote(Path.Combine(target,"Uninstall.exe"))+" /silent"); k.SetValue("NoModify",1); k.SetValue("NoRepair",1);}
   string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Donkey Kong Arcade by renretix"); Directory.CreateDirectory(dir);
   // Shortcut adds each shortcut that did not already exist to links; the desktop one is made only
   // when requested.
   Shortcut(Path.Combine(dir,"Donkey Kong Arcade.lnk"),Path.Combine(target,"DonkeyKong.exe"),target,links); Shortcut(Path.Combine(dir,"Installation guide.lnk"),Path.Combine(target,"docs","INSTALLATION.html"),target,links); Shortcut(Path.Combine(dir,"Setup guide.lnk"),Path.Combine(target,"docs","SETUP.html"),target,links); Shortcut(Path.Combine(dir,"Uninstall.lnk"),Path.Combine(target,"Uninstall.exe"),target,links); if(desktop) Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Donkey Kong Arcade by renretix.lnk"),Path.Combine(target,"DonkeyKong.exe"),target,links);
  }
  // ok is set only after every step has succeeded. Any earlier exception reaches the catch, which
  // walks written in reverse, restores each backup or deletes the new file, removes a newly
  // created key and new shortcuts, then rethrows.
  ok=true; status("Installation complete.");
 }catch{ foreach(string rel in Enumerable.Reverse(written)){ try{ string dst=Inside(target,rel), bak=Inside(backup,rel); if(File.Exists(bak)) File.Copy(bak,dst,true); else if(File.Exists(dst)) File.Delete(dst); }catch{} } if(newKey) try{Registry.CurrentUser.DeleteSubKeyTree(RegKey,false);}catch{} foreach(string l in links) try{File.Delete(l);}catch{} throw; }
 finally{ try{Directory.Delete(staging,true);}catch{} try{if(Directory.Exists(backup))Directory.Delete(backup,true);}catch{} }
 // Logged only after the finally block has removed the staging and backup folders.
 if(ok) Log("SUCCESS: "+target);
}
/// <summary>
/// Slashes become separators, then the full path must start with the root plus a separator,
/// ignoring case. For root "C:\A", "../B/x" resolves to "C:\B\x" and throws, and an empty relative
/// path resolves to "C:\A" itself and throws too.
/// </summary>
public static string Inside(string root,string relative){ string full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar))); string prefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; if(!full.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid archive path."); return full; }
/// <summary>
/// Embedded quotes are removed, not escaped: a"b becomes "ab".
/// </summary>
public static string Quote(string s){ return "\""+s.Replace("\"","")+"\""; }
/// <summary>
/// Both output streams are read asynchronously while waiting, so a full pipe cannot stall the tool.
/// After 120 seconds the process is killed and the install fails; a nonzero exit code fails it with
/// the tool's error output.
/// </summary>
static void Run(string exe,string args,string cwd){ using(var p=new Process()){ p.StartInfo=new ProcessStartInfo(exe,args){WorkingDirectory=cwd,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true}; p.Start(); var o=p.StandardOutput.ReadToEndAsync(); var e=p.StandardError.ReadToEndAsync(); if(!p.WaitForExit(120000)){p.Kill();p.WaitForExit();throw new Exception("ROM conversion timed out.");} Task.WaitAll(o,e); if(p.ExitCode!=0) throw new Exception("ROM conversion failed: "+e.Result); } }
/// <summary>
/// Each manifest chip must match exactly one archive entry by file name, in any folder and ignoring
/// case, with the exact length and the same lowercase hex SHA-256. Archive entries not in the
/// manifest are ignored. When output is given, each chip's bytes are written there under its
/// manifest name.
/// </summary>
public static void ValidateRom(string rom,string output){ Dictionary<string,Chip> manifest; using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("rom-manifest.json")) using(var r=new StreamReader(s)) manifest=new JavaScriptSerializer().Deserialize<Dictionary<string,Chip>>(r.ReadToEnd()); using(var z=ZipFile.OpenRead(rom)) foreach(var pair in manifest){ var matches=z.Entries.Where(e=>string.Equals(e.Name,pair.Key,StringComparison.OrdinalIgnoreCase)).ToArray(); if(matches.Length!=1 || matches[0].Length!=pair.Value.length) throw new Exception("Unsupported ROM set: missing or invalid "+pair.Key+". This installer requires the supported US dkong set."); byte[] bytes; using(Stream s=matches[0].Open()) using(var m=new MemoryStream()){ s.CopyTo(m); bytes=m.ToArray(); } string h; using(var sha=SHA256.Create()) h=BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); if(h!=pair.Value.sha256) throw new Exception("Unsupported or damaged ROM chip: "+pair.Key); if(output!=null)File.WriteAllBytes(Path.Combine(output,pair.Key),bytes); } }
/// <summary>
/// The shortcut is created through late-bound COM. Both COM objects are released explicitly. A
/// shortcut that did not exist yet is added to created, so a failed install can delete it.
/// </summary>
static void Shortcut(string path,string target,string cwd,List<string> created){ if(!File.Exists(path)) created.Add(path); Type t=Type.GetTypeFromProgID("WScript.Shell"); object shell=Activator.CreateInstance(t); object sc=t.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{path}); Type s=sc.GetType(); s.InvokeMember("TargetPath",BindingFlags.SetProperty,null,sc,new object[]{target}); s.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,sc,new object[]{cwd}); s.InvokeMember("Save",BindingFlags.InvokeMethod,null,sc,null); Marshal.FinalReleaseComObject(sc); Marshal.FinalReleaseComObject(shell); }
/// <summary>
/// busy blocks a second click and closing the window while an install runs; finished turns the
/// Install button into a close button.
/// </summary>
class Wizard : Form { TextBox folder,rom; Button install; Label status; CheckBox desktop; bool busy=false,finished=false;
 public Wizard(string dest,string selected){ Text="Donkey Kong Arcade PC-Port by renretix - Setup 1.0.2"; ClientSize=new Size(700,390); FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen; Font=new Font("Segoe UI",10); BackColor=Color.White;
 Controls.Add(new Label{Text=Product,Font=new Font("Segoe UI",17,FontStyle.Bold),Bounds=new Rectangle(24,20,660,36)}); Controls.Add(new Label{Text=(WithRom? "WITH ROM - ready to install; no ROM selection required." : "WITHOUT ROM - select your dkong.zip; game data is generated during installation."),Bounds=new Rectangle(24,66,650,42)});
 Controls.Add(new Label{Text="Install folder (current Windows user; no administrator rights needed)",Bounds=new Rectangle(24,116,640,25)}); folder=new TextBox{Text=dest,Bounds=new Rectangle(24,144,550,28)}; Controls.Add(folder); var browse=new Button{Text="Browse...",Bounds=new Rectangle(586,143,90,29)}; browse.Click+=delegate{ using(var f=new FolderBrowserDialog()){f.SelectedPath=folder.Text;if(f.ShowDialog()==DialogResult.OK)folder.Text=f.SelectedPath;} }; Controls.Add(browse);
 Controls.Add(new Label{Text="ROM archive",Bounds=new Rectangle(24,186,150,24)}); rom=new TextBox{Text=selected ?? "",Bounds=new Rectangle(24,213,550,28)}; Controls.Add(rom); var sel=new Button{Text="Select ROM...",Bounds=new Rectangle(574,212,102,29)}; sel.Click+=delegate{ using(var f=new OpenFileDialog{Filter="Donkey Kong ROM archive (*.zip)|*.zip",Title="Select your dkong.zip"}) if(f.ShowDialog()==DialogResult.OK)rom.Text=f.FileName; }; Controls.Add(sel);
 desktop=new CheckBox{Text="Create a desktop shortcut",Checked=true,Bounds=new Rectangle(24,260,400,26)}; Controls.Add(desktop); status=new Label{Bounds=new Rectangle(24,297,650,42)}; Controls.Add(status);
 // The control values are read here on the UI thread, because the worker task below must not touch
 // the controls.
 install=new Button{Text="Install",Bounds=new Rectangle(566,345,110,30)}; install.Click+=async delegate{ if(finished){Close();return;} if(busy)return;busy=true;install.Enabled=false;string target=folder.Text, source=rom.Text;bool shortcut=desktop.Checked;
 // Progress messages reach the label through BeginInvoke, which queues the update on the UI thread
 // without making the worker wait for it.
 try{folder.Enabled=rom.Enabled=desktop.Enabled=false; await Task.Run(delegate{ Setup.Install(target,source,shortcut,m=>BeginInvoke(new Action(delegate{status.Text=m;}))); }); status.Text="Installed successfully. Use the Start menu shortcut to play or read the guides."; install.Text="Finish"; install.Enabled=true; finished=true; busy=false; }
 catch(Exception x){ status.Text="Installation failed. Correct the selection and try again."; MessageBox.Show(x.Message,"Setup",MessageBoxButtons.OK,MessageBoxIcon.Error); busy=false; install.Enabled=true; folder.Enabled=rom.Enabled=desktop.Enabled=true; } }; Controls.Add(install);
 // Closing is cancelled while an install runs, so the window cannot go away before the rollback or
 // cleanup has finished.
 FormClosing+=delegate(object s,FormClosingEventArgs e){ if(busy)e.Cancel=true; }; }
}
}
