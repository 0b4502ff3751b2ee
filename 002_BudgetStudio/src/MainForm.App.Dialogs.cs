/*
 * Modal commands for the main form: adding and changing budget posts, stopping posts, year and
 * appearance settings, new books and years, colours, backup and restore, moving the data folder,
 * CSV export and the close check. Most commands start with TryEdit, and several call it again
 * after a modal prompt before writing, because access can change while the prompt is open. Field
 * edits are gathered in an EntryDialog. Its Finish callback validates by throwing
 * ArgumentException and writes into year, book or Store.Data. On OK the command calls Commit to
 * save, then RefreshView, or Bind when the book list changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BudgetStudio {
public partial class MainForm {
	/// <summary>
	/// Creates a post when item is null and edits it otherwise. pot selects the savings-pot field
	/// set (with a target amount) instead of the expense-kind choice, both for new and edited
	/// posts.
	/// </summary>
	void EditItem(bool pot, BudgetItem item) {
		if (!TryEdit()) return;
		using (EntryDialog dialog = new EntryDialog(item == null ? (pot ? "Nieuw spaarpotje" : "Nieuwe uitgave") : "Post bewerken", 660)) {
			TextBox name = dialog.Field("Naam", item == null ? "" : item.Name);
			TextBox category = dialog.Field("Categorie", item == null ? (pot ? "Spaargeld" : "") : item.Category);
			TextBox monthly = dialog.Field(pot ? "Maandelijkse inleg" : "Maandelijks budget", item == null ? "0" : item.Monthly.ToString("0.00", Brand.Dutch));
			TextBox opening = dialog.Field("Startbedrag bij de eerste actieve maand", item == null ? "0" : item.Opening.ToString("0.00", Brand.Dutch));
			// The start month defaults to the month currently on screen.
			ComboBox from = dialog.Choice("Bedrag toepassen vanaf", Brand.Months, month - 1);
			// Index 0 is the not-fixed entry and index n is day n, so SelectedIndex is stored
			// straight into PayDay. A PayDay of 0 therefore means no fixed day, which FillMonth
			// shows as an empty cell.
			ComboBox pay = dialog.Choice("Betaaldag", new[] { "Niet vast" }.Concat(Enumerable.Range(1, 31).Select(x => x.ToString())).ToArray(), item == null ? 0 : item.PayDay);
			ComboBox kind = null;
			TextBox target = null;
			// Only one of target and kind is created, so the Finish code reads target only for
			// pots and kind only for expenses. A new expense opened from the fixed-costs page
			// (view 6) defaults to fixed, and one opened from the subscriptions page (view 7)
			// defaults to subscription.
			if (pot) target = dialog.Field("Doelbedrag (0 = geen doel)", item == null ? "0" : item.Target.ToString("0.00", Brand.Dutch));
			else kind = dialog.Choice("Soort uitgave", new[] { "Variabele uitgave", "Vaste last", "Abonnement" }, item == null ? (view == 6 ? 1 : view == 7 ? 2 : 0) : (item.Kind == "fixed" ? 1 : (item.Kind == "subscription" ? 2 : 0)));
			dialog.Hint("Een nieuwe post begint vanaf de gekozen maand. Bij bewerken blijven eerdere maandbudgetten behouden.");
			dialog.Finish(() => {
				// Names must be non-blank and at most 150 characters after trimming.
				if (string.IsNullOrWhiteSpace(name.Text) || name.Text.Trim().Length > 150) throw new ArgumentException("Vul een naam in van maximaal 150 tekens.");
				decimal m = EntryDialog.Number(monthly, true), o = EntryDialog.Number(opening, false), target2 = pot ? EntryDialog.Number(target, true) : 0;
				// SelectedIndex is zero-based, so start is a month number from 1 to 12.
				int start = from.SelectedIndex + 1;
				// A new post starts at the chosen month. An existing post keeps its identity and
				// its list position and is reshaped on the next line.
				BudgetItem target3 = item ?? new BudgetItem { IsPot = pot, FromMonth = start };
				// For an existing post, each month from FirstMonth up to the month before start is
				// pinned to the value Budget(k) gives now, and every slot from start to December
				// is emptied. FromMonth can only move earlier, and ToMonth is reset to 12, which
				// undoes an earlier StopItem. Example: FirstMonth 1 and start 4 pin slots 1–3 and
				// set slots 4–12 to null.
				if (item != null) { for (int k = year.FirstMonth; k < start; k++) target3.Budgets[k - 1] = target3.Budget(k); for (int l = start; l <= 12; l++) target3.Budgets[l - 1] = null; target3.FromMonth = Math.Min(start, target3.FromMonth); target3.ToMonth = 12; }
				// The three choice indexes map to the stored kind strings in the same order as the
				// choice list; pots store an empty kind.
				target3.Target = target2; target3.Kind = pot ? "" : new[] { "variable", "fixed", "subscription" }[kind.SelectedIndex];
				// Only a new item is added to year.Items; an edited one is already in the list.
				target3.Name = name.Text.Trim(); target3.Category = category.Text.Trim(); target3.Monthly = m; target3.Opening = o; target3.PayDay = pay.SelectedIndex; if (item == null) year.Items.Add(target3);
			});
			// Nothing is saved unless the dialog ends with OK.
			if (dialog.ShowDialog(this) == DialogResult.OK) { Commit(); RefreshView(); }
		}
	}
	/// <summary>
	/// Ends a post before the current month: ToMonth becomes month − 1, so stopping in March leaves
	/// it active through February. Budgets, payments and balances that are already stored are not
	/// touched.
	/// </summary>
	void StopItem() {
		if (!TryEdit()) return;
		BudgetItem item = SelectedItem();
		if (item == null) return;
		if (MessageBox.Show(this, "Stop '" + item.Name + "' vanaf " + Brand.Months[month - 1].ToLowerInvariant() + "?\n\nEr komt vanaf deze maand geen nieuw budget of inleg bij. Eerdere bedragen en opgebouwde saldi blijven bewaard.", "Post stoppen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
			// Access is checked again after the confirmation, because the subscription timer keeps
			// running while the message box is open.
			if (!TryEdit()) return;
			item.ToMonth = month - 1; Commit(); RefreshView();
		}
	}
	/// <summary>
	/// Emptying this month's PotBalances slot drops a manually set ending balance for the month. It
	/// is the same empty value that EditGoal stores when its balance field is left blank.
	/// </summary>
	void ResetPot() {
		if (!TryEdit()) return;
		BudgetItem item = SelectedItem();
		if (item == null) return;
		// Expense posts are refused with a message, because only pots keep balances.
		if (!item.IsPot) { MessageBox.Show(this, "Selecteer hiervoor een spaarpotje.", Brand.AppName); return; }
		item.PotBalances[month - 1] = null; Commit(); RefreshView();
	}
	/// <summary>
	/// Edits the year-wide settings: the standard income (blank for none), the free opening
	/// balance, the period start day and the first budget month.
	/// </summary>
	void YearSettings() {
		if (!TryEdit()) return;
		using (EntryDialog dialog = new EntryDialog("Jaarinstellingen", 570)) {
			TextBox defaultIncome = dialog.Field("Gebruikelijk netto maandinkomen (leeg = per maand invullen)", year.StandardIncome == null ? "" : year.StandardIncome.Value.ToString("0.00", Brand.Dutch));
			TextBox free = dialog.Field("Vrij startsaldo buiten de posten en potjes", year.OpeningFree.ToString("0.00", Brand.Dutch));
			// Days stop at 28 so that new DateTime(year, month, day) exists in every month,
			// February included.
			ComboBox day = dialog.Choice("Begrotingsperiode start op dag", Enumerable.Range(1, 28).Select(i => i.ToString()).ToArray(), year.StartDay - 1);
			ComboBox first = dialog.Choice("Eerste begrotingsmaand in dit bestand", Brand.Months, year.FirstMonth - 1);
			dialog.Hint("Bij startdag 25 loopt januari van 25 december tot en met 24 januari. Maandinkomen gaat voor het standaardinkomen.");
			dialog.Finish(() => {
				int newFirst = first.SelectedIndex + 1;
				// Raising the first month is refused when any post has a paid amount or pot
				// balance stored in a month that would drop out. This check never blocks lowering
				// it. Example: moving FirstMonth from 1 to 4 inspects months 1–3 of every item.
				if (newFirst > year.FirstMonth && year.Items.Any(i => i.Paid.Take(newFirst - 1).Any(v => v.HasValue) || i.PotBalances.Take(newFirst - 1).Any(v => v.HasValue))) throw new ArgumentException("Er staan gegevens vóór de nieuwe startmaand. Bewaar deze maanden door de startmaand niet te verhogen.");
				int newDay = day.SelectedIndex + 1;
				// Each dated payment must still fall inside its budget month under the new start
				// day. Undated payments are skipped.
				if (year.Payments != null) foreach (PaymentEntry payment in year.Payments.Where(p => !string.IsNullOrEmpty(p.Date))) {
					DateTime value = DateTime.ParseExact(payment.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
					DateTime monthStart = new DateTime(year.Year, payment.Month, 1);
					// With a start day other than 1, the period of month M begins on that day of
					// month M−1. Example: newDay 25 and payment month 2 give a period from 25
					// January up to 25 February, so a payment dated 26 January passes, while with
					// newDay 1 the same payment would be rejected.
					if (newDay != 1) { DateTime shifted = monthStart.AddMonths(-1); monthStart = new DateTime(shifted.Year, monthStart.AddMonths(-1).Month, newDay); }
					if (value < monthStart || value >= monthStart.AddMonths(1)) throw new ArgumentException("Met deze startdag valt een bestaande transactie buiten zijn begrotingsmaand. Behoud de huidige periode of pas eerst de transactie aan.");
				}
				decimal? fallbackIncome = EntryDialog.Optional(defaultIncome);
				decimal fallbackFree = EntryDialog.Number(free, false);
				// All values are parsed before any is assigned, so a parse error leaves the year
				// unchanged. month is raised to the new first month so the view never shows a
				// month before it.
				year.StandardIncome = fallbackIncome; year.OpeningFree = fallbackFree; year.StartDay = newDay; year.FirstMonth = newFirst; month = Math.Max(month, newFirst);
			});
			// loading is raised while monthList is moved, so its SelectedIndexChanged handler does
			// not refresh a second time.
			if (dialog.ShowDialog(this) == DialogResult.OK) { loading = true; monthList.SelectedIndex = month - 1; loading = false; Commit(); RefreshView(); }
		}
	}
	/// <summary>
	/// The new book gets one year with the current year number and start day. It becomes the
	/// last-used book and year so that Bind opens it.
	/// </summary>
	void AddBook() {
		if (!TryEdit()) return;
		using (EntryDialog dialog = new EntryDialog("Nieuwe begroting", 250)) {
			TextBox name = dialog.Field("Naam van de begroting", "");
			dialog.Finish(() => {
				if (string.IsNullOrWhiteSpace(name.Text)) throw new ArgumentException("Vul een naam in.");
				BudgetBook created = new BudgetBook { Name = name.Text.Trim() }; created.Years.Add(new BudgetYear { Year = year.Year, StartDay = year.StartDay });
				Store.Data.Books.Add(created); Store.Data.LastBook = created.Id; Store.Data.LastYear = year.Year;
			});
			// Bind is used instead of RefreshView because the book list itself changed.
			if (dialog.ShowDialog(this) == DialogResult.OK) { Commit(); Bind(); }
		}
	}
	void AddYear() {
		if (!TryEdit()) return;
		using (EntryDialog dialog = new EntryDialog("Nieuw begrotingsjaar", 430)) {
			TextBox number = dialog.Field("Jaartal", (year.Year + 1).ToString()), free;
			CheckBox carry = dialog.Check("Neem posten, potjes en eindsaldi van dit jaar over", true);
			// December's free ending balance is proposed as the new year's free opening. When it
			// is null the proposal is 0, and the hint asks for the amount to be entered by hand.
			decimal? fallback = Calc.Month(year, 12).EndingFree;
			free = dialog.Field("Vrij startsaldo voor het nieuwe jaar", (fallback ?? 0).ToString("0.00", Brand.Dutch));
			dialog.Hint(fallback == null ? "Het vrije eindsaldo is nog onbekend doordat inkomen ontbreekt. Vul hierboven zelf het juiste vrije startsaldo in." : "Posten en potjes behouden hun eigen eindsaldo. De maandbetalingen worden leeggemaakt.");
			dialog.Finish(() => {
				int n;
				// The year must parse, lie in 1900–2199 and not exist yet in this book. Uniqueness
				// keeps the Single lookup in the yearBox handler valid.
				if (!int.TryParse(number.Text, out n) || n < 1900 || n > 2199 || book.Years.Any(y => y.Year == n)) throw new ArgumentException("Kies een nieuw jaartal tussen 1900 en 2199.");
				// With carry-over, Calc.NextYear builds the year from this one using the entered
				// free balance. Otherwise the year is empty and only keeps the start day.
				BudgetYear next = carry.Checked ? Calc.NextYear(year, n, EntryDialog.Number(free, false)) : new BudgetYear { Year = n, StartDay = year.StartDay };
				book.Years.Add(next); Store.Data.LastYear = n;
			});
			// ChooseYear selects the new year through LastYear, and the view jumps to month 1 with
			// monthList moved under loading.
			if (dialog.ShowDialog(this) == DialogResult.OK) { Commit(); ChooseYear(); month = 1; loading = true; monthList.SelectedIndex = 0; loading = false; RefreshView(); }
		}
	}
	/// <summary>
	/// Stores a column colour under its key in Store.Data.Colors as an HTML colour string, where
	/// ColumnColor reads it back. The dialog opens on the current colour of that column.
	/// </summary>
	void ChooseColor(string key) {
		if (!TryEdit()) return;
		ColorDialog dialog = new ColorDialog { Color = ColumnColor(key), FullOpen = true };
		using (dialog) if (dialog.ShowDialog(this) == DialogResult.OK) { if (!TryEdit()) return; Store.Data.Colors[key] = ColorTranslator.ToHtml(dialog.Color); Commit(); RefreshView(); }
	}
	void ChooseCategoryColor(string category) {
		if (!TryEdit()) return;
		// The category colour map is created on first use.
		if (Store.Data.CategoryColors == null) Store.Data.CategoryColors = new System.Collections.Generic.Dictionary<string, string>();
		Color old = ColumnColor("category"); string saved;
		// An unparsable saved value is ignored, and the dialog then starts from the category
		// column colour.
		if (Store.Data.CategoryColors.TryGetValue(category, out saved)) { try { old = ColorTranslator.FromHtml(saved); } catch { } }
		ColorDialog dialog = new ColorDialog { Color = old, FullOpen = true };
		using (dialog) if (dialog.ShowDialog(this) == DialogResult.OK) { if (!TryEdit()) return; Store.Data.CategoryColors[category] = ColorTranslator.ToHtml(dialog.Color); Commit(); RefreshView(); }
	}

	/// <summary>
	/// Dark mode and row height are applied only on OK. The colour buttons act at once.
	/// </summary>
	void Appearance() {
		if (!TryEdit()) return;
		using (EntryDialog dialog = new EntryDialog("Uiterlijk", 420)) {
			CheckBox dark = dialog.Check("Donkere achtergrond", Store.Data.Dark);
			// Maps any stored row height to one of three choices: 30 or less is compact, 44 or
			// more is roomy, and anything between is normal. Example: a stored 40 shows as normal
			// and is saved back as 36 on OK.
			ComboBox row = dialog.Choice("Rijhoogte", new[] { "Compact", "Normaal", "Ruim" }, Store.Data.RowHeight <= 30 ? 0 : (Store.Data.RowHeight >= 44 ? 2 : 1));
			ComboBox column = dialog.Choice("Kies een kolom om de kleur te wijzigen", new[] { "Dag", "Naam", "Categorie", "Begroot / inleg", "Beginsaldo", "Beschikbaar", "Werkelijk betaald", "Rest / eindsaldo", "Nog nodig", "Inkomen", "Vrij eindsaldo", "Totaal eindsaldo" }, 0);
			// These keys must stay in the same order as the column names above, since the selected
			// index picks the key.
			string[] keys = { "day", "name", "category", "budget", "opening", "available", "paid", "ending", "needed", "income", "free", "total" };
			// The colour buttons save and redraw immediately, so their changes stay even when the
			// dialog is cancelled.
			dialog.ActionButton("Kolomkleur kiezen…", (s, e) => ChooseColor(keys[column.SelectedIndex]));
			// Categories are gathered from every book and year, trimmed and sorted, with blanks
			// dropped. The category controls appear only when at least one category exists.
			string[] categories = Store.Data.Books.SelectMany(b => b.Years).SelectMany(y => y.Items).Select(i => (i.Category ?? "").Trim()).Where(c => c.Length > 0).Distinct().OrderBy(c => c).ToArray();
			if (categories.Length > 0) {
				ComboBox category = dialog.Choice("Categorie", categories, 0);
				dialog.ActionButton("Categoriekleur kiezen…", (s, e) => ChooseCategoryColor(categories[category.SelectedIndex]));
				dialog.ActionButton("Categoriekleur herstellen", (s, e) => { if (Store.Data.CategoryColors != null) Store.Data.CategoryColors.Remove(categories[category.SelectedIndex]); Commit(); RefreshView(); });
			}
			// Clears every custom column and category colour, so ColumnColor returns to its
			// defaults.
			dialog.ActionButton("Standaardkleuren herstellen", (s, e) => { Store.Data.Colors.Clear(); if (Store.Data.CategoryColors != null) Store.Data.CategoryColors.Clear(); Commit(); RefreshView(); });
			dialog.Hint("Je kunt ook rechtsklikken op een kolomkop. Kolom- en categoriekleuren worden voor alle maanden onthouden.");
			dialog.Finish(() => { Store.Data.Dark = dark.Checked; Store.Data.RowHeight = new[] { 30, 36, 46 }[row.SelectedIndex]; });
			// ReopenTheme is used instead of RefreshView, because colours and row heights already
			// set on controls have to be reapplied.
			if (dialog.ShowDialog(this) == DialogResult.OK) { Commit(); ReopenTheme(); }
		}
	}
	/// <summary>
	/// Reapplies theme colours to all controls. It then restyles the four grids, which ApplyTheme
	/// skips, and redraws.
	/// </summary>
	void ReopenTheme() {
		Look.Dark = Store.Data.Dark; ApplyTheme(this); foreach (DataGridView g in new[] { expenses, pots, overview, closing }) StyleGrid(g);
		RefreshView();
	}
	void ApplyTheme(Control c) {
		// Grids, combo boxes and the dashboard surface are skipped together with their children.
		// The grids get their colours from StyleGrid instead.
		if (c is DataGridView || c is ComboBox || c is StudioSurface) return;
		// Direct children of the sidebar and controls one or two levels below cardsPanel (the
		// cards and their labels) take the panel colour. Every other control takes the back
		// colour.
		bool inCard = c.Parent == cardsPanel || (c.Parent != null && c.Parent.Parent == cardsPanel);
		c.BackColor = (c == side || c.Parent == side || inCard) ? Look.Panel : Look.Back;
		c.ForeColor = Look.Text;
		// Labels of 10 pt or less are drawn in the muted colour.
		if (c is Label && ((Label)c).Font.Size <= 10) c.ForeColor = Look.Muted;
		foreach (Control child in c.Controls) ApplyTheme(child);
		// This runs at every level of the recursion. Invalidate repaints the owner-drawn month
		// list, whose DrawItem handler reads the Look colours.
		monthList.BackColor = Look.Panel; monthList.ForeColor = Look.Text; monthList.Invalidate();
	}
	/// <summary>
	/// Shows the file commands in a drop-down just below the anchor control.
	/// </summary>
	void FileMenu(Control anchor) {
		ContextMenuStrip menu = new ContextMenuStrip { Items = {
			{ "Reservekopie opslaan…", null, (s,e) => Backup() },
			{ "Reservekopie terugzetten…", null, (s,e) => Restore() },
			{ "CSV exporteren…", null, (s,e) => ExportCsv() },
			new ToolStripSeparator(),
			{ "Gegevensmap openen", null, (s,e) => System.Diagnostics.Process.Start("explorer.exe", Store.Folder) },
			{ "Gegevensmap kiezen…", null, (s,e) => ChangeFolder() }
		} };
		// A new menu is made each time, so each is disposed once it has closed.
		menu.Closed += (s,e) => BeginInvoke((Action)menu.Dispose);
		menu.Show(anchor, new Point(0, anchor.Height));
	}
	/// <summary>
	/// Writes all of Store.Data to the chosen file through DataStore.Atomic. It returns true only
	/// when a file was written, which OnClosing relies on before letting a form with unsaved data
	/// close. The default file name carries today's date.
	/// </summary>
	bool Backup() {
		SaveFileDialog dialog = new SaveFileDialog { Filter = "Budget Studio reservekopie (*.json)|*.json", FileName = "Budget-Studio-reservekopie-" + DateTime.Now.ToString("yyyy-MM-dd") + ".json" };
		using (dialog) {
			if (dialog.ShowDialog(this) != DialogResult.OK) return false;
			try { DataStore.Atomic(dialog.FileName, DataStore.Bytes(Store.Data)); status.Text = "Reservekopie opgeslagen: " + dialog.FileName; return true; }
			catch (Exception ex) { MessageBox.Show(this, ex.Message, "Reservekopie"); return false; }
		}
	}
	/// <summary>
	/// Replaces all data with a backup file.
	/// </summary>
	void Restore() {
		if (!TryEdit()) return;
		OpenFileDialog dialog = new OpenFileDialog { Filter = "Budget Studio reservekopie (*.json)|*.json" };
		using (dialog) {
			if (dialog.ShowDialog(this) != DialogResult.OK) return;
			try {
				// The file is read and parsed before the prompt, so an unreadable backup fails
				// without touching the current data.
				AppData loaded = DataStore.Read(System.IO.File.ReadAllBytes(dialog.FileName));
				if (MessageBox.Show(this, "Deze reservekopie vervangt de huidige begrotingen. Er wordt eerst automatisch een back-up van de huidige gegevens gemaakt. Doorgaan?", "Reservekopie terugzetten", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
				if (!TryEdit()) return;
				// The loaded data replaces Store.Data only if it can be saved. If the save fails,
				// the old data is put back and the error is passed on to the message below.
				AppData old = Store.Data; Store.Data = loaded; try { Store.Save(); } catch { Store.Data = old; throw; }
				// Bind and ReopenTheme run because the restored data brings its own books and
				// theme settings.
				dirty = false; Bind(); ReopenTheme();
			}
			catch (Exception ex) { MessageBox.Show(this, ex.Message, "Reservekopie terugzetten"); }
		}
	}
	/// <summary>
	/// Switches the data folder to another directory.
	/// </summary>
	void ChangeFolder() {
		if (!TryEdit()) return;
		FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Kies een lokale gegevensmap. Bij Dropbox: gebruik één computer tegelijk.", SelectedPath = Store.Folder };
		using (dialog) {
			if (dialog.ShowDialog(this) != DialogResult.OK) return;
			string path = System.IO.Path.GetFullPath(dialog.SelectedPath);
			// Choosing the current folder again, in any letter case, does nothing.
			if (string.Equals(path, Store.Folder, StringComparison.OrdinalIgnoreCase)) return;
			if (!TryEdit()) return;
			DataStore next = null;
			try {
				// An existing begrotingen.json in the target folder is opened as it is. Otherwise
				// the current data is copied there.
				bool existing = System.IO.File.Exists(System.IO.Path.Combine(path, "begrotingen.json"));
				if (MessageBox.Show(this, existing ? "Open de bestaande begrotingen in deze map?" : "Kopieer je begrotingen naar deze map?", "Gegevensmap", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
				if (!TryEdit()) return;
				// Pending changes are saved to the current folder before the switch.
				if (dirty) Store.Save();
				next = new DataStore(path); if (!existing) { next.Data = Store.Data; next.Save(); }
				// The chosen path is written as UTF-8 text to gegevensmap.txt in Licensing.Local.
				DataStore.Atomic(System.IO.Path.Combine(Licensing.Local, "gegevensmap.txt"), System.Text.Encoding.UTF8.GetBytes(path));
				// The old store is disposed only after every step above has succeeded. next is
				// cleared so the catch cannot dispose the store that is now in use.
				Store.Dispose(); Store = next; next = null;
				Bind(); ReopenTheme();
			} catch (Exception ex) { if (next != null) next.Dispose(); MessageBox.Show(this, ex.Message, "Gegevensmap"); }
		}
	}
	/// <summary>
	/// Quotes one CSV field and doubles any inner quote. Numbers are formatted with Brand.Dutch, so
	/// 12.5m becomes 12,5, and null becomes an empty quoted field.
	/// </summary>
	static string Csv(object v) { return "\"" + Convert.ToString(v, Brand.Dutch).Replace("\"", "\"\"") + "\""; }
	void ExportCsv() {
		SaveFileDialog dialog = new SaveFileDialog { Filter = "CSV-bestand (*.csv)|*.csv", FileName = "Budget-Studio-" + year.Year + ".csv" };
		using (dialog) {
			if (dialog.ShowDialog(this) != DialogResult.OK) return;
			try {
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				// Fields are separated by semicolons because the Dutch amounts use a comma as
				// decimal sign.
				sb.AppendLine("Maand;Inkomen;Maandplanning;Werkelijk betaald;Nog nodig;Vrij eindsaldo;Totaal eindsaldo");
				// Writes one line per month from FirstMonth to December. The planning column adds
				// budget and pot deposits, as the year overview grid does.
				for (int m = year.FirstMonth; m <= 12; m++) { MonthTotal t = Calc.Month(year, m); sb.AppendLine(string.Join(";", new object[] { Brand.Months[m - 1], t.Income, t.Budget + t.PotDeposit, t.Paid, t.Needed, t.EndingFree, t.Total }.Select(Csv))); }
				// UTF8Encoding(true) writes a byte order mark so spreadsheet programs detect the
				// encoding.
				System.IO.File.WriteAllText(dialog.FileName, sb.ToString(), new System.Text.UTF8Encoding(true)); status.Text = "CSV opgeslagen.";
			}
			catch (Exception ex) { MessageBox.Show(this, ex.Message, "Exporteren"); }
		}
	}
	/// <summary>
	/// The licence line falls back to Testomgeving when Activation.Owner is null. The data folder
	/// path is appended at the end.
	/// </summary>
	void ShowHelp() {
		MessageBox.Show(this, "BUDGET STUDIO 2.1.1\n\n1. Kies een jaar en stel je inkomen en salarisperiode in.\n2. Voeg zelf uitgaven en potjes toe. De klantversie begint leeg.\n3. Vul werkelijk betaald in. Het betaaldtotaal telt alleen ingevulde bedragen.\n4. Nog nodig = begroot min werkelijk betaald. Een leeg vak telt hiervoor als nul.\n5. Voor de doorrekening van een uitgavenpost geldt: leeg betaald = begroot. Vul 0 in als je niets hebt uitgegeven.\n6. Potjes tellen inleg door. Geld eruit? Pas het eindsaldo aan. 'Automatisch potje' herstelt beginsaldo + inleg.\n7. Nieuw jaar kan alle eindsaldi overnemen.\n\nDashboard: klik op kaarten om door te gaan. Transacties tellen automatisch mee bij werkelijk betaald. Vaste lasten en abonnementen kies je bij de soort uitgave. Spaardoelen hebben een eigen doelbedrag.\n\nRechtsklik op een kolomkop om de kleur te kiezen. Maak regelmatig een reservekopie.\n\nLicentie: " + (Activation.Owner ?? "Testomgeving") + "\nGegevensmap: " + Store.Folder, Brand.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
	}
	void OnClosing(object sender, FormClosingEventArgs e) {
		// A preview form closes without any checks or saving.
		if (preview) return;
		// Pending cell edits are committed when writing is allowed, which can save through
		// CellEndEdit, and discarded otherwise.
		if (Subscription.Access.CanWrite) { expenses.EndEdit(); pots.EndEdit(); overview.EndEdit(); } else { expenses.CancelEdit(); pots.CancelEdit(); overview.CancelEdit(); }
		// dirty means the last save did not succeed. The form closes only when the user agrees to
		// a backup and Backup succeeds. Answering no also keeps the form open.
		if (dirty) {
			if (MessageBox.Show(this, "Er zijn nog niet opgeslagen gegevens. Wil je eerst een reservekopie opslaan?", "Niet opgeslagen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) e.Cancel = true;
			else if (!Backup()) e.Cancel = true;
		} else if (Subscription.Access.CanWrite) {
			// A final save runs. If it fails, dirty stays set and closing is cancelled.
			Commit(); if (dirty) e.Cancel = true;
		}
	}
}
}
