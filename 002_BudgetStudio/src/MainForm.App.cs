/*
 * Builds the main window and runs its classic month, year-overview and year-closing views together
 * with the subscription timer. The constructor calls Build for the sidebar, top bar, income row,
 * cards, tools and four grids, then BuildDashboard, then Bind, which loads book, year and month
 * from Store.Data. Changes follow one path: an editor or grid handler writes into year or its
 * items, Commit saves through Store, and RefreshView refills headings, cards, the visible grid and
 * the dashboard. The loading flag is raised around programmatic selection and text changes so the
 * event handlers ignore them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BudgetStudio {
public partial class MainForm : Form {
	Timer licenseTimer;
	bool checkingLicense = false;
	/// <summary>
	/// Counts timer ticks between online subscription checks.
	/// </summary>
	int licenseTicks = 0;

	/// <summary>
	/// Nothing starts for a preview or when subscriptions are disabled. Each tick refreshes the
	/// read-only state from the current access. Every 16th tick, 16 × 15 s = 4 minutes, also checks
	/// online.
	/// </summary>
	void StartSubscriptions() {
		if (preview || !Subscription.Access.Enabled) return;
		licenseTimer = new Timer { Interval = 15000 };
		licenseTimer.Tick += async (s, e) => {
			ApplySubscriptionView();
			if (++licenseTicks < 16) return;
			licenseTicks = 0;
			await CheckSubscription();
		};
		// The first online check runs once the window is visible. If writing is not allowed, the
		// subscription window opens, and only after that does the timer start.
		Shown += async (s, e) => {
			await CheckSubscription();
			if (!IsDisposed && !Subscription.Access.CanWrite) ShowSubscription();
			if (!IsDisposed) licenseTimer.Start();
		};
		FormClosed += (s, e) => licenseTimer.Dispose();
		ApplySubscriptionView();
	}
	async Task CheckSubscription() {
		// checkingLicense stops a tick from starting a second check while one is still awaiting.
		// Permanent licences and a missing client skip the check entirely.
		if (checkingLicense || Subscription.Access.Permanent || Subscription.Client == null) return;
		checkingLicense = true;
		try { await Subscription.Client.Refresh(); }
		finally { checkingLicense = false; if (!IsDisposed && !Disposing) ApplySubscriptionView(); }
	}
	void ShowSubscription() {
		Subscription.Show(this);
		if (!IsDisposed) RefreshView();
	}
	/// <summary>
	/// Current page: 0 month, 1 year overview, 2 year closing, 3–9 dashboard pages. The form starts
	/// on the dashboard.
	/// </summary>
	int view = 3;
	/// <summary>
	/// Value labels and title labels of the four summary cards, filled by SetCards.
	/// </summary>
	Label[] cards = new Label[4];
	Label[] cardTitles = new Label[4];
	/// <summary>
	/// Sort column and direction for each month grid, kept across refills so ApplySort can reapply
	/// them.
	/// </summary>
	readonly Dictionary<DataGridView, string> sortKeys = new Dictionary<DataGridView, string>();
	readonly Dictionary<DataGridView, bool> sortDescending = new Dictionary<DataGridView, bool>();
	/// <summary>
	/// Default column colours by column key, used by ColumnColor when no custom colour is stored.
	/// </summary>
	readonly Dictionary<string, string> defaults = new Dictionary<string, string> {
		{ "day", "#1B2C46" }, { "name", "#2D2342" }, { "category", "#183A37" },
		{ "budget", "#624A28" }, { "opening", "#3D2638" }, { "available", "#282D4A" },
		{ "paid", "#455A30" }, { "ending", "#1B3540" }, { "needed", "#69482E" },
		{ "income", "#4D366B" }, { "free", "#282D4A" }, { "total", "#1B3540" }
	};

	/// <summary>
	/// render makes a preview form: Commit skips writing, subscriptions are not started and closing
	/// asks nothing.
	/// </summary>
	public MainForm(DataStore store, bool render = false) {
		Store = store;
		preview = render;
		Look.Dark = Store.Data.Dark;
		Text = Brand.AppName + "  " + Brand.Version;
		Font = new Font("Segoe UI", 10F);
		ClientSize = new Size(1460, 960);
		MinimumSize = new Size(1180, 760);
		StartPosition = FormStartPosition.CenterScreen;
		AutoScaleMode = AutoScaleMode.Dpi;
		try { Icon = Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location); } catch { }
		// The order matters. BuildDashboard adds to controls that Build creates, and Bind ends in
		// RefreshView, which needs both.
		Build();
		BuildDashboard();
		Bind();
		FormClosing += OnClosing;
		StartSubscriptions();
	}

	void Build() {
		BackColor = Look.Back;
		side = new Panel { Dock = DockStyle.Left, Width = 205, BackColor = Look.Panel };
		Controls.Add(side);
		side.Controls.Add(Look.Label("BUDGET", 19, 23, 175, 22, true));
		Label studio = Look.Label("STUDIO", 19, 62, 175, 17, true); studio.ForeColor = Look.Accent;
		side.Controls.Add(studio);
		Label claim = Look.Label("Rust in je geldzaken", 20, 108, 175, 10, false); claim.ForeColor = Look.Muted;
		side.Controls.Add(claim);
		AddNav("Dashboard", 151, 3);
		AddNav("Transacties", 194, 4);
		AddNav("Budgetten", 237, 5);
		AddNav("Vaste lasten", 280, 6);
		AddNav("Abonnementen", 323, 7);
		AddNav("Spaardoelen", 366, 8);
		AddNav("Rapporten", 409, 9);
		AddNav("Maandplanning", 470, 0);
		AddNav("Jaaroverzicht", 513, 1);
		AddNav("Jaarafsluiting", 556, 2);
		Button preferences = Look.Button("Instellingen", (s, e) => Preferences((Control)s), 175);
		preferences.SetBounds(15, 617, 175, 36);
		side.Controls.Add(preferences);
		// The month list stays hidden, but its selection is kept in step with month wherever month
		// changes.
		monthList = new ListBox { Left = 15, Top = 334, Width = 175, Height = 408, BorderStyle = BorderStyle.None, ItemHeight = 32, DrawMode = DrawMode.OwnerDrawFixed, BackColor = Look.Panel, ForeColor = Look.Text, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left };
		monthList.Items.AddRange(Brand.Months);
		side.Controls.Add(monthList);
		monthList.Visible = false;
		monthList.DrawItem += (s, e) => {
			if (e.Index < 0) return;
			bool selected = (e.State & DrawItemState.Selected) != 0;
			// A selected row is filled with the accent colour mixed into the panel colour.
			using (SolidBrush back = new SolidBrush(selected ? Look.Mix(Look.Accent, Look.Panel, 0.62) : Look.Panel)) e.Graphics.FillRectangle(back, e.Bounds);
			TextRenderer.DrawText(e.Graphics, Brand.Months[e.Index], Font, new Rectangle(e.Bounds.X + 12, e.Bounds.Y + 7, e.Bounds.Width - 12, e.Bounds.Height), selected ? (Look.Dark ? Color.White : Color.FromArgb(40, 22, 75)) : Look.Muted);
		};
		// A selection before the year's first month is clamped, and the list is corrected under
		// loading so the handler does not run twice.
		monthList.SelectedIndexChanged += (s, e) => { if (!loading && monthList.SelectedIndex >= 0) { month = Math.Max(year.FirstMonth, monthList.SelectedIndex + 1); if (monthList.SelectedIndex != month - 1) { loading = true; monthList.SelectedIndex = month - 1; loading = false; } RefreshView(); } };
		Button help = Look.Button("Licentie en abonnement", (s, e) => ShowSubscription(), 175); help.Left = 15; help.Top = ClientSize.Height - 64; help.Anchor = AnchorStyles.Bottom | AnchorStyles.Left; side.Controls.Add(help);
		main = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 14, 22, 14), BackColor = Look.Back };
		Controls.Add(main); main.BringToFront();
		top = new Panel { Dock = DockStyle.Top, Height = 102, BackColor = Look.Back };
		main.Controls.Add(top);
		heading = Look.Label("Maandplanning", 0, 0, 650, 23, true);
		top.Controls.Add(heading);
		period = Look.Label("", 2, 46, 720, 10, false); period.ForeColor = Look.Muted;
		top.Controls.Add(period);
		bookBox = new ComboBox { Left = 0, Top = 74, Width = 290, DropDownStyle = ComboBoxStyle.DropDownList };
		top.Controls.Add(bookBox);
		yearBox = new ComboBox { Left = 300, Top = 74, Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
		top.Controls.Add(yearBox);
		Button addBook = Look.Button("+ Begroting", (s, e) => AddBook(), 125); addBook.Left = 416; addBook.Top = 71; top.Controls.Add(addBook);
		Button addYear = Look.Button("+ Jaar", (s, e) => AddYear(), 95); addYear.Left = 550; addYear.Top = 71; top.Controls.Add(addYear);
		// A book change also picks its year, because the previous year belongs to another book. The
		// month is clamped to that year's FirstMonth.
		bookBox.SelectedIndexChanged += (s, e) => { if (!loading && bookBox.SelectedItem != null) { book = (BudgetBook)bookBox.SelectedItem; ChooseYear(); month = Math.Max(year.FirstMonth, month); loading = true; monthList.SelectedIndex = month - 1; loading = false; RefreshView(); } };
		// Single is valid because AddYear refuses a year number that is already in the book.
		yearBox.SelectedIndexChanged += (s, e) => { if (!loading && yearBox.SelectedItem != null) { year = book.Years.Single(y => y.Year == (int)yearBox.SelectedItem); month = Math.Max(year.FirstMonth, month); loading = true; monthList.SelectedIndex = month - 1; loading = false; RefreshView(); } };
		incomePanel = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Look.Back };
		main.Controls.Add(incomePanel);
		incomeLabel = Look.Label("Netto inkomen deze maand", 0, 23, 230, 10, false);
		incomePanel.Controls.Add(incomeLabel);
		income = new TextBox { Left = 232, Top = 21, Width = 160, BackColor = Look.Panel, ForeColor = Look.Text, BorderStyle = BorderStyle.FixedSingle };
		incomePanel.Controls.Add(income);
		Button saveIncome = Look.Button("Inkomen opslaan", (s, e) => SaveIncome(), 145); saveIncome.Left = 405; saveIncome.Top = 17; incomePanel.Controls.Add(saveIncome);
		Button settings = Look.Button("Jaarinstellingen", (s, e) => YearSettings(), 145); settings.Left = 565; settings.Top = 17; incomePanel.Controls.Add(settings);
		// Enter saves the income, and SuppressKeyPress keeps the key from reaching the text box.
		income.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; SaveIncome(); } };
		// Leaving the box also saves. RefreshView sets the text while loading is raised, so a
		// refill never triggers a save.
		income.Validated += (s, e) => { if (!loading) SaveIncome(); };
		cardsPanel = new Panel { Dock = DockStyle.Top, Height = 112, BackColor = Look.Back };
		main.Controls.Add(cardsPanel);
		for (int i = 0; i < 4; i++) {
			Panel card = new Panel { Left = i * 282, Top = 10, Width = 267, Height = 88, BackColor = Look.Panel };
			cardTitles[i] = Look.Label("", 14, 12, 240, 9, false); cardTitles[i].ForeColor = Look.Muted;
			cards[i] = Look.Label("—", 12, 37, 247, 21, true);
			card.Controls.Add(cardTitles[i]); card.Controls.Add(cards[i]); cardsPanel.Controls.Add(card);
		}
		cardsPanel.Resize += (s, e) => {
			// The four cards share the width minus 30 px, at least 190 px each, with 10 px gaps.
			// Example: 1190 px gives 290 px cards at x 0, 300, 600 and 900.
			int cardWidth = Math.Max(190, (cardsPanel.ClientSize.Width - 30) / 4);
			for (int i = 0; i < 4; i++) { Control card = cards[i].Parent; card.Left = i * (cardWidth + 10); card.Width = cardWidth; cards[i].Width = cardWidth - 20; cardTitles[i].Width = cardWidth - 20; }
		};
		tools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 47, BackColor = Look.Back, WrapContents = false };
		main.Controls.Add(tools);
		tools.Controls.Add(Look.Button("+ Uitgave", (s, e) => EditItem(false, null), 112));
		tools.Controls.Add(Look.Button("+ Potje", (s, e) => EditItem(true, null), 100));
		tools.Controls.Add(Look.Button("Bewerken", (s, e) => { BudgetItem item = SelectedItem(); if (item != null) EditItem(item.IsPot, item); }, 105));
		tools.Controls.Add(Look.Button("Post stoppen", (s, e) => StopItem(), 116));
		tools.Controls.Add(Look.Button("Automatisch potje", (s, e) => ResetPot(), 155));
		tools.Controls.Add(Look.Button("Uiterlijk", (s, e) => Appearance(), 100));
		tools.Controls.Add(Look.Button("Bestand", (s, e) => FileMenu((Control)s), 100));
		status = Look.Label("", 0, 0, 1200, 9, false); status.Dock = DockStyle.Bottom; status.Height = 44; status.ForeColor = Look.Muted;
		main.Controls.Add(status);
		content = new Panel { Dock = DockStyle.Fill, BackColor = Look.Back };
		main.Controls.Add(content); content.BringToFront();
		// Expenses go in the top pane and pots in the bottom pane.
		split = new SplitContainer { Size = new Size(1000, 500), Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = Look.Back, SplitterWidth = 12, SplitterDistance = 310, Panel1MinSize = 120, Panel2MinSize = 100 };
		content.Controls.Add(split);
		expenses = Grid(); pots = Grid();
		AddGridPanel(split.Panel1, "UITGAVEN", expenses); AddGridPanel(split.Panel2, "SPAARPOTJES", pots);
		overview = Grid(); overview.Dock = DockStyle.Fill; content.Controls.Add(overview);
		closing = Grid(); closing.Dock = DockStyle.Fill; content.Controls.Add(closing);
		DataGridView target1 = expenses;
		// Each spec is key|header|fill weight. In expenses, only budget and paid can be edited.
		string[] fields1 = { "day|Dag|48", "name|Uitgave|160", "category|Categorie|90", "budget|Begroot|90", "opening|Beginsaldo|90", "available|Beschikbaar|95", "paid|Werkelijk betaald|100", "ending|Rest volgende maand|100", "needed|Nog nodig|90" };
		Columns(target1, fields1, new [] { "budget", "paid" });
		DataGridView target2 = pots;
		string[] fields2 = { "name|Potje|210", "category|Categorie|120", "budget|Inleg deze maand|130", "opening|Beginsaldo|130", "ending|Eindsaldo|150" };
		Columns(target2, fields2, new [] { "budget", "ending" });
		DataGridView target3 = overview;
		string[] fields3 = { "name|Maand|145", "income|Inkomen|130", "budget|Maandplanning|145", "paid|Werkelijk betaald|145", "needed|Nog nodig|140", "free|Vrij eindsaldo|145", "total|Totaal eindsaldo|145" };
		Columns(target3, fields3, new [] { "income" });
		// The closing grid has no editable column.
		Columns(closing, new [] { "name|Post of potje|260", "category|Soort|120", "opening|Startbedrag|145", "budget|Jaarbudget / inleg|180", "paid|Werkelijk betaald|155", "ending|Naar volgend jaar|175" }, new string[0]);
		expenses.CellEndEdit += (s, e) => EditGrid(expenses, e, false);
		pots.CellEndEdit += (s, e) => EditGrid(pots, e, true);
		overview.CellEndEdit += (s, e) => EditOverview(e);
		// Docking is switched off so LayoutContent can place these panels with SetBounds.
		foreach (Control c in new Control[] { top, incomePanel, cardsPanel, tools, content, status }) c.Dock = DockStyle.None;
		main.Resize += (s, e) => LayoutContent();
		LayoutContent();
		expenses.Tag = "Nog geen uitgaven. Klik op + Uitgave om te beginnen."; pots.Tag = "Nog geen potjes. Klik op + Potje om te beginnen.";
		// Once the form is shown, the expenses pane gets 65 % of the split height.
		Shown += (s, e) => { if (split.Height > 250) split.SplitterDistance = (int)(split.Height * 0.65); };
		// On resize, the pots pane keeps at least 110 px.
		Resize += (s, e) => { if (split.Height > 250 && split.SplitterDistance > split.Height - 110) split.SplitterDistance = split.Height - 110; };
	}
	/// <summary>
	/// The view id goes into Tag, which RefreshDashboard reads to highlight the button.
	/// </summary>
	void AddNav(string text, int y, int id) {
		Button button = Look.Button(text, (s, e) => { view = id; if (surface != null) surface.ResetScroll(); RefreshView(); }, 175);
		button.Left = 15; button.Top = y; button.Tag = id; button.TextAlign = ContentAlignment.MiddleLeft; button.Padding = new Padding(12, 0, 0, 0);
		side.Controls.Add(button);
	}
	/// <summary>
	/// Stacks the panels at fixed offsets: top at 14, income at 124, cards at 186, tools at 298 and
	/// content from 345 down to 58 px above the bottom. LayoutDashboard then reshapes content for
	/// dashboard pages.
	/// </summary>
	void LayoutContent() {
		if (main == null || content == null) return;
		int width = Math.Max(100, main.ClientSize.Width - 44), height = main.ClientSize.Height;
		top.SetBounds(22, 14, width, 110);
		incomePanel.SetBounds(22, 124, width, 62);
		cardsPanel.SetBounds(22, 186, width, 112);
		tools.SetBounds(22, 298, width, 47);
		content.SetBounds(22, 345, width, Math.Max(160, height - 403));
		status.SetBounds(22, Math.Max(510, height - 54), width, 42);
		LayoutDashboard();
	}
	/// <summary>
	/// Places a 27 px title above the grid and resizes both whenever the panel resizes.
	/// </summary>
	void AddGridPanel(Control p, string title, DataGridView grid) {
		p.Controls.Add(grid); grid.Dock = DockStyle.None;
		Label label = Look.Label(title, 0, 0, 1000, 9, true); label.Height = 27; label.ForeColor = Look.Muted;
		p.Controls.Add(label);
		Action layout = () => { label.SetBounds(0, 0, p.ClientSize.Width, 27); grid.SetBounds(0, 27, p.ClientSize.Width, Math.Max(40, p.ClientSize.Height - 27)); };
		p.Resize += (s, e) => layout(); layout();
	}
	/// <summary>
	/// Creates a grid with the shared look and handlers. The handlers compare grid with expenses
	/// and pots when they run, by which time both fields are set.
	/// </summary>
	DataGridView Grid() {
		DataGridView grid = new DataGridView {
			AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, BorderStyle = BorderStyle.None, BackgroundColor = Look.Panel,
			AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
			EnableHeadersVisualStyles = false,
			ColumnHeadersHeight = 50,
			ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
			EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2, AllowUserToResizeRows = false
		};
		grid.DefaultCellStyle.Font = Font;
		grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
		grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
		// New rows take the stored row height.
		grid.GridColor = Look.Mix(Look.Panel, Look.Text, 0.08); grid.RowTemplate.Height = Store.Data.RowHeight; grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
		grid.DefaultCellStyle.NullValue = "";
		grid.CellFormatting += (s, e) => {
			if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
			string key = grid.Columns[e.ColumnIndex].Name;
			if (grid == expenses || grid == pots) {
				// Category cells in the month grids use the stored category colour, with black or
				// white text chosen by brightness. An unparsable stored colour leaves the column
				// style in place.
				if (key == "category") {
					string custom;
					string categoryName = Convert.ToString(e.Value).Trim();
					if (Store.Data.CategoryColors != null && Store.Data.CategoryColors.TryGetValue(categoryName, out custom)) {
						try { Color c = ColorTranslator.FromHtml(custom); e.CellStyle.BackColor = c; e.CellStyle.ForeColor = Look.Light(c) ? Color.Black : Color.White; e.CellStyle.SelectionBackColor = Look.Mix(c, Look.Accent, 0.25); e.CellStyle.SelectionForeColor = Look.Light(e.CellStyle.SelectionBackColor) ? Color.Black : Color.White; } catch { }
					}
				}
			}
			// Negative amounts show red. Positive ending, needed, free and total amounts show
			// green. Each shade is picked to suit the cell's background brightness.
			if (e.Value is decimal && key != "day") {
				decimal amount = (decimal)e.Value;
				if (amount < 0) e.CellStyle.ForeColor = Look.Light(e.CellStyle.BackColor) ? Color.DarkRed : Color.FromArgb(255, 143, 156);
				else if (amount > 0 && (key == "ending" || key == "needed" || key == "free" || key == "total")) e.CellStyle.ForeColor = Look.Light(e.CellStyle.BackColor) ? Color.FromArgb(0, 95, 45) : Color.FromArgb(125, 240, 174);
			}
		};
		grid.ColumnHeaderMouseClick += (s, e) => {
			if (e.ColumnIndex < 0) return;
			// Right-clicking a header picks that column's colour. Left-clicking sorts, which
			// SortMonth limits to the month grids.
			if (e.Button == MouseButtons.Right) ChooseColor(grid.Columns[e.ColumnIndex].Name);
			else if (e.Button == MouseButtons.Left) SortMonth(grid, grid.Columns[e.ColumnIndex].Name);
		};
		// Double-clicking a read-only column does nothing.
		grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && !grid.Columns[e.ColumnIndex].ReadOnly) grid.BeginEdit(true); };
		// Remembers which month grid was entered last, so SelectedItem knows which grid to read.
		grid.Enter += (s, e) => { if (grid == expenses || grid == pots) selectedGrid = grid; };
		// An empty grid shows the text stored in its Tag.
		grid.Paint += (s, e) => { if (grid.Rows.Count == 0 && grid.Tag is string) TextRenderer.DrawText(e.Graphics, (string)grid.Tag, Font, new Rectangle(18, 75, Math.Max(100, grid.Width - 36), 60), Look.Muted, TextFormatFlags.WordBreak); };
		// Invalid cell input is not thrown; the status line asks for a valid amount instead.
		grid.DataError += (s, e) => { e.ThrowException = false; status.Text = "Controleer het bedrag. Gebruik bijvoorbeeld 125,50."; };
		return grid;
	}
	/// <summary>
	/// Adds text columns from key|header|weight specs. A column is read-only unless its key is
	/// listed in editable, and only the month grids get programmatic sorting.
	/// </summary>
	void Columns(DataGridView g, string[] specs, string[] editable) {
		foreach (string spec in specs) {
			string[] parts = spec.Split('|');
			DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn {
				Name = parts[0], HeaderText = parts[1], FillWeight = int.Parse(parts[2]),
				MinimumWidth = parts[0] == "name" ? 120 : 58, ReadOnly = !editable.Contains(parts[0]), SortMode = (g == expenses || g == pots) ? DataGridViewColumnSortMode.Programmatic : DataGridViewColumnSortMode.NotSortable
			};
			// Every column except name, category and day holds amounts, shown in currency format
			// with Brand.Dutch and right-aligned.
			if (parts[0] != "name" && parts[0] != "category" && parts[0] != "day") { c.DefaultCellStyle.Format = "C2"; c.DefaultCellStyle.FormatProvider = Brand.Dutch; c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; }
			g.Columns.Add(c);
		}
		StyleGrid(g);
	}
	/// <summary>
	/// A stored custom colour is used as it is. Otherwise the default for the key, or a shared
	/// fallback, is returned in dark mode and mixed 85 % toward white in light mode. An unparsable
	/// custom value falls through to the default.
	/// </summary>
	Color ColumnColor(string key) {
		string custom;
		if (Store.Data.Colors.TryGetValue(key, out custom)) try { return ColorTranslator.FromHtml(custom); } catch { }
		if (!defaults.TryGetValue(key, out custom)) custom = "#282D4A";
		Color c = ColorTranslator.FromHtml(custom);
		return Look.Dark ? c : Look.Mix(c, Color.White, 0.85);
	}
	void StyleGrid(DataGridView g) {
		g.BackgroundColor = Look.Panel; g.GridColor = Look.Mix(Look.Panel, Look.Text, 0.12);
		foreach (DataGridViewColumn c in g.Columns) {
			Color color = ColumnColor(c.Name);
			// Editable columns are tinted 8 % toward white in dark mode or gray in light mode, so
			// they stand out from read-only ones.
			c.DefaultCellStyle.BackColor = c.ReadOnly ? color : Look.Mix(color, Look.Dark ? Color.White : Color.Gray, 0.08);
			c.DefaultCellStyle.ForeColor = Look.Light(color) ? Color.FromArgb(25, 30, 45) : Color.FromArgb(232, 237, 247);
			c.DefaultCellStyle.SelectionBackColor = Look.Mix(color, Look.Accent, 0.24);
			c.DefaultCellStyle.SelectionForeColor = Look.Light(c.DefaultCellStyle.SelectionBackColor) ? Color.Black : Color.White;
			c.HeaderCell.Style.BackColor = Look.Mix(color, Look.Accent, 0.26);
			c.HeaderCell.Style.ForeColor = Look.Light(c.HeaderCell.Style.BackColor) ? Color.Black : Color.White;
		}
		// Existing rows also get the current row height, which takes effect after Appearance
		// changes it.
		foreach (DataGridViewRow row in g.Rows) row.Height = Store.Data.RowHeight;
	}
	/// <summary>
	/// Refills the book list and picks the last-used book, or else the first book, then its year
	/// and month, all while loading is raised.
	/// </summary>
	void Bind() {
		loading = true;
		bookBox.Items.Clear(); bookBox.Items.AddRange(Store.Data.Books.Cast<object>().ToArray());
		book = Store.Data.Books.FirstOrDefault(b => b.Id == Store.Data.LastBook) ?? Store.Data.Books[0];
		bookBox.SelectedItem = book;
		ChooseYear();
		// A stored month outside 1–12 falls back to today's month. Either value is then raised to
		// the year's first month.
		month = Store.Data.LastMonth < 1 || Store.Data.LastMonth > 12 ? DateTime.Today.Month : Store.Data.LastMonth;
		month = Math.Max(year.FirstMonth, month); monthList.SelectedIndex = month - 1;
		loading = false; RefreshView();
	}
	void ChooseYear() {
		// Saves and restores loading, so a caller that has already raised it keeps it raised.
		bool old = loading; loading = true;
		yearBox.Items.Clear();
		foreach (BudgetYear y in book.Years.OrderBy(y => y.Year)) yearBox.Items.Add(y.Year);
		// Uses LastYear when this book has that year, and otherwise the newest year.
		year = book.Years.FirstOrDefault(y => y.Year == Store.Data.LastYear) ?? book.Years.OrderByDescending(y => y.Year).First();
		yearBox.SelectedItem = year.Year; loading = old;
	}
	/// <summary>
	/// A null amount shows a fill-in text instead of a number.
	/// </summary>
	internal static string Amount(decimal? n) { return n == null ? "Nog invullen" : Brand.Money(n.Value); }
	public void ShowView(int value) { if (surface != null && view != value) surface.ResetScroll(); view = value; RefreshView(); }
	/// <summary>
	/// Opens the month view for the given month.
	/// </summary>
	public void SelectMonth(int value) { loading = true; month = value; monthList.SelectedIndex = month - 1; loading = false; view = 0; RefreshView(); }
	/// <summary>
	/// Records the current book, year and month as last used. It then updates headings, income and
	/// cards, fills the visible classic view, and refreshes the dashboard. loading is held for the
	/// whole refill.
	/// </summary>
	void RefreshView() {
		if (year == null) return;
		loading = true;
		Store.Data.LastBook = book.Id; Store.Data.LastYear = year.Year; Store.Data.LastMonth = month;
		heading.Text = view >= 3 ? PageTitle(view) : view == 0 ? Brand.Months[month - 1] + " " + year.Year : view == 1 ? "Jaaroverzicht " + year.Year : "Jaarafsluiting " + year.Year;
		period.Text = view >= 3 ? year.Period(month) + "  ·  " + book.Name : view == 0 ? year.Period(month) : view == 1 ? "Alle maanden, één duidelijk overzicht" : "Eindstanden voor een nieuw begrotingsjaar";
		income.Text = year.Income(month) == null ? "" : year.Income(month).Value.ToString("0.00", Brand.Dutch);
		incomeLabel.Text = "Netto inkomen " + Brand.Months[month - 1].ToLowerInvariant();
		MonthTotal total = Calc.Month(year, month);
		if (view == 0) SetCards(new[] { "MAANDPLANNING", "WERKELIJK BETAALD", "NOG NODIG VAN BUDGET", "VRIJ EINDSALDO" }, new decimal?[] { total.Budget + total.PotDeposit, total.Paid, total.Needed, total.EndingFree });
		else {
			decimal planned = 0, paid = 0, incomes = 0; bool complete = true;
			// Year card totals run from FirstMonth to December. The income total is null, and so
			// shows the fill-in text, if any of those months has no income. Example: incomes
			// entered for January–November only give null.
			for (int m = year.FirstMonth; m <= 12; m++) { MonthTotal t = Calc.Month(year, m); planned += t.Budget + t.PotDeposit; paid += t.Paid; if (t.Income == null) complete = false; else incomes += t.Income.Value; }
			// The year-end total is December's total.
			MonthTotal end = Calc.Month(year, 12);
			SetCards(new[] { "INKOMEN HELE JAAR", "JAARPLANNING", "WERKELIJK BETAALD", "TOTAAL EINDE JAAR" }, new decimal?[] { complete ? (decimal?)incomes : null, planned, paid, end.Total });
		}
		split.Visible = view == 0; overview.Visible = view == 1; closing.Visible = view == 2;
		if (view == 0) { split.BringToFront(); FillMonth(); }
		else if (view == 1) { overview.BringToFront(); FillOverview(); }
		else if (view == 2) { closing.BringToFront(); FillClosing(); }
		RefreshDashboard();
		status.Text = view >= 3 ? "Klik op een kaart of regel om deze te openen. Je wijzigingen worden lokaal opgeslagen." : view == 0 ? "Klik op een kolomnaam om te sorteren. Dubbelklik op een invoerbedrag om het te wijzigen. Categoriekleuren kies je bij Uiterlijk." : "Inkomen en totalen zijn exclusief dubbel getelde reserves. Wijzigingen worden lokaal opgeslagen.";
		loading = false;
		// Read-only state is applied last, because the refill overwrites the status text and cell
		// read-only flags.
		ApplySubscriptionView();
	}
	void SetCards(string[] titles, decimal?[] values) {
		// Negative values are drawn red.
		for (int i = 0; i < 4; i++) { cardTitles[i].Text = titles[i]; cards[i].Text = Amount(values[i]); cards[i].ForeColor = values[i] != null && values[i].Value < 0 ? Color.FromArgb(255, 143, 156) : Look.Text; }
	}
	/// <summary>
	/// Rebuilds both month grids from the items visible this month. Each row's Tag holds the item
	/// Id that SelectedItem and EditGrid look up.
	/// </summary>
	void FillMonth() {
		expenses.Rows.Clear(); pots.Rows.Clear();
		foreach (BudgetItem item in year.Items) {
			if (!Calc.Visible(year, item, month)) continue;
			ItemMonth m = Calc.Item(year, item, month);
			if (!item.IsPot) {
				int r = expenses.Rows.Add(item.PayDay == 0 ? "" : item.PayDay.ToString(), item.Name, item.Category, m.Budget, m.Opening, m.Available, item.Paid[month - 1], m.Ending, m.Needed);
				expenses.Rows[r].Tag = item.Id;
				// Paid is locked when the post has transactions this month. EditGrid refuses the
				// edit as well.
				if (year.Payments != null && year.Payments.Any(p => p.ItemId == item.Id && p.Month == month)) {
					expenses.Rows[r].Cells["paid"].ReadOnly = true;
					expenses.Rows[r].Cells["paid"].ToolTipText = "Opgeteld uit je transacties. Bewerk de betalingen bij Transacties.";
				}
			} else {
				int r = pots.Rows.Add(item.Name, item.Category, m.Budget, m.Opening, m.Ending); pots.Rows[r].Tag = item.Id;
				if (m.ManualBalance) pots.Rows[r].Cells["ending"].ToolTipText = "Handmatig saldo. Kies Automatisch potje om weer beginsaldo + inleg te gebruiken.";
			}
		}
		// StyleGrid sets the row heights, and ApplySort re-applies the chosen sort to the new
		// rows.
		StyleGrid(expenses); StyleGrid(pots); ApplySort(expenses); ApplySort(pots);
	}
	void FillOverview() {
		overview.Rows.Clear();
		// Tag holds the month number that EditOverview writes to.
		for (int m = year.FirstMonth; m <= 12; m++) { MonthTotal t = Calc.Month(year, m); int r = overview.Rows.Add(Brand.Months[m - 1], t.Income, t.Budget + t.PotDeposit, t.Paid, t.Needed, t.EndingFree, t.Total); overview.Rows[r].Tag = m; }
		StyleGrid(overview);
	}
	/// <summary>
	/// Adds one row per item with its opening amount, its planned and paid totals from FirstMonth
	/// to December, and December's ending. Pots show no paid total. Two untagged summary rows
	/// follow.
	/// </summary>
	void FillClosing() {
		closing.Rows.Clear();
		foreach (BudgetItem item in year.Items) {
			decimal planned = 0, paid = 0;
			// Blank paid months count as 0 here.
			for (int m = year.FirstMonth; m <= 12; m++) { planned += item.Budget(m); paid += item.Paid[m - 1] ?? 0; }
			closing.Rows.Add(item.Name, item.IsPot ? "Spaarpotje" : "Uitgave", item.Opening, planned, item.IsPot ? null : (object)paid, Calc.Item(year, item, 12).Ending);
		}
		MonthTotal e = Calc.Month(year, 12);
		closing.Rows.Add("Vrij saldo", "Vrij", year.OpeningFree, null, null, e.EndingFree);
		closing.Rows.Add("Totaal naar volgend jaar", "Totaal", null, null, null, e.Total);
		StyleGrid(closing);
	}
	/// <summary>
	/// Takes the current row of the month grid entered last, or expenses if none has been entered.
	/// It shows a message and returns null when no row is current.
	/// </summary>
	BudgetItem SelectedItem() {
		DataGridView grid = selectedGrid ?? expenses;
		if (grid.CurrentRow == null || grid.CurrentRow.Tag == null) { MessageBox.Show(this, "Selecteer eerst een post in de maandplanning.", Brand.AppName); return null; }
		string id = (string)grid.CurrentRow.Tag;
		return year.Items.FirstOrDefault(i => i.Id == id);
	}
	void EditGrid(DataGridView g, DataGridViewCellEventArgs e, bool isPot) {
		// Skips programmatic edits and header rows. Without write access the grid is refilled, so
		// the typed value is dropped.
		if (loading || e.RowIndex < 0) return; if (!Subscription.Access.CanWrite) { RefreshView(); return; } DataGridViewRow row = g.Rows[e.RowIndex]; if (row.Tag == null) return;
		BudgetItem item = year.Items.Single(i => i.Id == (string)row.Tag);
		string key = g.Columns[e.ColumnIndex].Name;
		try {
			string text = Convert.ToString(row.Cells[e.ColumnIndex].Value, Brand.Dutch);
			decimal? value = null;
			// Blank text stores null; other text must parse as an amount.
			if (!string.IsNullOrWhiteSpace(text)) { decimal parsed; if (!Brand.Parse(text, out parsed)) throw new ArgumentException("Vul een geldig bedrag in, bijvoorbeeld 125,50."); value = parsed; }
			if ((key == "budget" || key == "paid") && value.HasValue && value.Value < 0) throw new ArgumentException("Begroot en werkelijk betaald mogen niet negatief zijn.");
			// Only budget, paid and, for pots, ending store a value. Other columns change nothing.
			if (key == "budget") item.Budgets[month - 1] = value;
			else if (key == "paid") {
				// Paid cannot be typed when transactions exist for this post and month.
				if (year.Payments != null && year.Payments.Any(p => p.ItemId == item.Id && p.Month == month)) throw new ArgumentException("Voor deze post zijn losse transacties vastgelegd. Pas die betalingen aan bij Transacties.");
				item.Paid[month - 1] = value;
			}
			else if (key == "ending") { if (isPot) item.PotBalances[month - 1] = value; }
			Commit();
		} catch (Exception ex) { MessageBox.Show(this, ex.Message, "Bedrag controleren"); }
		// Runs after errors too, so the grid shows the stored values again.
		RefreshAfterEdit(g);
	}
	// The rows are rebuilt once the grid has finished ending the edit and moving its current cell
	// (Enter, Tab or a click); the current cell is then put back where the grid moved it.
	void RefreshAfterEdit(DataGridView g) {
		BeginInvoke((Action)(() => { Point cell = g.CurrentCellAddress; RefreshView(); if (g.Visible && cell.Y >= 0 && cell.Y < g.Rows.Count) g.CurrentCell = g.Rows[cell.Y].Cells[cell.X]; }));
	}
	/// <summary>
	/// Writes an edited month income back to year.Incomes. Blank stores null, and a negative amount
	/// is refused.
	/// </summary>
	void EditOverview(DataGridViewCellEventArgs e) {
		if (loading || e.RowIndex < 0 || overview.Rows[e.RowIndex].Tag == null) return; if (!Subscription.Access.CanWrite) { RefreshView(); return; }
		try {
			int m = (int)overview.Rows[e.RowIndex].Tag;
			string text = Convert.ToString(overview.Rows[e.RowIndex].Cells["income"].Value, Brand.Dutch);
			decimal? value = null;
			if (!string.IsNullOrWhiteSpace(text)) { decimal parsed; if (!Brand.Parse(text, out parsed) || parsed < 0) throw new ArgumentException("Vul een geldig positief inkomen in, of 0."); value = parsed; }
			year.Incomes[m - 1] = value; Commit();
		} catch (Exception ex) { MessageBox.Show(this, ex.Message, "Inkomen controleren"); }
		RefreshAfterEdit(overview);
	}
	/// <summary>
	/// Saves the income box for the current month. It returns without committing when nothing
	/// changed, so leaving the box does not save each time. Example: a stored 2500 and the text
	/// 2500,00 parse as equal and return early.
	/// </summary>
	void SaveIncome() {
		if (loading || !Subscription.Access.CanWrite) return;
		try {
			if (string.IsNullOrWhiteSpace(income.Text)) {
				if (year.Incomes[month - 1] == null) return;
				year.Incomes[month - 1] = null;
			} else {
				decimal parsed; if (!Brand.Parse(income.Text, out parsed) || parsed < 0) throw new ArgumentException("Vul een geldig inkomen in, of 0 als je geen inkomen hebt.");
				if (year.Income(month) == parsed && year.Income(month) != null) return;
				year.Incomes[month - 1] = parsed;
			}
			Commit(); RefreshView();
		} catch (Exception ex) { MessageBox.Show(this, ex.Message, "Inkomen"); }
	}
	/// <summary>
	/// dirty is set before saving and cleared only after success, so a failed save leaves it set
	/// for OnClosing. Without write access nothing is saved. A preview clears dirty without
	/// writing.
	/// </summary>
	void Commit() {
		if (!Subscription.Access.CanWrite) { ApplySubscriptionView(); return; }
		dirty = true;
		try { if (!preview) Store.Save(); dirty = false; status.Text = "Opgeslagen om " + DateTime.Now.ToString("HH:mm:ss") + " · " + Store.Folder; }
		catch (Exception ex) { status.Text = "NIET OPGESLAGEN · " + ex.Message; MessageBox.Show(this, ex.Message + "\n\nJe invoer staat nog in het geheugen. Maak een reservekopie via Bestand.", "Opslaan niet gelukt", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
	}
}
}
