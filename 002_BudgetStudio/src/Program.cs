/*
 * Starts the Windows Forms app, or runs the uninstaller when started with exactly the argument
 * "--uninstall". A normal start installs a UI-thread error dialog, initializes Subscription, picks
 * the data folder and runs MainForm over a DataStore until the window closes. Shortcut builds .lnk
 * files through the WScript.Shell COM object. The uninstaller removes shortcuts and the uninstall
 * registry entry, then leaves deleting the running exe to a delayed hidden PowerShell process.
 */
using System; using System.IO; using System.Reflection; using System.Windows.Forms;
namespace BudgetStudio {
public static class Program { static System.Threading.ThreadExceptionEventHandler it;
[STAThread] public static void Main(string[] args) {
 Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
 // The match is exact, so a different case or any extra argument falls through to a normal start.
 if(args.Length==1 && args[0]=="--uninstall"){Uninstall();return;}
 // CatchException sends UI-thread exceptions to ThreadException instead of ending the app; this
 // must be set before any form is created.
 Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
 // After the dialog is dismissed the app keeps running.
 Application.ThreadException+=delegate(object s,System.Threading.ThreadExceptionEventArgs e){MessageBox.Show(e.Exception.Message+"\n\nBewaar bij twijfel een reservekopie via Bestand.","Budget Studio",MessageBoxButtons.OK,MessageBoxIcon.Error);};
 Subscription.Initialize();
 try {
  // The data folder defaults to Gegevens under Licensing.Local; a pointer file beside it overrides
  // that.
  string dataPath=Path.Combine(Licensing.Local,"Gegevens"); string pointer=Path.Combine(Licensing.Local,"gegevensmap.txt");
  // The whole file content, trimmed of surrounding whitespace and line breaks, is taken as the
  // path.
  if(File.Exists(pointer)) dataPath=File.ReadAllText(pointer).Trim();
  // The form is disposed before the store, and both are disposed even if Run throws; a failure
  // here reaches the catch below.
  using(DataStore store=new DataStore(dataPath))
  using(MainForm form=new MainForm(store,false))
   Application.Run(form);
 } catch(Exception ex) { MessageBox.Show("Budget Studio kon niet worden geopend. Je bestaande gegevens zijn niet vervangen.\n\n"+ex.Message,"Budget Studio",MessageBoxButtons.OK,MessageBoxIcon.Error); } }
 /// <summary>
 /// Per-user install folder; Uninstall compares the running exe's folder against it.
 /// </summary>
 public static string InstallPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","Budget Studio"); } }
 public static string ShortcutPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Budget Studio.lnk"); } }
 public static string DesktopShortcut { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Budget Studio.lnk"); } }
 /// <summary>
 /// All calls are late-bound through reflection. The finally block releases the shortcut object (if
 /// it was created) and the shell object, even when a call fails.
 /// </summary>
 public static void Shortcut(string target,string destination) { Type t=Type.GetTypeFromProgID("WScript.Shell"); object sh=Activator.CreateInstance(t); object link=null; try { link=t.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,sh,new object[]{destination}); Type l=link.GetType(); l.InvokeMember("TargetPath",BindingFlags.SetProperty,null,link,new object[]{target}); l.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,link,new object[]{Path.GetDirectoryName(target)}); l.InvokeMember("Description",BindingFlags.SetProperty,null,link,new object[]{"Budget Studio – maand- en jaarplanning"}); l.InvokeMember("Save",BindingFlags.InvokeMethod,null,link,null); } finally { if(link!=null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link); System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sh); } }
 static void Uninstall() {
  if(MessageBox.Show("Budget Studio verwijderen?\n\nJe begrotingen, reservekopieën en activatie blijven bewaard.","Budget Studio verwijderen",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
  // A copy running from any other folder is refused, so only the installed exe schedules its own
  // deletion.
  string exe=Assembly.GetExecutingAssembly().Location; if(!string.Equals(Path.GetDirectoryName(exe),InstallPath,StringComparison.OrdinalIgnoreCase)){MessageBox.Show("Verwijderen kan alleen vanuit de geïnstalleerde versie.","Budget Studio");return;}
  try { foreach(string p in new[]{ShortcutPath,DesktopShortcut}) if(File.Exists(p))File.Delete(p);
   // With false, a missing BudgetStudio key raises no error; a missing Uninstall key is skipped.
   using(Microsoft.Win32.RegistryKey k=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall",true))if(k!=null)k.DeleteSubKeyTree("BudgetStudio",false);
   // Single quotes are doubled to fit inside PowerShell literals. The 3-second sleep lets this
   // process exit and release its exe. The folder is removed only when empty, so any other files
   // are kept. PowerShell starts in the temp folder: it won't remove its own current folder.
   string q=exe.Replace("'","''"),dir=InstallPath.Replace("'","''"),cmd="Start-Sleep -Seconds 3; Remove-Item -LiteralPath '"+q+"' -Force; if ((Get-ChildItem -LiteralPath '"+dir+"' -Force | Measure-Object).Count -eq 0) { Remove-Item -LiteralPath '"+dir+"' -Force }";
   // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so the script
   // needs no command-line quoting.
   string enc=Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(cmd));
   // The process is not awaited, so this process can exit and release the exe during the sleep.
   System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe","-NoProfile -WindowStyle Hidden -EncodedCommand "+enc){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetTempPath(),WindowStyle=System.Diagnostics.ProcessWindowStyle.Hidden});
   MessageBox.Show("Budget Studio wordt verwijderd. Je gegevens blijven bewaard.","Budget Studio");
  } catch(Exception ex){MessageBox.Show(ex.Message,"Verwijderen");}
 }
}}
