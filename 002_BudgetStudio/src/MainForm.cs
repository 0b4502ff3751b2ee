/*
 * Holds the main form's shared state and its write-access and sorting helpers. book, year and
 * month identify the data on screen. loading mutes event handlers during programmatic updates, and
 * dirty marks data that is not yet saved. TryEdit and ApplySubscriptionView gate editing by
 * Subscription.Access, and SortMonth and ApplySort keep one sort for each month grid.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.IO.Compression;

namespace BudgetStudio {
public partial class MainForm : Form {
	public DataStore Store;
	BudgetBook book;
	BudgetYear year;
	int month;
	bool loading;
	bool dirty;
	readonly bool preview;
	ComboBox bookBox, yearBox;
	ListBox monthList;
	TextBox income;
	Label heading, period, status, incomeLabel;
	Panel main, side, content, cardsPanel, top, incomePanel;
	FlowLayoutPanel tools;
	SplitContainer split;
	DataGridView expenses, pots, overview, closing, selectedGrid;
	StudioSurface surface;
	ComboBox dashboardMonth;
	Button previousMonth,nextMonth;

	/// <summary>
	/// Returns whether writing is allowed, and tells the user when it is not.
	/// </summary>
	bool TryEdit() {
		if (Subscription.Access.CanWrite) return true;
		MessageBox.Show(this, "Je kunt je begrotingen bekijken, exporteren en een reservekopie maken.\n\nOpen 'Licentie en abonnement' om je toegang te controleren.\n\n" + Subscription.Access.Message, "Alleen lezen", MessageBoxButtons.OK, MessageBoxIcon.Information);
		return false;
	}
	void ApplySubscriptionView() {
		// Skipped for previews, when subscriptions are disabled, or before Build has created the
		// grids.
		if (preview || !Subscription.Access.Enabled || expenses == null) return;
		bool allowed = Subscription.Access.CanWrite;
		foreach (DataGridView grid in new[] { expenses, pots, overview }) {
			// Open edits are cancelled before a grid becomes read-only.
			if (!allowed) grid.CancelEdit();
			grid.ReadOnly = !allowed;
		}
		income.ReadOnly = !allowed; ApplyEditButtons(this, allowed);
		Text = Brand.AppName + "  " + Brand.Version + (allowed ? "" : " · Alleen lezen") + (Subscription.Settings != null && Subscription.Settings.Sandbox ? " · TESTOMGEVING" : "");
		if (!allowed) status.Text = "ALLEEN LEZEN · " + Subscription.Access.Message + "\nJe gegevens blijven beschikbaar. Open Licentie en abonnement voor toegang.";
		else if (Subscription.Access.Permanent) status.Text = "Bestaande permanente licentie · Je gegevens blijven lokaal opgeslagen.";
		else status.Text = "Proefperiode of abonnement actief · Automatische online controle · Je gegevens blijven lokaal.";
	}
	/// <summary>
	/// Matches buttons by their text, so renaming one of these buttons takes it out of read-only
	/// control. Buttons not listed here, such as Bestand and Instellingen, stay usable.
	/// </summary>
	static void ApplyEditButtons(Control parent, bool allowed) {
		string[] editActions = { "+ Begroting", "+ Jaar", "Inkomen opslaan", "Jaarinstellingen", "+ Uitgave", "+ Potje", "Bewerken", "Post stoppen", "Automatisch potje", "Uiterlijk" };
		foreach (Control child in parent.Controls) { if (child is Button && editActions.Contains(child.Text)) child.Enabled = allowed; ApplyEditButtons(child, allowed); }
	}
	public void SortMonth(DataGridView grid, string key) {
		if (grid != expenses && grid != pots) return;
		// Open edits are ended first, so the sort uses committed values.
		grid.EndEdit();
		// Clicking the sorted column again flips the direction, and a new column starts ascending.
		// Example: three clicks on paid give ascending, descending, ascending.
		bool descending = sortKeys.ContainsKey(grid) && sortKeys[grid] == key && !sortDescending[grid];
		sortKeys[grid] = key; sortDescending[grid] = descending; ApplySort(grid);
	}
	void ApplySort(DataGridView grid) {
		string key;
		if (!sortKeys.TryGetValue(grid, out key)) return;
		grid.Sort(new RowOrder(key, sortDescending[grid]));
		// Only the sorted column shows a sort glyph.
		foreach (DataGridViewColumn column in grid.Columns) column.HeaderCell.SortGlyphDirection = column.Name == key ? (sortDescending[grid] ? SortOrder.Descending : SortOrder.Ascending) : SortOrder.None;
	}
}
}
