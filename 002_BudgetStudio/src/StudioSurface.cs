using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace BudgetStudio {
/// <summary>
/// Draws the dashboard pages 3–9 (MainForm.PageTitle) for Year and Month as cards and rows. All
/// amounts come from Calc, so the pages agree with the month planning; a click on a card or row
/// calls its callback.
/// </summary>
public class StudioSurface : Control {
    public Action<int> Navigate;
    public Action<bool> Add;
    public Action<BudgetItem> Edit;
    public Action<PaymentEntry> Transaction;
    public Action Income;
    public BudgetYear Year;
    public AppData Data;
    public int Month = 1, Page = 3;
    static readonly Color[] palette = { Color.FromArgb(46,134,222), Color.FromArgb(16,172,132), Color.FromArgb(238,82,83), Color.FromArgb(243,156,18), Color.FromArgb(142,68,173), Color.FromArgb(0,184,212), Color.FromArgb(232,67,147), Color.FromArgb(109,139,47) };
    static readonly Font small = new Font("Segoe UI", 9), bold = new Font("Segoe UI", 10, FontStyle.Bold), big = new Font("Segoe UI", 20, FontStyle.Bold);
    /// <summary>
    /// A card takes a quarter of a row of four; every other block takes the whole width.
    /// </summary>
    sealed class Block { public int Height; public bool Card; public Action Click; public Action<Graphics, Rectangle> Paint; public Rectangle Bounds; }
    readonly List<Block> blocks = new List<Block>();
    readonly VScrollBar scroll = new VScrollBar { Dock = DockStyle.Right, Visible = false, SmallChange = 40 };

    public StudioSurface() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        Controls.Add(scroll);
        scroll.ValueChanged += (s, e) => Invalidate();
    }
    public Color DefaultCategoryColor(int index) { return palette[index % palette.Length]; }
    public void ResetScroll() { scroll.Value = 0; Invalidate(); }
    public void Reload() {
        blocks.Clear();
        if (Year != null && Data != null) {
            switch (Page) {
                case 3: Dashboard(); break;
                case 4: PaymentList(); break;
                case 5: Expenses(null, "+ Uitgave"); break;
                case 6: Expenses("fixed", "+ Vaste last"); break;
                case 7: Expenses("subscription", "+ Abonnement"); break;
                case 8: Goals(); break;
                case 9: Reports(); break;
            }
        }
        Arrange(); Invalidate();
    }
    void Dashboard() {
        MonthTotal t = Calc.Month(Year, Month);
        Card("Inkomen", Year.Income(Month), () => Income?.Invoke());
        Card("Maandplanning", t.Budget + t.PotDeposit, () => Navigate?.Invoke(0));
        Card("Werkelijk betaald", t.Paid, () => Navigate?.Invoke(4));
        Card("Vrij eindsaldo", t.EndingFree, () => Navigate?.Invoke(1));
        Section("BETAALDAGEN IN " + Brand.Months[Month - 1].ToUpperInvariant());
        BudgetItem[] due = Year.Items.Where(i => !i.IsPot && i.PayDay > 0 && Calc.Visible(Year, i, Month)).OrderBy(i => i.PayDay).ToArray();
        if (due.Length == 0) Note("Geen uitgaven met een vaste betaaldag in deze maand.");
        foreach (BudgetItem i in due) Row(i.Name, "Dag " + i.PayDay + " · " + CategoryName(i.Category), CategoryColor(i.Category), new[] { "Begroot" }, new decimal?[] { Calc.Item(Year, i, Month).Budget }, null, 0, () => Edit?.Invoke(i));
    }
    void PaymentList() {
        AddRow("+ Betaling", () => Transaction?.Invoke(null));
        // Dates are stored as yyyy-MM-dd, so an ordinal sort is a date sort and undated ones come first.
        PaymentEntry[] list = (Year.Payments ?? new List<PaymentEntry>()).Where(p => p.Month == Month).OrderBy(p => p.Date ?? "", StringComparer.Ordinal).ToArray();
        if (list.Length == 0) Note("Nog geen betalingen in deze maand.");
        foreach (PaymentEntry p in list) {
            BudgetItem item = Year.Items.FirstOrDefault(i => i.Id == p.ItemId);
            string date = string.IsNullOrEmpty(p.Date) ? "Zonder datum" : DateTime.ParseExact(p.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("dd-MM-yyyy");
            Row(item == null ? "" : item.Name, date + (string.IsNullOrEmpty(p.Note) ? "" : " · " + p.Note), item == null ? (Color?)null : CategoryColor(item.Category), new[] { "Bedrag" }, new decimal?[] { p.Amount }, null, 0, () => Transaction?.Invoke(p));
        }
    }
    /// <summary>
    /// kind null lists every expense; "fixed" and "subscription" are the kinds EditItem stores and
    /// also show the pay day.
    /// </summary>
    void Expenses(string kind, string add) {
        AddRow(add, () => Add?.Invoke(false));
        BudgetItem[] list = Year.Items.Where(i => !i.IsPot && (kind == null || i.Kind == kind) && Calc.Visible(Year, i, Month)).ToArray();
        if (list.Length == 0) Note("Nog niets in deze maand. Klik op " + add + " om te beginnen.");
        foreach (BudgetItem i in list) {
            ItemMonth m = Calc.Item(Year, i, Month);
            string detail = CategoryName(i.Category);
            if (kind != null) detail = (i.PayDay == 0 ? "Geen vaste dag" : "Dag " + i.PayDay) + " · " + detail;
            Row(i.Name, detail, CategoryColor(i.Category), new[] { "Begroot", "Betaald", "Nog nodig" }, new decimal?[] { m.Budget, m.Paid, m.Needed }, m.Paid, m.Budget, () => Edit?.Invoke(i));
        }
    }
    void Goals() {
        AddRow("+ Spaardoel", () => Add?.Invoke(true));
        BudgetItem[] list = Year.Items.Where(i => i.IsPot && Calc.Visible(Year, i, Month)).ToArray();
        if (list.Length == 0) Note("Nog geen spaardoelen in deze maand. Klik op + Spaardoel om te beginnen.");
        foreach (BudgetItem i in list) {
            ItemMonth m = Calc.Item(Year, i, Month);
            bool target = i.Target > 0;
            Row(i.Name, CategoryName(i.Category), CategoryColor(i.Category), target ? new[] { "Inleg", "Saldo", "Doel" } : new[] { "Inleg", "Saldo" }, target ? new decimal?[] { m.Budget, m.Ending, i.Target } : new decimal?[] { m.Budget, m.Ending }, target ? m.Ending : (decimal?)null, i.Target, () => Edit?.Invoke(i));
        }
    }
    void Reports() {
        Section("JAAR " + Year.Year + " · " + Brand.Months[Year.FirstMonth - 1].ToUpperInvariant() + " T/M DECEMBER");
        var categories = Year.Items.Where(i => !i.IsPot).GroupBy(i => CategoryName(i.Category)).OrderBy(g => g.Key).ToArray();
        if (categories.Length == 0) Note("Nog geen uitgaven in dit jaar.");
        foreach (var g in categories) {
            decimal planned = 0, paid = 0;
            // A paid month left empty counts as 0, as in the year closing.
            foreach (BudgetItem i in g) for (int m = Year.FirstMonth; m <= 12; m++) { planned += i.Budget(m); paid += i.Paid[m - 1] ?? 0; }
            Color color = CategoryColor(g.Key);
            Row(g.Key, g.Count() == 1 ? "1 post" : g.Count() + " posten", color, new[] { "Gepland", "Betaald" }, new decimal?[] { planned, paid }, paid, planned, () => Navigate?.Invoke(1), color);
        }
    }
    static string CategoryName(string category) { return string.IsNullOrWhiteSpace(category) ? "Overig" : category.Trim(); }
    /// <summary>
    /// The stored colour of the category, as RefreshDashboard keys it. A value that does not parse
    /// is ignored and a palette colour is used instead.
    /// </summary>
    Color CategoryColor(string category) {
        string name = CategoryName(category), custom;
        if (Data.CategoryColors != null && Data.CategoryColors.TryGetValue(name, out custom)) try { return ColorTranslator.FromHtml(custom); } catch { }
        return DefaultCategoryColor(name.Sum(c => c));
    }
    static Color AmountColor(decimal? n) { return n != null && n.Value < 0 ? Color.FromArgb(255, 143, 156) : Look.Text; }
    static void Write(Graphics g, string text, Font font, Rectangle r, Color color, TextFormatFlags align = TextFormatFlags.Left) { TextRenderer.DrawText(g, text, font, r, color, align | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine); }
    void Card(string title, decimal? value, Action click) {
        blocks.Add(new Block { Height = 96, Card = true, Click = click, Paint = (g, r) => {
            using (SolidBrush back = new SolidBrush(Look.Panel)) g.FillRectangle(back, r);
            Write(g, title, small, new Rectangle(r.X + 14, r.Y + 10, r.Width - 28, 22), Look.Muted);
            Write(g, MainForm.Amount(value), big, new Rectangle(r.X + 12, r.Y + 38, r.Width - 24, 44), AmountColor(value));
        } });
    }
    void Section(string text) { blocks.Add(new Block { Height = 34, Paint = (g, r) => Write(g, text, small, new Rectangle(r.X + 2, r.Y + 8, r.Width, 24), Look.Muted) }); }
    void Note(string text) { blocks.Add(new Block { Height = 40, Paint = (g, r) => Write(g, text, small, new Rectangle(r.X + 16, r.Y, r.Width - 32, r.Height), Look.Muted) }); }
    void AddRow(string text, Action click) {
        blocks.Add(new Block { Height = 44, Click = click, Paint = (g, r) => {
            using (SolidBrush back = new SolidBrush(Look.Panel)) g.FillRectangle(back, r);
            Write(g, text, bold, new Rectangle(r.X + 16, r.Y, r.Width - 32, r.Height), Look.Accent);
        } });
    }
    /// <summary>
    /// A row: title and detail on the left, one caption and amount per column on the right, and a
    /// bar of value against max along the bottom when value is given and max is above 0.
    /// </summary>
    void Row(string title, string detail, Color? swatch, string[] captions, decimal?[] values, decimal? bar, decimal max, Action click, Color? barColor = null) {
        blocks.Add(new Block { Height = 66, Click = click, Paint = (g, r) => {
            using (SolidBrush back = new SolidBrush(Look.Panel)) g.FillRectangle(back, r);
            int columns = r.Right - 16 - captions.Length * 150, x = r.X + 16, left = Math.Max(60, columns - x - 12);
            Write(g, title, bold, new Rectangle(x, r.Y + 8, left, 24), Look.Text);
            if (swatch != null) { using (SolidBrush dot = new SolidBrush(swatch.Value)) g.FillRectangle(dot, x, r.Y + 38, 10, 10); x += 16; left -= 16; }
            Write(g, detail, small, new Rectangle(x, r.Y + 31, left, 24), Look.Muted);
            for (int i = 0; i < captions.Length; i++) {
                Rectangle column = new Rectangle(columns + i * 150, r.Y, 150, r.Height);
                Write(g, captions[i], small, new Rectangle(column.X, r.Y + 8, 150, 22), Look.Muted, TextFormatFlags.Right);
                Write(g, MainForm.Amount(values[i]), bold, new Rectangle(column.X, r.Y + 30, 150, 24), AmountColor(values[i]), TextFormatFlags.Right);
            }
            if (bar != null && max > 0) {
                Rectangle track = new Rectangle(r.X + 16, r.Bottom - 8, r.Width - 32, 4);
                using (SolidBrush back = new SolidBrush(Look.Mix(Look.Panel, Look.Text, 0.12))) g.FillRectangle(back, track);
                // Above max the bar is full and turns red.
                using (SolidBrush fill = new SolidBrush(bar.Value > max ? Color.FromArgb(238, 82, 83) : barColor ?? Look.Accent)) g.FillRectangle(fill, track.X, track.Y, (int)(track.Width * Math.Max(0, Math.Min(1, bar.Value / max))), track.Height);
            }
        } });
    }
    /// <summary>
    /// Places the blocks from the top, four cards to a row, and shows the scroll bar when they are
    /// taller than the control.
    /// </summary>
    void Arrange() {
        int contentHeight = Place(ClientSize.Width);
        bool scrolls = contentHeight > ClientSize.Height && ClientSize.Height > 0;
        if (scrolls) Place(ClientSize.Width - scroll.Width - 8);
        scroll.Visible = scrolls;
        if (scrolls) { scroll.Maximum = contentHeight - 1; scroll.LargeChange = ClientSize.Height; scroll.Value = Math.Min(scroll.Value, contentHeight - ClientSize.Height); }
        else scroll.Value = 0;
    }
    int Place(int width) {
        width = Math.Max(200, width);
        int cardWidth = (width - 3 * 12) / 4, y = 0, card = 0;
        foreach (Block b in blocks) {
            if (b.Card) { b.Bounds = new Rectangle(card * (cardWidth + 12), y, cardWidth, b.Height); if (++card == 4) { card = 0; y += b.Height + 16; } }
            else { b.Bounds = new Rectangle(0, y, width, b.Height); y += b.Height + 10; }
        }
        return y;
    }
    int Offset { get { return scroll.Visible ? scroll.Value : 0; } }
    Block At(Point p) { p.Offset(0, Offset); return blocks.FirstOrDefault(b => b.Click != null && b.Bounds.Contains(p)); }
    protected override void OnResize(EventArgs e) { base.OnResize(e); Arrange(); Invalidate(); }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        using (SolidBrush back = new SolidBrush(Look.Back)) g.FillRectangle(back, ClientRectangle);
        foreach (Block b in blocks) {
            Rectangle r = b.Bounds; r.Offset(0, -Offset);
            if (r.IntersectsWith(e.ClipRectangle)) b.Paint(g, r);
        }
    }
    protected override void OnMouseClick(MouseEventArgs e) {
        base.OnMouseClick(e); Focus();
        Block b = At(e.Location);
        if (e.Button == MouseButtons.Left && b != null) b.Click();
    }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Cursor = At(e.Location) != null ? Cursors.Hand : Cursors.Default; }
    protected override void OnMouseWheel(MouseEventArgs e) {
        base.OnMouseWheel(e);
        if (scroll.Visible) scroll.Value = Math.Max(0, Math.Min(scroll.Maximum - scroll.LargeChange + 1, scroll.Value - e.Delta / 120 * scroll.SmallChange * 3));
    }
}
}
