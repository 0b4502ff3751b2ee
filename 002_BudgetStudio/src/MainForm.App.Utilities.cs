/*
 * Provides row sorting for the month grids and the payment editor. RowOrder compares two grid rows
 * by one column, for SortMonth and ApplySort. EditTransaction adds, changes, moves or deletes a
 * payment through Payments and keeps its date inside the selected budget month.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.IO.Compression;

namespace BudgetStudio {
public partial class MainForm {
	/// <summary>
	/// Compares rows by the cell named key: the day column as integers, amounts as decimals and
	/// everything else as case-insensitive Dutch text.
	/// </summary>
	sealed class RowOrder : IComparer {
		string key; bool descending;
		public RowOrder(string k, bool d) { key = k; descending = d; }
		public int Compare(object a, object b) {
			DataGridViewRow x = (DataGridViewRow)a, y = (DataGridViewRow)b;
			object xv = x.Cells[key].Value, yv = y.Cells[key].Value;
			int result;
			// Blank or non-numeric days parse to 0, so they sort first in ascending order.
			if (key == "day") { int xn, yn; int.TryParse(Convert.ToString(xv), out xn); int.TryParse(Convert.ToString(yv), out yn); result = xn.CompareTo(yn); }
			else if (xv is decimal || yv is decimal) { decimal xn = Convert.ToDecimal(xv ?? 0), yn = Convert.ToDecimal(yv ?? 0); result = xn.CompareTo(yn); }
			else result = string.Compare(Convert.ToString(xv), Convert.ToString(yv), true, Brand.Dutch);
			// Ties fall back to the row Tag, the item Id, so equal rows keep one fixed order
			// across refills.
			if (result == 0) result = string.Compare(Convert.ToString(x.Tag), Convert.ToString(y.Tag), StringComparison.Ordinal);
			// Descending negates the whole result, tie-break included.
			return descending ? -result : result;
		}
	}
	bool IsActiveExpense(BudgetItem i) { return !i.IsPot && Calc.Visible(year, i, month); }
	static string ItemText(BudgetItem i) { return i.Name + " · " + i.Category; }
	void EditTransaction(PaymentEntry existing) {
		if (!TryEdit()) return;
		// Only expenses visible in this month are offered: Payments.Record refuses a pot.
		BudgetItem[] available = year.Items.Where(IsActiveExpense).ToArray();
		if (available.Length == 0) { MessageBox.Show(this, "Voeg eerst een uitgavenpost of spaarpotje toe.", Brand.AppName); return; }
		using (EntryDialog dialog = new EntryDialog(existing == null ? "Nieuwe betaling" : "Betaling bewerken", 520)) {
			// An existing payment whose post is no longer offered shows the first post, because
			// FindIndex returns −1 and Math.Max turns it into 0.
			ComboBox itemBox = dialog.Choice("Post of spaarpotje", available.Select(ItemText).ToArray(), existing == null ? 0 : Math.Max(0, Array.FindIndex(available, i => i.Id == existing.ItemId)));
			TextBox amount = dialog.Field("Bedrag", existing == null ? "" : existing.Amount.ToString("0.00", Brand.Dutch));
			DateTime start = new DateTime(year.Year, month, 1);
			// As in YearSettings, a start day other than 1 moves the period start to that day of
			// the previous month. end is one day before the next period start. Example: month 3
			// with start day 25 runs from 25 February to 24 March.
			if (year.StartDay != 1) { DateTime shifted = start.AddMonths(-1); start = new DateTime(shifted.Year, shifted.Month, year.StartDay); }
			DateTime end = start.AddMonths(1).AddDays(-1);
			TextBox date = dialog.Field("Datum (leeg = " + start.ToString("dd-MM-yyyy") + ")", existing == null || string.IsNullOrEmpty(existing.Date) ? "" : DateTime.ParseExact(existing.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).ToString("dd-MM-yyyy", Brand.Dutch));
			TextBox note = dialog.Field("Omschrijving", existing == null ? "" : existing.Note);
			dialog.Hint("De datum moet binnen " + year.Period(month) + " vallen. Zonder datum telt deze betaling vanaf de eerste dag van de maand mee.");
			dialog.ActionButton("Betaling verwijderen", (s, e) => {
				// Setting DialogResult closes the modal dialog as OK, so the form saves and
				// refreshes afterwards.
				if (MessageBox.Show(dialog, "Deze betaling verwijderen? Het betaaldtotaal wordt bijgewerkt.", Brand.AppName, MessageBoxButtons.YesNo) == DialogResult.Yes) { if (!TryEdit()) return; Payments.Remove(year, existing); dialog.DialogResult=DialogResult.OK; }
			});
			dialog.Finish(() => {
				decimal value = EntryDialog.Number(amount, true); DateTime parsed;
				string when = "";
				if (!string.IsNullOrWhiteSpace(date.Text)) {
					// Four date formats are accepted, and the date must lie within start..end. An
					// empty date is stored as an empty string.
					if (!DateTime.TryParseExact(date.Text.Trim(), new[] { "d-M-yyyy", "dd-MM-yyyy", "d/M/yyyy", "yyyy-MM-dd" }, Brand.Dutch, System.Globalization.DateTimeStyles.None, out parsed) || parsed < start || parsed > end)
						throw new ArgumentException("Kies een datum binnen " + year.Period(month) + " of laat de datum leeg.");
					when = parsed.ToString("yyyy-MM-dd");
				}
				// A payment given another post is recorded there and removed from its old post.
				if (existing != null && existing.ItemId == available[itemBox.SelectedIndex].Id) Payments.Change(year, existing, value, when, note.Text.Trim());
				else { Payments.Record(year, available[itemBox.SelectedIndex], month, value, when, note.Text.Trim()); if (existing != null) Payments.Remove(year, existing); }
			});
			if (dialog.ShowDialog(this) == DialogResult.OK) { Commit(); loading = true; monthList.SelectedIndex = month - 1; loading = false; RefreshView(); }
		}
	}
}
}
