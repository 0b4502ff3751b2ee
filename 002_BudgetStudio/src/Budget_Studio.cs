/*
 * Implements device-bound activation and public Polar licensing settings for the desktop app.
 * Licensing derives a device code from the Windows machine GUID, signs payloads into "BS1-" codes
 * and verifies them against a 387-byte public key that follows a marker in an embedded resource or
 * a binary. Activation checks a saved license file named after the key's hash, or shows a dialog
 * that verifies and atomically stores a pasted code. PolarSettings fills a fixed marked slot with
 * validated JSON, LicenseAccess gates writes by a clamped deadline or a permanent grant, and
 * PolarStateStore keeps activation state encrypted per Windows user.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
namespace BudgetStudio {
    /// <summary>
    /// Shared primitives for issuing, checking and locating publisher keys; every key blob here is
    /// the 384-byte modulus followed by the 3-byte exponent.
    /// </summary>
    public static class Licensing{
        /// <summary>
        /// A 384-byte modulus is a 3072-bit key, matching Rsa(); the combined blob is 387 bytes and
        /// every key check compares against that exact length.
        /// </summary>
        public const int ModulusLength=384,ExponentLength=3;
        /// <summary>
        /// Placed directly before the key bytes in the resource and in application binaries, so
        /// byte scans can find the key slot.
        /// </summary>
        public static readonly byte[] Marker=Encoding.ASCII.GetBytes("BUDGET-STUDIO-PUBLISHER-KEY-V1:");
        public static string Local{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Budget Studio");}}
        /// <summary>
        /// The ephemeral, non-persisted key container means generating or importing a key leaves
        /// nothing behind in the machine's key store.
        /// </summary>
        public static RSACryptoServiceProvider Rsa(){var r=new RSACryptoServiceProvider(3072,new CspParameters(24){Flags=CspProviderFlags.CreateEphemeralKey});r.PersistKeyInCsp=false;return r;}
        /// <summary>
        /// Verify compares the payload's device field with this exact string, so changing the
        /// prefix, the trim/lowercase step or the 32-character cut invalidates every code issued
        /// before.
        /// </summary>
        public static string Device(){
            // The 64-bit registry view is opened explicitly so the GUID read does not depend on
            // the process bitness.
            using(var root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64))using(var key=root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")){
                var id=(key==null?null:key.GetValue("MachineGuid"))as string;
                if(String.IsNullOrWhiteSpace(id))throw new InvalidOperationException("De Windows-apparaatcode kan niet worden gelezen.");
                return Brand.Hash(Encoding.UTF8.GetBytes("BudgetStudio.Desktop.1\n"+id.Trim().ToLowerInvariant())).Substring(0,32);
            }
        }
        /// <summary>
        /// URL-safe Base64 without padding, e.g. bytes 00 01 02 03 give "AAECAw==", which becomes
        /// "AAECAw".
        /// </summary>
        public static string Encode(byte[] b){return Convert.ToBase64String(b).TrimEnd('=').Replace('+','-').Replace('/','_');}
        /// <summary>
        /// Restores padding to a multiple of four: length 6 gives (6+3)/4*4 = 8, so two '=' are
        /// added. Malformed input throws FormatException, which Verify turns into false.
        /// </summary>
        public static byte[] Decode(string s){s=s.Replace('-','+').Replace('_','/');return Convert.FromBase64String(s.PadRight((s.Length+3)/4*4,'='));}
        /// <summary>
        /// Builds five newline-separated lines: format tag, version "1", device, a fresh random
        /// GUID so repeated codes differ, and the name. Control characters are refused in the name
        /// because a newline would add a field and Verify requires exactly five.
        /// </summary>
        public static string Payload(string device,string name){
            if(!Regex.IsMatch(device??"","\\A[A-F0-9]{32}\\z"))throw new ArgumentException("Vul de apparaatcode uit het activeringsvenster in.");
            if(String.IsNullOrWhiteSpace(name)||name.Length>100||name.Any(char.IsControl))throw new ArgumentException("Vul een klantnaam in (maximaal 100 tekens).");
            return "BudgetStudio.Desktop.1\n1\n"+device+"\n"+Guid.NewGuid().ToString("N")+"\n"+name;
        }
        /// <summary>
        /// Yields the modulus-then-exponent blob that Verify splits at ModulusLength; Verify
        /// rejects it unless it totals exactly 387 bytes.
        /// </summary>
        public static byte[] Public(RSACryptoServiceProvider rsa){RSAParameters p=rsa.ExportParameters(false);return p.Modulus.Concat(p.Exponent).ToArray();}
        /// <summary>
        /// The code is "BS1-", the encoded payload, a dot, then the encoded SHA-256 signature of
        /// those same payload bytes.
        /// </summary>
        public static string Issue(RSACryptoServiceProvider rsa,string device,string name){
            byte[] payload=Encoding.UTF8.GetBytes(Payload(device,name));
            return "BS1-"+Encode(payload)+"."+Encode(rsa.SignData(payload,CryptoConfig.MapNameToOID("SHA256")));
        }
        /// <summary>
        /// Returns true only when the signature matches the key and the signed fields name this
        /// device; owner is nulled first, so any failure leaves it null.
        /// </summary>
        public static bool Verify(byte[] key,string device,string code,out string owner){
            owner=null;
            // Cheap shape checks run before any decoding; the 2500-character limit equals the
            // activation text box's MaxLength.
            if(key==null||key.Length!=ModulusLength+ExponentLength||String.IsNullOrWhiteSpace(code)||code.Length>2500||!code.Trim().StartsWith("BS1-",StringComparison.Ordinal))return false;
            try{
                string[] parts=code.Trim().Substring(4).Split('.');
                if(parts.Length!=2)return false;
                byte[] payload=Decode(parts[0]),signature=Decode(parts[1]);
                // An RSA signature is as long as the modulus, so any other length cannot verify
                // and is rejected early.
                if(signature.Length!=ModulusLength)return false;
                using(var rsa=Rsa()){
                    rsa.ImportParameters(new RSAParameters{Modulus=key.Take(ModulusLength).ToArray(),Exponent=key.Skip(ModulusLength).ToArray()});
                    if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature))return false;
                }
                // Fields are parsed only after the signature check, so every value read here was
                // produced by the key holder.
                string[] fields=Encoding.UTF8.GetString(payload).Split('\n');
                Guid id;
                if(fields.Length!=5||fields[0]!="BudgetStudio.Desktop.1"||fields[1]!="1"||fields[2]!=device||!Guid.TryParseExact(fields[3],"N",out id)||String.IsNullOrWhiteSpace(fields[4])||fields[4].Any(char.IsControl))return false;
                owner=fields[4];return true;
            }catch(FormatException){return false;}catch(CryptographicException){return false;}
        }
        /// <summary>
        /// Reads the key stored in this assembly's resource behind the marker; Activation treats
        /// the InvalidDataException thrown here as "not activatable".
        /// </summary>
        public static byte[] ReadPublic(){
            using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("BudgetStudio.PublicKey")){
                if(stream==null)throw new InvalidDataException("De uitgeversconfiguratie ontbreekt.");
                using(var br=new BinaryReader(stream)){
                    if(!br.ReadBytes(Marker.Length).SequenceEqual(Marker))throw new InvalidDataException("Ongeldige uitgeversconfiguratie.");
                    // A short read or an all-zero key is refused, so only a filled-in key slot is
                    // ever returned.
                    byte[] key=br.ReadBytes(ModulusLength+ExponentLength);if(key.Length!=ModulusLength+ExponentLength||key.All(x=>x==0))throw new InvalidDataException("Deze versie is een uitgeverssjabloon. Maak eerst een klantinstaller met Budget Studio Uitgever.");return key;
                }
            }
        }
        /// <summary>
        /// Scans a whole binary for marker occurrences with room for a full key after them,
        /// skipping all-zero slots. Each candidate must import as RSA parameters or a
        /// CryptographicException escapes; a second filled slot throws, and null means none.
        /// </summary>
        public static byte[] FindCustomerPublic(byte[] application){
            byte[] found=null;
            // The upper bound keeps i plus marker plus 387 key bytes inside the array, so the
            // reads below cannot run past the end.
            for(int i=0;i<=application.Length-Marker.Length-ModulusLength-ExponentLength;i++){
                if(application[i]!=Marker[0])continue;int j=1;while(j<Marker.Length&&application[i+j]==Marker[j])j++;
                if(j!=Marker.Length)continue;
                byte[] key=application.Skip(i+Marker.Length).Take(ModulusLength+ExponentLength).ToArray();
                if(key.All(x=>x==0))continue;using(var rsa=Rsa())rsa.ImportParameters(new RSAParameters{Modulus=key.Take(ModulusLength).ToArray(),Exponent=key.Skip(ModulusLength).ToArray()});
                if(found!=null)throw new InvalidDataException("Meer dan één oude uitgeverssleutel gevonden.");found=key;
            }
            return found;
        }
        /// <summary>
        /// Copies the previous binary's key into the new one when the new one has none yet. If
        /// target already holds a key nothing changes; if previous has none nothing changes;
        /// otherwise exactly one zero-filled slot must exist, else it throws.
        /// </summary>
        public static void PreserveCustomerPublic(byte[] target,byte[] previous){if(FindCustomerPublic(target)!=null)return;byte[] old=FindCustomerPublic(previous);if(old==null)return;int at=-1;for(int i=0;i<=target.Length-Marker.Length-ModulusLength-ExponentLength;i++){if(target[i]!=Marker[0])continue;int j=1;while(j<Marker.Length&&target[i+j]==Marker[j])j++;if(j!=Marker.Length)continue;if(target.Skip(i+Marker.Length).Take(ModulusLength+ExponentLength).All(x=>x==0)){if(at>=0)throw new InvalidDataException("Meer dan één nieuw sleutelvak gevonden.");at=i+Marker.Length;}}if(at<0)throw new InvalidDataException("Het nieuwe sleutelvak ontbreekt.");Buffer.BlockCopy(old,0,target,at,old.Length);}
    }
    /// <summary>
    /// Decides at startup whether this device holds a valid license for the embedded key, and
    /// records the licensed name.
    /// </summary>
    public static class Activation {
        /// <summary>
        /// Set through Verify's out parameter, so a failed check also resets it to null.
        /// </summary>
        public static string Owner;
        public static bool TryExisting(){
            // The license path includes the key's hash, so installers built with different
            // publisher keys keep separate license files. Files of 10000 bytes or more are
            // ignored.
            try{byte[] key=Licensing.ReadPublic();string file=Path.Combine(Licensing.Local,"Activatie",Brand.Hash(key)+".lic");return File.Exists(file)&&new FileInfo(file).Length<10000&&Licensing.Verify(key,Licensing.Device(),File.ReadAllText(file),out Owner);}catch(InvalidDataException){return false;}catch(IOException){return false;}catch(CryptographicException){return false;}catch(UnauthorizedAccessException){return false;}
        }
        /// <summary>
        /// Stores an existing code after verifying it against the embedded key; a missing or
        /// template key is reported as needing the original seller's update installer.
        /// </summary>
        public static void ImportLegacy(string code){
            byte[] key;
            try{key=Licensing.ReadPublic();}catch(InvalidDataException){throw new InvalidOperationException("Gebruik voor je bestaande licentie de update-installer van je oorspronkelijke verkoper. Die bevat de juiste openbare sleutel.");}
            string owner;if(!Licensing.Verify(key,Licensing.Device(),code,out owner))throw new InvalidOperationException("Deze bestaande sleutel is niet geldig voor deze computer en uitgever.");
            DataStore.Atomic(Path.Combine(Licensing.Local,"Activatie",Brand.Hash(key)+".lic"),Encoding.UTF8.GetBytes(code));Owner=owner;
        }
        /// <summary>
        /// Returns true at once for a valid stored license; otherwise shows a modal dialog and
        /// returns true only if a pasted code was verified and saved.
        /// </summary>
        public static bool Allow(){
            try{
                byte[] key=Licensing.ReadPublic();string device=Licensing.Device();string file=Path.Combine(Licensing.Local,"Activatie",Brand.Hash(key)+".lic");
                if(File.Exists(file)&&new FileInfo(file).Length<10000&&Licensing.Verify(key,device,File.ReadAllText(file),out Owner))return true;
                using(var f=new Form()){
                    f.Text="Budget Studio activeren";f.ClientSize=new Size(670,390);f.Font=new Font("Segoe UI",10);
                    f.BackColor=Color.FromArgb(16,23,36);f.ForeColor=Color.WhiteSmoke;f.StartPosition=FormStartPosition.CenterScreen;
                    f.FormBorderStyle=FormBorderStyle.FixedDialog;f.MaximizeBox=false;f.MinimizeBox=false;
                    var head=new Label{Text="Welkom bij Budget Studio",Font=new Font("Segoe UI",19,FontStyle.Bold),Left=24,Top=22,Width=620,Height=40};f.Controls.Add(head);
                    f.Controls.Add(new Label{Text="Eenmalig activeren met een sleutel voor deze computer.",Left=26,Top=72,Width=620,Height=25});
                    f.Controls.Add(new Label{Text="1. Stuur je apparaatcode naar de verkoper",Left=26,Top=115,Width=610,Height=25});
                    var machine=new TextBox{Text=device,ReadOnly=true,Left=26,Top=145,Width=450};f.Controls.Add(machine);
                    // If the clipboard is unavailable, the code is selected in the read-only box
                    // so the user can copy it by hand.
                    var copy=new Button{Text="Kopieer code",Left=490,Top=142,Width=150,Height=32};copy.Click+=delegate{try{Clipboard.SetText(device);}catch(ExternalException){machine.SelectAll();machine.Focus();}};f.Controls.Add(copy);
                    f.Controls.Add(new Label{Text="2. Plak de ontvangen activatiesleutel",Left=26,Top=192,Width=610,Height=25});
                    var input=new TextBox{Left=26,Top=224,Width=614,Height=82,Multiline=true,MaxLength=2500,ScrollBars=ScrollBars.Vertical};f.Controls.Add(input);
                    var activate=new Button{Text="Activeren",Left=480,Top=328,Width=160,Height=36};f.Controls.Add(activate);
                    // An invalid code only shows a warning and returns, so the dialog stays open
                    // for another attempt.
                    activate.Click+=delegate{
                        string owner;
                        if(!Licensing.Verify(key,device,input.Text,out owner)){MessageBox.Show(f,"Deze sleutel is niet geldig voor Budget Studio op deze computer.","Activatie",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);return;}
                        // The trimmed text is saved. Setting DialogResult closes the modal form,
                        // and a save failure keeps it open with the error shown.
                        try{DataStore.Atomic(file,Encoding.UTF8.GetBytes(input.Text.Trim()));Owner=owner;f.DialogResult=DialogResult.OK;}catch(Exception x){MessageBox.Show(f,x.Message,"Activatie opslaan");}
                    };
                    f.ActiveControl=input;return f.ShowDialog()==DialogResult.OK;
                }
            }catch(Exception ex){MessageBox.Show(ex.Message,"Budget Studio",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);return false;}
        }
    }
    /// <summary>
    /// Public Polar checkout settings; the installer carries them as JSON inside a fixed 4096-byte
    /// slot after the marker, and the publisher keeps its own copy as a JSON file.
    /// </summary>
    public sealed class PolarSettings{
        public const int SlotLength=4096;
        public static readonly byte[] Marker=Encoding.ASCII.GetBytes("BUDGET-STUDIO-POLAR-CONFIG-V1:");
        public string OrganizationId{get;set;}
        public string BenefitId{get;set;}
        public string YearBenefitId{get;set;}
        public string CheckoutUrl{get;set;}
        public string PortalUrl{get;set;}
        public bool Sandbox{get;set;}
        public string ApiBase{get{return Sandbox?"https://sandbox-api.polar.sh":"https://api.polar.sh";}}
        /// <summary>
        /// Combines organization, benefit and environment, so switching any of them gives a
        /// different value.
        /// </summary>
        public string Binding{get{return OrganizationId+"/"+BenefitId+"/"+(Sandbox?"sandbox":"production");}}
        /// <summary>
        /// Reports whether Validate passes, swallowing its exception.
        /// </summary>
        public bool Ready{get{try{Validate();return true;}catch{return false;}}}
        /// <summary>
        /// Requires non-empty organization and benefit GUIDs, an optional distinct yearly benefit
        /// GUID, a checkout link on the checkout host of the chosen environment, and an optional
        /// valid portal link.
        /// </summary>
        public void Validate(){Guid id;
            if(!Guid.TryParse(OrganizationId,out id)||id==Guid.Empty||!Guid.TryParse(BenefitId,out id)||id==Guid.Empty)throw new InvalidDataException("De Polar-organisatie en het licentierecht zijn nog niet ingesteld.");if(!String.IsNullOrWhiteSpace(YearBenefitId)){if(!Guid.TryParse(YearBenefitId,out id)||id==Guid.Empty||String.Equals(YearBenefitId,BenefitId,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Ongeldig jaarlicentierecht.");}if(!SafeUrl(CheckoutUrl,true))throw new InvalidDataException("Vul een geldige HTTPS-betaallink van Polar in.");Uri checkout=new Uri(CheckoutUrl);if(checkout.Host!=(Sandbox?"sandbox-buy.polar.sh":"buy.polar.sh"))throw new InvalidDataException("De betaallink en de gekozen test- of productieomgeving komen niet overeen.");
            if(!String.IsNullOrWhiteSpace(PortalUrl)&&!SafeUrl(PortalUrl,false))throw new InvalidDataException("Vul een geldige HTTPS-portaallink van Polar in.");
        }
        /// <summary>
        /// Accepts only absolute https links on the default port with no user info or fragment;
        /// checkout links must also be on a Polar checkout host with a path starting "/polar_cl_",
        /// and portal links on a Polar site host.
        /// </summary>
        public static bool SafeUrl(string value,bool checkout){Uri u;if(!Uri.TryCreate(value,UriKind.Absolute,out u)||u.Scheme!="https"||!u.IsDefaultPort||u.UserInfo.Length!=0||u.Fragment.Length!=0)return false;if(checkout)return (u.Host=="buy.polar.sh"||u.Host=="sandbox-buy.polar.sh")&&u.AbsolutePath.StartsWith("/polar_cl_",StringComparison.Ordinal);return (u.Host=="polar.sh"||u.Host=="sandbox.polar.sh");}
        public static PolarSettings Read(){
            using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("BudgetStudio.Polar")){
                if(stream==null)throw new InvalidDataException("De Polar-instellingen ontbreken.");
                using(var br=new BinaryReader(stream)){
                    if(!br.ReadBytes(Marker.Length).SequenceEqual(Marker))throw new InvalidDataException("Ongeldige Polar-instellingen.");
                    byte[] data=br.ReadBytes(SlotLength);if(data.Length!=SlotLength)throw new InvalidDataException("Onvolledige Polar-instellingen.");
                    // The slot is zero-filled after the JSON, so trailing NULs are stripped before
                    // parsing; an all-zero slot (the template) gives empty settings.
                    return DataStore.Serializer().Deserialize<PolarSettings>(Encoding.UTF8.GetString(data).TrimEnd('\0'))??new PolarSettings();
                }
            }
        }
        /// <summary>
        /// Validates and serializes first, then requires exactly one marker; JSON must be under
        /// 4096 bytes. A 300-byte JSON leaves 3796 zero bytes in the cleared slot, which Read trims
        /// off again.
        /// </summary>
        public static void Patch(byte[] template,PolarSettings settings){settings.Validate();byte[] data=Encoding.UTF8.GetBytes(DataStore.Serializer().Serialize(settings));if(data.Length>=SlotLength)throw new InvalidDataException("De Polar-instellingen zijn te lang.");
            int at=-1; for(int i=0;i<=template.Length-Marker.Length-SlotLength;i++){if(template[i]!=Marker[0])continue;int k=1;while(k<Marker.Length&&template[i+k]==Marker[k])k++;if(k!=Marker.Length)continue;if(at>=0)throw new InvalidDataException("Meer dan één Polar-configuratie gevonden.");at=i+Marker.Length;}
            if(at<0)throw new InvalidDataException("Het Polar-configuratievak ontbreekt.");
            Array.Clear(template,at,SlotLength);Buffer.BlockCopy(data,0,template,at,data.Length);
        }
        private static string PublisherFile{get{return Path.Combine(Licensing.Local,"Uitgever","polar-settings.json");}}
        /// <summary>
        /// A saved publisher file takes precedence over the settings embedded in the running
        /// assembly.
        /// </summary>
        public static PolarSettings PublisherRead(){return File.Exists(PublisherFile)?DataStore.Serializer().Deserialize<PolarSettings>(File.ReadAllText(PublisherFile)):Read();}
        public static void ConfigurePublisher(IWin32Window parent){
            PolarSettings current=PublisherRead();
            using(var form=new Form()){
                form.Text="Polar instellen · alleen openbare gegevens";form.ClientSize=new Size(710,555);form.Font=new Font("Segoe UI",10);
                form.BackColor=Look.Back;form.ForeColor=Look.Text;form.StartPosition=FormStartPosition.CenterParent;form.FormBorderStyle=FormBorderStyle.FixedDialog;form.MaximizeBox=false;form.MinimizeBox=false;
                string[] labels={"Organisatie-ID","License Keys Benefit ID","Openbare betaallink","Klantenportaallink (optioneel)"};string[] values={current.OrganizationId,current.BenefitId,current.CheckoutUrl,current.PortalUrl};
                TextBox[] fields=new TextBox[4];
                // Rows are 78 pixels apart, with each label 28 pixels above its text box.
                for(int i=0;i<4;i++){form.Controls.Add(Look.Label(labels[i],24,20+i*78,660,10,false));fields[i]=new TextBox{Left=24,Top=48+i*78,Width=660,Text=values[i]??""};form.Controls.Add(fields[i]);}
                CheckBox sandbox=new CheckBox{Text="Testomgeving (gebruik aparte Polar-testgegevens)",Left=24,Top=340,Width=660,Height=30,Checked=current.Sandbox};form.Controls.Add(sandbox);
                Label note=Look.Label("Stel in Polar in: maandelijks abonnement, 7 dagen proefperiode, betaalmethode vooraf en één computer per licentie. Deze instellingen wijzigen geen producten in Polar. Vul hier nooit een API-key in.",24,390,660,10,false);note.Height=72;form.Controls.Add(note);
                // Validate runs before the atomic write, so only settings that pass it are stored;
                // errors keep the dialog open with a friendly message.
                Button save=Look.Button("Opslaan",delegate{try{var s=new PolarSettings{OrganizationId=fields[0].Text.Trim(),BenefitId=fields[1].Text.Trim(),CheckoutUrl=fields[2].Text.Trim(),PortalUrl=fields[3].Text.Trim(),Sandbox=sandbox.Checked};s.Validate();DataStore.Atomic(PublisherFile,Encoding.UTF8.GetBytes(DataStore.Serializer().Serialize(s)));form.DialogResult=DialogResult.OK;}catch(Exception ex){MessageBox.Show(form,PolarLicenses.Friendly(ex),"Polar-instellingen");}},160);save.SetBounds(524,490,160,36);form.Controls.Add(save);
                Button cancel=Look.Button("Annuleren",delegate{form.Close();},160);cancel.SetBounds(350,490,160,36);form.Controls.Add(cancel);
                form.CancelButton=cancel;form.AcceptButton=save;form.ShowDialog(parent);
            }
        }
    }
    /// <summary>
    /// Gates data changes: when Enabled, writes need a permanent grant or an unexpired timed grant,
    /// while reading and exporting stay possible.
    /// </summary>
    public sealed class LicenseAccess{
        private readonly Func<double> seconds;private double deadline;    public bool Enabled{get;set;}
        public bool Permanent{get;private set;}
        public string Message{get;private set;}
        /// <summary>
        /// The default clock counts Stopwatch ticks in seconds, so changing the wall clock does not
        /// move the deadline.
        /// </summary>
        public LicenseAccess():this(()=>(double)Stopwatch.GetTimestamp()/Stopwatch.Frequency){}
        public LicenseAccess(Func<double>clock){seconds=clock;Message="Voer je licentiesleutel in om Budget Studio te gebruiken.";}
        /// <summary>
        /// With Enabled false every write is allowed regardless of grants.
        /// </summary>
        public bool CanWrite{get{return !Enabled||Permanent||seconds()<deadline;}}
        /// <summary>
        /// The duration is clamped to 0..300 seconds: Grant(900) lasts 300 seconds, and Grant(-5)
        /// sets the deadline to now, so writing stops at once.
        /// </summary>
        public void Grant(double duration){Permanent=false;deadline=seconds()+Math.Max(0,Math.Min(duration,300));Message="Proefperiode of abonnement actief · online gecontroleerd.";}
        public void GrantPermanent(){Permanent=true;Message="Bestaande permanente licentie actief.";}
        /// <summary>
        /// Clears both the permanent flag and the deadline, so writing is refused until the next
        /// grant.
        /// </summary>
        public void Lock(string message){Permanent=false;deadline=0;Message=message;}
        public void RequireWrite(){if(!CanWrite)throw new InvalidOperationException("Alleen lezen: "+Message+" Je kunt je gegevens blijven bekijken en exporteren.");}
    }
    public sealed class PolarState{public string Binding{get;set;}public string Device{get;set;}public string Key{get;set;}public string ActivationId{get;set;}}
    public sealed class PolarStateStore:IPolarStateStore{
        /// <summary>
        /// The extra entropy must match between Protect and Unprotect, so changing it makes
        /// existing state files unreadable.
        /// </summary>
        private static readonly byte[] entropy=Encoding.UTF8.GetBytes("BudgetStudio.Polar.State.1");private readonly string file;
        public PolarStateStore(string path){file=path;}
        /// <summary>
        /// Missing file gives null; files over 32768 bytes are refused. CurrentUser scope means
        /// only the same Windows user can decrypt, and the decrypted bytes are wiped after parsing.
        /// </summary>
        public PolarState Load(){if(!File.Exists(file))return null;if(new FileInfo(file).Length>32768)throw new InvalidDataException("Ongeldige opgeslagen activatie.");byte[] data=ProtectedData.Unprotect(File.ReadAllBytes(file),entropy,DataProtectionScope.CurrentUser);try{return DataStore.Serializer().Deserialize<PolarState>(Encoding.UTF8.GetString(data));}finally{Array.Clear(data,0,data.Length);} }
        /// <summary>
        /// The plaintext JSON is wiped after encryption, and only the encrypted bytes reach disk
        /// through the atomic write.
        /// </summary>
        public void Save(PolarState state){byte[] data=Encoding.UTF8.GetBytes(DataStore.Serializer().Serialize(state));try{DataStore.Atomic(file,ProtectedData.Protect(data,entropy,DataProtectionScope.CurrentUser));}finally{Array.Clear(data,0,data.Length);} }
        /// <summary>
        /// Deletes the stored state when present; Load then returns null.
        /// </summary>
        public void Clear(){if(File.Exists(file))File.Delete(file);}    }
    public sealed class PolarReply{public int Status;public Dictionary<string,object> Data;public DateTimeOffset ServerUtc;}}
