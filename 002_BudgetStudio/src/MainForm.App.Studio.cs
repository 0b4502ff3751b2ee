/*
 * Builds and drives the dashboard pages, views 3 to 9, drawn by a StudioSurface next to the
 * classic grid views 0 to 2. BuildDashboard wires the surface's callbacks to the form's editors
 * and adds a month picker with previous and next buttons to the top bar. RefreshDashboard, called
 * at the end of each RefreshView, pushes year, data, month and page into the surface and reloads
 * it. LayoutDashboard moves the content area according to the view. The picker, the hidden
 * monthList and month are kept in step under the loading flag.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;

namespace BudgetStudio {
public partial class MainForm {
	/// <summary>
	/// Titles for the dashboard pages. Views 0–2 and any other number fall back to the app name,
	/// because RefreshView builds their headings itself.
	/// </summary>
	string PageTitle(int page) {
		switch (page) {
			case 3: return "Dashboard";
			case 4: return "Transacties";
			case 5: return "Budgetten";
			case 6: return "Vaste lasten";
			case 7: return "Abonnementen";
			case 8: return "Spaardoelen";
			case 9: return "Rapporten";
			default: return Brand.AppName;
		}
	}
	/// <summary>
	/// Must run after Build, because it restyles Build's side labels and adds controls to side, top
	/// and content.
	/// </summary>
	void BuildDashboard() {
		foreach (Label sideLabel in side.Controls.OfType<Label>()) {
			if (sideLabel.Text == "BUDGET") { sideLabel.SetBounds(64,28,130,32); sideLabel.Font = new Font("Segoe UI", 16, FontStyle.Bold); }
			else if (sideLabel.Text == "STUDIO") { sideLabel.SetBounds(64,60,130,32); sideLabel.Font = new Font("Segoe UI", 16, FontStyle.Bold); }
		}
		side.Controls.Add(new BrandBadge { Left = 19, Top = 37, Width=34, Height=49 });
		surface = new StudioSurface { Dock = DockStyle.Fill };
		content.Controls.Add(surface);
		surface.Navigate = value => ShowView(value);
		surface.Add = pot => EditItem(pot, null);
		surface.Edit = item => { if (item.IsPot) EditGoal(item); else EditItem(false, item); };
		surface.Transaction = entry => EditTransaction(entry);
		surface.Income = () => EditIncome();
		dashboardMonth = new ComboBox { DropDownStyle=ComboBoxStyle.DropDownList, Width=145, BackColor=Look.Panel, ForeColor=Look.Text, FlatStyle=FlatStyle.Flat };
		dashboardMonth.Items.AddRange(Brand.Months);
		top.Controls.Add(dashboardMonth);
		Look.StyleChoice(bookBox); Look.StyleChoice(yearBox); Look.StyleChoice(dashboardMonth);
		// The picked month is clamped to the year's first month, and monthList is moved under
		// loading so its own handler does not refresh again.
		dashboardMonth.SelectedIndexChanged += (s,e) => { if (!loading && dashboardMonth.SelectedIndex >= 0) { month = Math.Max(year.FirstMonth, dashboardMonth.SelectedIndex + 1); loading = true; monthList.SelectedIndex = month - 1; loading = false; surface.ResetScroll(); RefreshView(); } };
		previousMonth = Look.Button("‹", (s,e) => ShiftMonth(-1), 33);
		nextMonth = Look.Button("›", (s,e) => ShiftMonth(1), 33);
		top.Controls.Add(previousMonth); top.Controls.Add(nextMonth);
		top.Resize += (s,e) => PositionMonth();
		PositionMonth();
		Label footer = Look.Label("LOKAAL & PERSOONLIJK", 20, 695, 175, 8, true); footer.Tag="footer"; footer.ForeColor=Look.Muted; side.Controls.Add(footer);
		Label tagline = Look.Label("Grip op je geld", 20, 723, 175, 10, false); tagline.Tag="footer"; tagline.ForeColor=Look.Accent; side.Controls.Add(tagline);
	}
	void PositionMonth() {
		if (dashboardMonth == null) return;
		// The month controls sit 226 px from the top bar's right edge, but never left of x = 660.
		// Example: a width of 1200 gives right 974, the combo at 1014 and the next button at 1165,
		// ending at 1198.
		int right = Math.Max(660, top.ClientSize.Width - 226);
		previousMonth.SetBounds(right, 17, 33, 33); dashboardMonth.SetBounds(right + 40, 20, 145, 30); nextMonth.SetBounds(right + 191, 17, 33, 33);
		heading.Width = Math.Max(350, right - 20);
	}
	void LayoutDashboard() {
		if (surface == null) return;
		// Dashboard pages (view 3 and up) hide the income row, the cards and the tools. They pull
		// content up from y 345 to y 137, which adds 208 px of height.
		bool d = view >= 3; incomePanel.Visible=!d; cardsPanel.Visible=!d; tools.Visible=!d;
		int width=Math.Max(100, main.ClientSize.Width-44), height=main.ClientSize.Height;
		content.SetBounds(22, d ? 137 : 345, width, Math.Max(160, height - (d ? 195 : 403)));
		PositionMonth();
		// The footer labels show only when the main panel is taller than 850 px.
		foreach (Control control in side.Controls) if (control.Tag as string == "footer") control.Visible = height > 850;
	}
	void RefreshDashboard() {
		if (surface == null) return;
		// The surface is shown and brought to the front only for dashboard pages.
		surface.Visible = view >= 3; surface.Year=year; surface.Data=Store.Data; surface.Month=month; surface.Page=view; if (view>=3) surface.BringToFront();
		if (Store.Data.CategoryColors == null) Store.Data.CategoryColors=new Dictionary<string,string>();
		// Each category in any book that has no colour yet gets a default one, numbered by the
		// map's current size, so each new category takes the next default. Blank categories count
		// as Overig. Example: with 3 colours stored, the next two new categories get defaults 3
		// and 4.
		foreach (string category in Store.Data.Books.SelectMany(b => b.Years).SelectMany(y => y.Items).Select(i => string.IsNullOrWhiteSpace(i.Category) ? "Overig" : i.Category.Trim()).Distinct().OrderBy(c => c))
			if (!Store.Data.CategoryColors.ContainsKey(category)) Store.Data.CategoryColors[category] = ColorTranslator.ToHtml(surface.DefaultCategoryColor(Store.Data.CategoryColors.Count));
		// Reload comes after the colour pass so the surface sees every category colour.
		surface.Reload();
		// Previous is disabled at the year's first month and next is disabled at December.
		dashboardMonth.SelectedIndex=month-1; previousMonth.Enabled=month>year.FirstMonth; nextMonth.Enabled=month<12;
		LayoutDashboard();
		// Nav buttons carry their view id in Tag, set by AddNav, and the button matching view is
		// highlighted.
		foreach (Control control in side.Controls) if (control is Button && control.Tag is int) {
			bool selected=(int)control.Tag==view;
			control.BackColor=selected ? Color.FromArgb(26,79,193) : Look.Panel;
			control.ForeColor=selected ? Color.White : Look.Muted; ((Button)control).FlatAppearance.BorderSize=selected?1:0;
		}
		if (view >= 3) status.Text="Alle bedragen komen uit je eigen begroting. Klik op een kaart of regel om deze te openen.";
	}
	/// <summary>
	/// Moves month by delta and ignores any step outside FirstMonth..12.
	/// </summary>
	void ShiftMonth(int delta) { int next = month + delta; if (next < year.FirstMonth || next > 12) return; month = next; loading=true; monthList.SelectedIndex=month-1; loading=false; surface.ResetScroll(); RefreshView(); }
	void Preferences(Control anchor) {
		ContextMenuStrip menu = new ContextMenuStrip { Items = {
			{ "Licentie en abonnement…", null, (s,e) => ShowSubscription() },
			{ "Uitleg…", null, (s,e) => ShowHelp() },
			{ "Uiterlijk en categoriekleuren…", null, (s,e) => Appearance() },
			{ "Jaar en inkomen…", null, (s,e) => YearSettings() },
			{ "Bestanden en reservekopieën…", null, (s,e) => FileMenu(anchor) }
		} };
		// A new menu is made each time, so each is disposed once it has closed.
		menu.Closed += (s,e) => BeginInvoke((Action)menu.Dispose);
		menu.Show(anchor, new Point(anchor.Width,0));
	}
	/// <summary>
	/// A blank field stores null as this month's income.
	/// </summary>
	void EditIncome() {
		if (!TryEdit()) return;
		using (EntryDialog dialog = new EntryDialog("Inkomen · "+Brand.Months[month-1], 240)) {
			TextBox amount=dialog.Field("Netto inkomen deze begrotingsmaand", year.Income(month)==null?"":year.Income(month).Value.ToString("0.00", Brand.Dutch));
			dialog.Finish(() => { year.Incomes[month-1]=EntryDialog.Optional(amount); });
			if (dialog.ShowDialog(this)==DialogResult.OK) { Commit(); RefreshView(); }
		}
	}
	/// <summary>
	/// Edits a savings pot from the dashboard. The deposit is written only into this month's
	/// Budgets slot, whereas EditItem reshapes all months from the chosen start.
	/// </summary>
	void EditGoal(BudgetItem item) {
		if (!TryEdit()) return;
		using (EntryDialog dialog=new EntryDialog("Spaardoel · "+item.Name,560)) {
			TextBox name=dialog.Field("Naam",item.Name), category=dialog.Field("Categorie",item.Category), target=dialog.Field("Doelbedrag (0 = geen doel)",item.Target.ToString("0.00",Brand.Dutch));
			TextBox deposit=dialog.Field("Inleg in "+Brand.Months[month-1],item.Budget(month).ToString("0.00",Brand.Dutch));
			TextBox balance=dialog.Field("Eindsaldo aanpassen (leeg = automatisch)",item.PotBalances[month-1]==null?"":item.PotBalances[month-1].Value.ToString("0.00",Brand.Dutch));
			dialog.Hint("Automatisch saldo = beginsaldo + inleg. Een aangepast eindsaldo gaat mee naar de volgende maand.");
			dialog.Finish(() => {
				if (string.IsNullOrWhiteSpace(name.Text) || name.Text.Trim().Length>150) throw new ArgumentException("Vul een naam in van maximaal 150 tekens.");
				decimal doelbedrag=EntryDialog.Number(target,true), inleg=EntryDialog.Number(deposit,true);
				// A blank balance stores null, which is the automatic balance.
				decimal? saldo = string.IsNullOrWhiteSpace(balance.Text) ? (decimal?)null : EntryDialog.Number(balance,false);
				item.Name=name.Text.Trim(); item.Category=category.Text.Trim(); item.Target=doelbedrag; item.Budgets[month-1]=inleg; item.PotBalances[month-1]=saldo;
			});
			if (dialog.ShowDialog(this)==DialogResult.OK) { Commit(); RefreshView(); }
		}
	}
}
}
