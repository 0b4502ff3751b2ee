/*
 * A dialog for starting a trial, managing a subscription and entering a license key. Synchronous
 * buttons go through Run, and asynchronous ones through RunAsync. Both show failures as a friendly
 * message box. RunAsync sets busy, disables the action buttons, and afterwards calls
 * UpdateMessage, which rebuilds the button states and status text from Subscription.Access and
 * Subscription.Client. Closing is blocked while busy, and after an activation that grants write
 * access the form closes itself.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BudgetStudio
{
    public sealed class SubscriptionDialog : Form
    {
        private readonly TextBox key;
        private readonly Label message;
        private readonly Button activate, check, deactivate, forget;
        /// <summary>
        /// True while a RunAsync action is in progress. It makes further clicks return early and
        /// cancels FormClosing.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set inside the activation action but acted on only in RunAsync's finally block, after
        /// busy is cleared; closing earlier would be cancelled by the FormClosing handler.
        /// </summary>
        private bool closeAfterActivation;

        public SubscriptionDialog()
        {
            Text = "Budget Studio · proefperiode en abonnement";
            ClientSize = new Size(690, 580); Font = new Font("Segoe UI", 10); BackColor = Look.Back; ForeColor = Look.Text; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            Controls.Add(Look.Label("Je toegang tot Budget Studio", 24, 20, 640, 19, true));
            var desc=Look.Label("Start via Polar je proefperiode van 7 dagen. Daarna wordt het maandabonnement automatisch betaald als je niet opzegt. Controleer de voorwaarden op de betaalpagina.",24,78,640,10,false);desc.Height=75;Controls.Add(desc);
            var open=Look.Button("Proefperiode / abonnement",(s,e)=>Run(()=>Subscription.OpenCheckout()),280);open.SetBounds(24,155,280,36);Controls.Add(open);
            var portal=Look.Button("Abonnement beheren",(s,e)=>Run(()=>{ if(Subscription.Settings==null||string.IsNullOrWhiteSpace(Subscription.Settings.PortalUrl)) MessageBox.Show(this,"Open de link naar je Polar-klantportaal in de e-mail van je aankoop. Daar kun je ook opzeggen en computers vrijmaken.","Abonnement beheren"); else Subscription.OpenUrl(Subscription.Settings.PortalUrl,false);}),280);portal.SetBounds(322,155,280,36);Controls.Add(portal);
            Controls.Add(Look.Label("Licentiesleutel uit je Polar-klantportaal (of bestaande BS1-sleutel)",24,211,640,10,false));key=new TextBox{Left=24,Top=243,Width=640,Height=65,Multiline=true,UseSystemPasswordChar=false,MaxLength=2500,ScrollBars=ScrollBars.Vertical};Controls.Add(key);
            activate=Look.Button("Activeren",async (s,e)=>{ await RunAsync(async()=>{
                // Keys starting with "BS1-" (ordinal, after trimming) are imported locally and
                // grant permanent access without calling the client; any other text goes to the
                // online client.
                if(key.Text.Trim().StartsWith("BS1-",StringComparison.Ordinal)){Activation.ImportLegacy(key.Text.Trim());Subscription.Access.GrantPermanent();}
                else {
                    // Both checks throw, so RunAsync's catch shows the message; the second falls
                    // back to a default text when StartupMessage is null.
                    if(Subscription.Access.Permanent)throw new InvalidOperationException("Je bestaande permanente licentie is al actief.");
                    if(Subscription.Client==null)throw new InvalidOperationException(Subscription.StartupMessage??"Polar is nog niet ingesteld.");
                    await Subscription.Client.Activate(key.Text);
                }
                // Reached only if the import or activation did not throw, so a failed key stays in
                // the box for correction.
                key.Clear();
                // The success dialog appears only when the result allows writing; otherwise the
                // refreshed message area reports the access state.
                if(Subscription.Access.CanWrite)using(var success=new ActivationSuccessDialog())
                {
                    success.ShowDialog(this);
                    closeAfterActivation=true;
                }
            });},180);activate.SetBounds(24,325,180,36);Controls.Add(activate);
            check=Look.Button("Opnieuw controleren",async (s,e)=>await RunAsync(async()=>{if(Subscription.Client!=null)await Subscription.Client.Refresh();}),200);check.SetBounds(216,325,200,36);Controls.Add(check);
            deactivate=Look.Button("Computer vrijmaken",async (s,e)=>{if(MessageBox.Show(this,"Deze computer vrijmaken? Je gegevens blijven behouden; bewerken wordt uitgeschakeld.","Computer vrijmaken",MessageBoxButtons.YesNo)==DialogResult.Yes)await RunAsync(async()=>{if(Subscription.Client!=null)await Subscription.Client.Deactivate();});},230);deactivate.SetBounds(428,325,236,36);Controls.Add(deactivate);
            message=Look.Label("",24,381,640,10,false);message.Height=120;Controls.Add(message);
            forget=Look.Button("Opgeslagen sleutel vergeten",async (s,e)=>{if(MessageBox.Show(this,"Alleen de lokale activatie wissen?\n\nJe begrotingen blijven behouden. Dit maakt de computer niet vrij bij Polar. Doe dat zo nodig in je Polar-klantportaal voordat je opnieuw activeert.","Sleutel vergeten",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)await RunAsync(async()=>{if(Subscription.Client!=null)await Subscription.Client.ForgetLocal();});},285);forget.SetBounds(24,520,285,36);Controls.Add(forget);
            // CancelButton makes Escape close the dialog too, and the FormClosing handler refuses
            // any close while an operation runs.
            var close=Look.Button("Terug naar begroting",(s,e)=>Close(),230);close.SetBounds(434,520,230,36);Controls.Add(close);CancelButton=close;FormClosing+=(s,e)=>{if(busy)e.Cancel=true;};
            UpdateMessage();
        }
        /// <summary>
        /// Unlike RunAsync, this does not set busy or disable buttons.
        /// </summary>
        private void Run(Action action){try{action();}catch(Exception ex){MessageBox.Show(this,PolarLicenses.Friendly(ex),"Polar");}}
        private async Task RunAsync(Func<Task> action)
        {
            // A second click during an operation is ignored rather than queued.
            if(busy)return;
            // The waiting text is temporary; UpdateMessage in the finally block replaces it.
            busy=true;activate.Enabled=check.Enabled=deactivate.Enabled=forget.Enabled=false;message.Text="Even geduld, de licentie wordt gecontroleerd…";
            // The finally block runs after success or failure, so the buttons are always
            // re-enabled.
            try{await action();}catch(Exception ex){MessageBox.Show(this,PolarLicenses.Friendly(ex),"Licentie");}
            finally{busy=false;UpdateMessage();if(closeAfterActivation)Close();}
        }
        /// <summary>
        /// A permanent license disables all four action buttons. The other three also need a
        /// client: for example, with permanent false and Client null, only Activeren stays enabled.
        /// </summary>
        private void UpdateMessage(){bool permanent=Subscription.Access.Permanent;activate.Enabled=!busy&&!permanent;check.Enabled=deactivate.Enabled=forget.Enabled=!busy&&!permanent&&Subscription.Client!=null;message.Text=Subscription.Access.Message+"\n\nZonder geldige online controle kun je gegevens bekijken en exporteren. Bewerken vereist een geldige proefperiode of een geldig abonnement.";}
    }
}
