using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BudgetStudio;

// The licence state, Look and the forms are shared by the whole process, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A DataStore on a temporary folder and a MainForm on it, joined as Program.Main joins them. The
/// licence check runs as at start (the built application is the publisher template, so it locks);
/// a licensed test then grants access with its own call.
/// </summary>
public abstract class Harness : IDisposable {
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "budget-studio-" + Guid.NewGuid().ToString("N"));
    protected readonly DataStore Store;
    protected readonly BudgetYear Year;
    protected MainForm Form;

    protected Harness(bool licensed = true) {
        Subscription.Initialize();
        if (licensed) Subscription.Access.GrantPermanent();
        Store = new DataStore(Folder);
        Year = Store.Data.Books[0].Years[0];
        Year.StartDay = 1;
    }
    protected BudgetItem Item(string name, decimal monthly, bool pot = false, string kind = "variable", int day = 0, string category = "Wonen") {
        BudgetItem item = new BudgetItem { Name = name, Monthly = monthly, IsPot = pot, Kind = pot ? "" : kind, PayDay = day, Category = category };
        Year.Items.Add(item); return item;
    }
    protected void Open() { Form = new MainForm(Store); Form.Show(); Application.DoEvents(); }
    public void Dispose() {
        if (Form != null && !Form.IsDisposed) { Modal(() => Form.Close()); Form.Dispose(); }
        Store.Dispose(); Directory.Delete(Folder, true);
    }
    protected AppData Saved { get { return DataStore.Read(File.ReadAllBytes(Store.FilePath)); } }
    protected BudgetYear SavedYear { get { return Saved.Books[0].Years[0]; } }
    protected T Field<T>(string name) { return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form); }
    protected static IEnumerable<Control> All(Control root) { foreach (Control c in root.Controls) { yield return c; foreach (Control d in All(c)) yield return d; } }
    protected static Button ButtonIn(Control root, string text) { return All(root).OfType<Button>().First(b => b.Text == text); }
    protected void Click(string text) { ButtonIn(Form, text).PerformClick(); }
    /// <summary>
    /// What a menu item of Bestand or Instellingen runs.
    /// </summary>
    protected void Menu(string method) { typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, null); }

    /// <summary>
    /// Runs act; each form other than the main window that opens meanwhile is answered by the next
    /// answer, or cancelled when none is left. Returns the titles of the forms that opened, in order.
    /// </summary>
    public static List<string> Modal(Action act, params Action<Form>[] answers) {
        Queue<Action<Form>> queue = new Queue<Action<Form>>(answers);
        HashSet<Form> seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        List<string> titles = new List<string>();
        Exception failure = null;
        using (Timer timer = new Timer { Interval = 40 }) {
            // The answer is posted, so the tick returns and a form that the answer opens is seen too.
            // An answer that fails cancels its form, so the run goes on and the test fails.
            timer.Tick += (s, e) => {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    if (f.Visible && !(f is MainForm) && seen.Add(f)) {
                        titles.Add(Title(f)); Action<Form> answer = queue.Count > 0 ? queue.Dequeue() : Cancel;
                        f.BeginInvoke((Action)(() => { try { answer(f); } catch (Exception ex) { failure = failure ?? ex; Cancel(f); } }));
                    }
            };
            timer.Start();
            act();
        }
        if (failure != null) throw new InvalidOperationException("An answer failed: " + failure.Message, failure);
        return titles;
    }
    /// <summary>
    /// A message box's title and text, which Mono keeps in its form; another form's title.
    /// </summary>
    static string Title(Form f) { FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance); return text == null ? f.Text : f.Text + ": " + text.GetValue(f); }
    protected static void Cancel(Form f) { f.DialogResult = DialogResult.Cancel; f.Close(); }
    public static void Press(Form f, string button) { ButtonIn(f, button).PerformClick(); }
    public static Action<Form> Yes = f => f.DialogResult = DialogResult.Yes, Ok = f => f.DialogResult = DialogResult.OK;
    /// <summary>
    /// Fills an EntryDialog by its captions (the control after each caption, or a check box by its
    /// text) and clicks Opslaan.
    /// </summary>
    protected static Action<Form> Fill(params string[] pairs) {
        return f => {
            List<Control> controls = f.Controls.Cast<Control>().ToList();
            for (int i = 0; i < pairs.Length; i += 2) {
                Control caption = controls.First(c => c.Text == pairs[i] && (c is Label || c is CheckBox));
                if (caption is CheckBox) { ((CheckBox)caption).Checked = pairs[i + 1] == "ja"; continue; }
                Control input = controls[controls.IndexOf(caption) + 1];
                if (input is ComboBox) ((ComboBox)input).SelectedItem = pairs[i + 1]; else input.Text = pairs[i + 1];
            }
            Press(f, "Opslaan");
        };
    }
    protected static string Value(Form f, string caption) { List<Control> c = f.Controls.Cast<Control>().ToList(); return c[c.IndexOf(c.First(x => x.Text == caption)) + 1].Text; }

    static readonly MethodInfo dialogKey = typeof(DataGridView).GetMethod("ProcessDialogKey", BindingFlags.NonPublic | BindingFlags.Instance);
    /// <summary>
    /// Types into a cell and ends the edit with Enter through the grid's own key handling, as the
    /// keyboard does; then lets the posted work run. The grid has moved on to the next row.
    /// </summary>
    protected static void Type(DataGridView grid, int row, string column, string text) {
        grid.Focus(); Application.DoEvents();
        grid.CurrentCell = grid.Rows[row].Cells[column]; grid.BeginEdit(true); grid.EditingControl.Text = text;
        dialogKey.Invoke(grid, new object[] { Keys.Enter }); Application.DoEvents();
        Xunit.Assert.Equal((row + 1, column), (grid.CurrentCell.RowIndex, grid.Columns[grid.CurrentCell.ColumnIndex].Name));
    }
    static readonly MethodInfo mouseClick = typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance);
    protected StudioSurface Surface { get { return Field<StudioSurface>("surface"); } }
    protected void ClickSurface(Point p) { mouseClick.Invoke(Surface, new object[] { new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0) }); }
    /// <summary>
    /// Clicks the page all over, top to bottom and left to right, with recording callbacks in place
    /// of MainForm's, and returns each distinct call with the first place that made it. MainForm's
    /// callbacks are put back afterwards.
    /// </summary>
    protected Dictionary<string, Point> Scan(int page) {
        Form.ShowView(page);
        StudioSurface s = Surface;
        var saved = (s.Navigate, s.Add, s.Edit, s.Transaction, s.Income);
        Dictionary<string, Point> calls = new Dictionary<string, Point>();
        Point at = Point.Empty;
        Action<string> log = c => { if (!calls.ContainsKey(c)) calls.Add(c, at); };
        s.Navigate = v => log("view " + v); s.Add = pot => log(pot ? "add pot" : "add expense"); s.Edit = i => log("edit " + i.Name);
        s.Transaction = p => log(p == null ? "new payment" : "payment " + p.Note); s.Income = () => log("income");
        for (int y = 2; y < s.Height; y += 6) for (int x = 4; x < s.Width; x += 24) { at = new Point(x, y); ClickSurface(at); }
        (s.Navigate, s.Add, s.Edit, s.Transaction, s.Income) = saved;
        return calls;
    }
}
