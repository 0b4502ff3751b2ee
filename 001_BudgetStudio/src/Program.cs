using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows.Forms;
namespace BudgetStudio
{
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
