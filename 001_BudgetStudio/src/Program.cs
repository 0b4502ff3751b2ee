using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows.Forms;
namespace BudgetStudio
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 1 && args[0]=="--uninstall"){Uninstall();return;}
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException+=delegate(object s,ThreadExceptionEventArgs e)
            {
                MessageBox.Show(e.Exception.Message+"\n\nBewaar bij twijfel een reservekopie via Bestand.","Budget Studio",MessageBoxButtons.OK,MessageBoxIcon.Error);
            };
            Subscription.Initialize();
            try
            {
                string folder=Path.Combine(Licensing.Local,"Gegevens");
                string ptr=Path.Combine(Licensing.Local,"gegevensmap.txt");
                if(File.Exists(ptr))folder=File.ReadAllText(ptr).Trim();
                using(DataStore store=new DataStore(folder))using(MainForm form=new MainForm(store,false))
                    Application.Run(form);
            }
            catch(Exception ex)
            {
                MessageBox.Show("Budget Studio kon niet worden geopend. Je bestaande gegevens zijn niet vervangen.\n\n"+
                    ex.Message,"Budget Studio",MessageBoxButtons.OK,MessageBoxIcon.Error);
            }
        }
        public static string InstallPath{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","Budget Studio");}}
        public static string ShortcutPath{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Budget Studio.lnk");}}
        public static string DesktopShortcut{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Budget Studio.lnk");}}
        public static void Shortcut(string target,string destination)
        {
            Type t=Type.GetTypeFromProgID("WScript.Shell"); object shell=Activator.CreateInstance(t); object s=null;
            try
            {
                s=t.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{destination});
                Type st=s.GetType(); st.InvokeMember("TargetPath",BindingFlags.SetProperty,null,s,new object[]{target});
                st.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,s,new object[]{Path.GetDirectoryName(target)});
                st.InvokeMember("Description",BindingFlags.SetProperty,null,s,new object[]{"Budget Studio – maand- en jaarplanning"});
                st.InvokeMember("Save",BindingFlags.InvokeMethod,null,s,null);
            }
            finally{if(s!=null)Marshal.FinalReleaseComObject(s);Marshal.FinalReleaseComObject(shell);}
        }
        static void Uninstall()
        {
            if(MessageBox.Show("Budget Studio verwijderen?\n\nJe begrotingen, reservekopieën en activatie blijven bewaard.","Budget Studio verwijderen",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
            string path=Assembly.GetExecutingAssembly().Location;
            if(!string.Equals(Path.GetDirectoryName(path),InstallPath,StringComparison.OrdinalIgnoreCase)){MessageBox.Show("Verwijderen kan alleen vanuit de geïnstalleerde versie.","Budget Studio");return;}
            try
            {
                foreach(string file in new[]{ShortcutPath,DesktopShortcut})if(File.Exists(file))File.Delete(file);
                using(var k=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall",true))
                    if(k!=null)k.DeleteSubKeyTree("BudgetStudio",false);
                string escaped=path.Replace("'","''"), folder=InstallPath.Replace("'","''");
                string command="Start-Sleep -Seconds 3; Remove-Item -LiteralPath '"+escaped+"' -Force; if ((Get-ChildItem -LiteralPath '"+folder+"' -Force | Measure-Object).Count -eq 0) { Remove-Item -LiteralPath '"+folder+"' -Force }";
                string encoded=Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command));
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe",
                    "-NoProfile -WindowStyle Hidden -EncodedCommand "+encoded){UseShellExecute=false,CreateNoWindow=true,WindowStyle=System.Diagnostics.ProcessWindowStyle.Hidden});
                MessageBox.Show("Budget Studio wordt verwijderd. Je gegevens blijven bewaard.","Budget Studio");
            }
            catch(Exception ex){MessageBox.Show(ex.Message,"Verwijderen");}
        }
    }
    public static class Setup
    {
        public static byte[] Payload()
        {
            using(var resource=Assembly.GetExecutingAssembly().GetManifestResourceStream("BudgetStudio.Application"))
            using(var memory=new MemoryStream())
            {
                if(resource==null)throw new InvalidDataException("Het installatiebestand is beschadigd.");
                resource.CopyTo(memory);return memory.ToArray();
            }
        }
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
            using(Form f=new Form())
            {
                f.Text="Budget Studio installeren";f.ClientSize=new System.Drawing.Size(640,415);f.Font=new System.Drawing.Font("Segoe UI",10);
                f.BackColor=System.Drawing.Color.FromArgb(16,23,36);f.ForeColor=System.Drawing.Color.WhiteSmoke;
                f.StartPosition=FormStartPosition.CenterScreen;f.FormBorderStyle=FormBorderStyle.FixedDialog;f.MaximizeBox=false;f.MinimizeBox=false;
                Label title=Look.Label("Budget Studio",28,28,570,25,true);title.ForeColor=System.Drawing.Color.FromArgb(204,175,255);f.Controls.Add(title);
                Label slogan=Look.Label("Je begroting, op jouw manier.",30,80,570,13,false);f.Controls.Add(slogan);
                f.Controls.Add(Look.Label("Maandplanning · spaarpotjes · jaarafsluiting · eigen kleuren",30,125,580,10,false));
                f.Controls.Add(Look.Label("Installatie voor jouw Windows-gebruiker. Geen beheerder nodig.",30,160,580,10,false));
                Label folder=Look.Label(Program.InstallPath,30,203,580,9,false);folder.Height=40;folder.ForeColor=System.Drawing.Color.FromArgb(168,185,210);f.Controls.Add(folder);
                CheckBox desktop=new CheckBox(){Text="Snelkoppeling op het bureaublad maken",Checked=true,Left=30,Top=257,Width=580,Height=28,ForeColor=System.Drawing.Color.WhiteSmoke};f.Controls.Add(desktop);
                CheckBox launch=new CheckBox(){Text="Budget Studio openen na installatie",Checked=true,Left=30,Top=291,Width=580,Height=28,ForeColor=System.Drawing.Color.WhiteSmoke};f.Controls.Add(launch);
                Label status=Look.Label("Versie 2.1.1 · Polar-abonnement per computer",30,352,390,9,false);f.Controls.Add(status);
                Button install=Look.Button("Installeren",null,155);install.Left=453;install.Top=344;install.Height=39;f.Controls.Add(install);
                install.Click+=delegate(object s,EventArgs e)
                {
                    install.Enabled=false;
                    try
                    {
                        byte[] payload=Payload();
                        int markers=0; byte[] marker=Licensing.Marker;
                        for(int i=0;i<=payload.Length-marker.Length-387;i++)
                        {
                            if(payload[i]!=marker[0])continue;int j=1;
                            while(j<marker.Length&&payload[i+j]==marker[j])j++;
                            if(j==marker.Length)markers++;
                        }
                        if(markers!=1)throw new InvalidDataException("De licentieconfiguratie in het installatiebestand is ongeldig.");
                        string installed=Path.Combine(Program.InstallPath,"Budget Studio.exe");
                        foreach(System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName("Budget Studio"))
                        try{if(string.Equals(p.MainModule.FileName,installed,StringComparison.OrdinalIgnoreCase))throw new IOException("Sluit Budget Studio voordat je deze versie installeert.");}catch(System.ComponentModel.Win32Exception){}
                        if(File.Exists(installed))Licensing.PreserveCustomerPublic(payload,File.ReadAllBytes(installed));
                        Directory.CreateDirectory(Program.InstallPath);DataStore.Atomic(installed,payload);
                        Program.Shortcut(installed,Program.ShortcutPath);if(desktop.Checked)Program.Shortcut(installed,Program.DesktopShortcut);
                        using(Microsoft.Win32.RegistryKey k=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BudgetStudio"))
                        {
                            k.SetValue("DisplayName","Budget Studio");k.SetValue("DisplayVersion","2.1.1");k.SetValue("Publisher","Budget Studio");
                            k.SetValue("InstallLocation",Program.InstallPath);k.SetValue("DisplayIcon",installed);k.SetValue("UninstallString","\""+installed+"\" --uninstall");
                            k.SetValue("NoModify",1,Microsoft.Win32.RegistryValueKind.DWord);k.SetValue("NoRepair",1,Microsoft.Win32.RegistryValueKind.DWord);
                        }
                        status.Text="Installatie voltooid.";if(launch.Checked)System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installed){UseShellExecute=true});
                        f.Close();
                    }
                    catch(Exception ex){MessageBox.Show(f,ex.Message,"Installeren",MessageBoxButtons.OK,MessageBoxIcon.Warning);install.Enabled=true;}
                };
                Application.Run(f);
            }
        }
    }
}
