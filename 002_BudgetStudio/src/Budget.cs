/*
 * Shared look and small building blocks for the app's Windows Forms screens. Look keeps one global
 * dark/light switch, and its palette properties recompute on every read, so controls built after a
 * toggle get the new colours while existing ones keep theirs. BrandBadge paints a logo of rising
 * bars and an arrow, scaled to its own size. EntryDialog stacks labelled inputs downward using a
 * running offset; callers add every input first and then call Finish once to place the buttons and
 * size the form. Both saving and action buttons check Subscription write access before running
 * their callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BudgetStudio {
public static class Look {
    /// <summary>
    /// Back, Panel, Text and Muted read Dark on each access; Accent does not depend on it.
    /// </summary>
    public static bool Dark = true; public static Color Accent = Color.FromArgb(0,188,239);
    public static Color Back { get { return Dark ? Color.FromArgb(6,15,28) : Color.FromArgb(240,243,250); } }
    public static Color Panel { get { return Dark ? Color.FromArgb(16,31,50) : Color.White; } }
    public static Color Text { get { return Dark ? Color.FromArgb(235,240,250) : Color.FromArgb(30,40,60); } }
    public static Color Muted { get { return Dark ? Color.FromArgb(167,185,211) : Color.FromArgb(85,101,126); } }
    public static Button Button(string text, EventHandler click, int width=130) { var b=new Button{Text=text,Width=width,Height=35,FlatStyle=FlatStyle.Flat,BackColor=Panel,ForeColor=Text,Margin=new Padding(0,0,8,0),Cursor=Cursors.Hand}; b.FlatAppearance.BorderColor=Color.FromArgb(78,91,117); b.Click+=click; return b; }
    /// <summary>
    /// Labels with a font size above 15 are 40 px tall, others 26 px.
    /// </summary>
    public static Label Label(string text,int x,int y,int width,int size=10,bool bold=false) { return new Label{Text=text,Left=x,Top=y,Width=width,Height=size>15?40:26,Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular),ForeColor=Text,BackColor=Color.Transparent}; }
    /// <summary>
    /// Blends each channel linearly and returns an opaque colour; for example, Panel in dark mode
    /// (16,31,50) mixed 0.25 toward Accent (0,188,239) gives (12,70,97).
    /// </summary>
    public static Color Mix(Color a, Color b, double w) { return Color.FromArgb((int)(a.R*(1-w)+b.R*w), (int)(a.G*(1-w)+b.G*w), (int)(a.B*(1-w)+b.B*w)); }
    /// <summary>
    /// Uses weighted luminance, so dark Panel (16,31,50) scores about 29 and counts as dark, while
    /// white scores 255.
    /// </summary>
    public static bool Light(Color c) { return c.R*0.299+c.G*0.587+c.B*0.114 > 150; }
    /// <summary>
    /// A selected row is filled with Panel tinted 25% toward Accent. Index -1 gets only the
    /// background. NoPrefix shows '&amp;' literally instead of treating it as a mnemonic.
    /// </summary>
    public static void StyleChoice(ComboBox c) { c.DrawMode=DrawMode.OwnerDrawFixed; c.ItemHeight=24; c.FlatStyle=FlatStyle.Flat; c.BackColor=Panel; c.ForeColor=Text; c.DrawItem+=(s,e)=> { using(var b=new SolidBrush((e.State&DrawItemState.Selected)!=0?Mix(Panel,Accent,0.25):Panel)) e.Graphics.FillRectangle(b,e.Bounds); if(e.Index>=0) TextRenderer.DrawText(e.Graphics,Convert.ToString(c.Items[e.Index]),c.Font,new Rectangle(e.Bounds.X+7,e.Bounds.Y,e.Bounds.Width-9,e.Bounds.Height),Text,TextFormatFlags.VerticalCenter|TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis); }; }
}

public class BrandBadge : Control {
    public BrandBadge() { DoubleBuffered=true; BackColor=Look.Panel; }
    protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias;
        using(var only=new LinearGradientBrush(new Rectangle(0,0,Width,Height),Color.FromArgb(0,225,242),Color.FromArgb(0,119,255),90f)) {
            // Three bars, each 22% of the width, with tops at 64%, 43% and 19% of the height, all
            // ending near the bottom edge.
            g.FillRectangle(only,1,Height*0.64f,Width*0.22f,Height*0.34f); g.FillRectangle(only,Width*0.32f,Height*0.43f,Width*0.22f,Height*0.55f); g.FillRectangle(only,Width*0.64f,Height*0.19f,Width*0.22f,Height*0.79f);
        }
        // An arrowed polyline rises from the left middle to the top-right corner.
        using(var line=new Pen(Color.FromArgb(0,186,248),2.4f)) { line.EndCap=LineCap.ArrowAnchor; g.DrawLines(line,new[]{new PointF(2,Height*0.46f),new PointF(Width*0.30f,Height*0.21f),new PointF(Width*0.53f,Height*0.26f),new PointF(Width*0.88f,2)}); }
    }
}

public class EntryDialog : Form {
    /// <summary>
    /// Y position of the next control. Each helper adds its own row height: 70 for fields and
    /// choices, 42 for checks, 52 for hints and 48 for action buttons.
    /// </summary>
    int next=22;
    public EntryDialog(string title,int height=480) {
        Text=title; ClientSize=new Size(560,height); Font=new Font("Segoe UI",10); BackColor=Look.Back; ForeColor=Look.Text; StartPosition=FormStartPosition.CenterParent; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false; AutoScroll=true;
    }
    public TextBox Field(string label,string value) { Controls.Add(Look.Label(label,24,next,505)); var t=new TextBox{Left=24,Top=next+28,Width=505,Text=value??"",BackColor=Look.Panel,ForeColor=Look.Text,BorderStyle=BorderStyle.FixedSingle}; Controls.Add(t); next+=70; return t; }
    /// <summary>
    /// Clamps the selection into range, so with three options a requested 5 becomes 2 and -1
    /// becomes 0.
    /// </summary>
    public ComboBox Choice(string label,string[] options,int selected) { Controls.Add(Look.Label(label,24,next,505)); var c=new ComboBox{Left=24,Top=next+28,Width=505,DropDownStyle=ComboBoxStyle.DropDownList}; c.Items.AddRange(options); c.SelectedIndex=Math.Max(0,Math.Min(selected,options.Length-1)); Controls.Add(c); next+=70; return c; }
    public CheckBox Check(string label,bool value) { var c=new CheckBox{Text=label,Checked=value,Left=24,Top=next,Width=510,Height=30,ForeColor=Look.Text}; Controls.Add(c); next+=42; return c; }
    public void Hint(string value) { var l=Look.Label(value,24,next,505); l.Height=48; l.ForeColor=Look.Muted; Controls.Add(l); next+=52; }
    public void ActionButton(string text,EventHandler action) { var b=Look.Button(text,(s,e)=> { if(!Subscription.Access.CanWrite) { MessageBox.Show(this,"Alleen lezen. Open Licentie en abonnement om je toegang te controleren.","Budget Studio"); return; } action(s,e); },240); b.Left=24; b.Top=next; Controls.Add(b); next+=48; }
    public void Finish(Action validate) {
        // Reads next, so it must come after every input is added; it grows the form to leave room
        // for the buttons.
        Height=Math.Max(Height,next+108);
        // The dialog closes with OK only when RequireWrite and validate both return normally. Any
        // exception they throw is shown as a warning and keeps the dialog open.
        var ok=Look.Button("Opslaan",(s,e)=> { try { Subscription.RequireWrite(); validate(); DialogResult=DialogResult.OK; } catch(Exception ex) { MessageBox.Show(this,ex.Message,"Controleer de invoer",MessageBoxButtons.OK,MessageBoxIcon.Warning); } },125); ok.Left=404; ok.Top=next+10; Controls.Add(ok); AcceptButton=ok;
        var cancel=Look.Button("Annuleren",(s,e)=> { DialogResult=DialogResult.Cancel; },125); cancel.Left=270; cancel.Top=next+10; Controls.Add(cancel); CancelButton=cancel;
        // Caps the height at the screen working area minus 70; AutoScrollMinSize lets the
        // remaining content scroll.
        this.AutoScrollMinSize=new Size(0,next+68); Height=Math.Min(Height,Screen.PrimaryScreen.WorkingArea.Height-70);
    }
    /// <summary>
    /// Throws ArgumentException with a user-facing message, which Finish's catch displays.
    /// </summary>
    public static decimal Number(TextBox f,bool nonnegative=false) { decimal v; if(!Brand.Parse(f.Text,out v)) throw new ArgumentException("Vul een geldig bedrag in. Voorbeeld: 125,50."); if(nonnegative&&v<0) throw new ArgumentException("Dit bedrag mag niet negatief zijn."); return v; }
    /// <summary>
    /// Blank or whitespace input yields null; anything else must parse as a non-negative amount.
    /// </summary>
    public static decimal? Optional(TextBox f) { return string.IsNullOrWhiteSpace(f.Text)?(decimal?)null:Number(f,true); }
}
}
