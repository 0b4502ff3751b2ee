using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BudgetStudio;
using Xunit;

public class StartTests : Harness {
    public StartTests() : base(licensed: false) { }
    [Fact] public void MainOpensThePointedFolderOnTheDashboardReadOnlyUnderTheLicenceWindow() {
        string elsewhere = Path.Combine(Folder, "elders"), pointer = Path.Combine(Licensing.Local, "gegevensmap.txt"), heading = null, title = null;
        Directory.CreateDirectory(Licensing.Local);
        File.WriteAllText(pointer, elsewhere + "\n");
        try {
            List<string> seen = Modal(() => Program.Main(new string[0]), f => {
                Form = Application.OpenForms.OfType<MainForm>().Single();
                heading = Field<Label>("heading").Text; title = Form.Text;
                Press(f, "Terug naar begroting");
                // Closed from the main loop once the dialog's own loop has ended.
                Timer later = new Timer { Interval = 200 }; later.Tick += (s, e) => { later.Dispose(); Form.Close(); }; later.Start();
            });
            Assert.Equal("Budget Studio · proefperiode en abonnement", seen.Single());
        } finally { File.Delete(pointer); }
        Assert.Equal(("Dashboard", elsewhere), (heading, Form.Store.Folder));
        Assert.EndsWith("· Alleen lezen", title);
        Assert.False(Subscription.Access.CanWrite);
    }

    [Fact] public void TheLicenceWindowRefusesKeysTheTemplateCannotCheck() {
        List<string> seen = Modal(Open, f => {
            f.Controls.OfType<TextBox>().Single().Text = "BS1-abc.def"; Press(f, "Activeren");
            f.Controls.OfType<TextBox>().Single().Text = "polar-sleutel-1234"; Press(f, "Activeren");
            Press(f, "Proefperiode / abonnement"); Press(f, "Terug naar begroting");
        }, Ok, Ok, Ok);
        Assert.Equal(new[] { "Budget Studio · proefperiode en abonnement",
            "Licentie: Gebruik voor je bestaande licentie de update-installer van je oorspronkelijke verkoper. Die bevat de juiste openbare sleutel.",
            "Licentie: De Polar-organisatie en het licentierecht zijn nog niet ingesteld.", "Polar: De verkoper moet de Polar-betaallink nog instellen." }, seen);
        Assert.False(Subscription.Access.CanWrite);
    }
}

public class ReadOnlyTests : Harness {
    [Fact] public void LockedAccessRefusesEditsAndWritesNothing() {
        Subscription.Access.Lock("Proef verlopen.");
        Modal(Open, Cancel);
        Form.SelectMonth(3);
        Assert.False(ButtonIn(Form, "+ Potje").Enabled);
        List<string> seen = Modal(() => ClickSurface(Scan(5)["add expense"]), Ok);
        Assert.StartsWith("Alleen lezen: Je kunt je begrotingen bekijken, exporteren en een reservekopie maken.", seen.Single());
        Form.SelectMonth(3);
        Field<TextBox>("income").Text = "100"; Click("Inkomen opslaan");
        Assert.True(Field<DataGridView>("expenses").ReadOnly);
        Assert.False(File.Exists(Store.FilePath));
        Assert.Throws<InvalidOperationException>(() => Store.Save());
    }
}

public class MonthPlanningTests : Harness {
    [Fact] public void IncomeExpenseAndPotAreSaved() {
        Open(); Form.SelectMonth(3);
        Field<TextBox>("income").Text = "2.500"; Click("Inkomen opslaan");
        Assert.Equal(2500m, SavedYear.Incomes[2]);
        Modal(() => Click("+ Uitgave"), Fill("Naam", "Huur", "Categorie", "Wonen", "Maandelijks budget", "950", "Betaaldag", "1", "Soort uitgave", "Vaste last"));
        Modal(() => Click("+ Potje"), Fill("Naam", "Vakantie", "Maandelijkse inleg", "100", "Doelbedrag (0 = geen doel)", "1.500"));
        BudgetItem rent = SavedYear.Items[0], pot = SavedYear.Items[1];
        Assert.Equal(("Huur", 950m, 3, 1, "fixed", false), (rent.Name, rent.Monthly, rent.FromMonth, rent.PayDay, rent.Kind, rent.IsPot));
        Assert.Equal(("Vakantie", 100m, 1500m, true), (pot.Name, pot.Monthly, pot.Target, pot.IsPot));
        Assert.Equal(1, Field<DataGridView>("expenses").Rows.Count);
        Assert.Equal(1, Field<DataGridView>("pots").Rows.Count);
    }

    [Fact] public void EditStopResetAndGridAmounts() {
        Item("Huur", 900); Item("Water", 30); Item("Vakantie", 100, pot: true); Item("Buffer", 50, pot: true);
        Open(); Form.SelectMonth(3);
        DataGridView expenses = Field<DataGridView>("expenses"), pots = Field<DataGridView>("pots");
        Type(expenses, 0, "paid", "12,50");
        Assert.Equal(12.5m, SavedYear.Items[0].Paid[2]);
        Type(pots, 0, "ending", "50");
        Assert.Equal(50m, SavedYear.Items[2].PotBalances[2]);
        pots.CurrentCell = pots.Rows[0].Cells[0]; Click("Automatisch potje");
        Assert.Null(SavedYear.Items[2].PotBalances[2]);
        expenses.Focus(); expenses.CurrentCell = expenses.Rows[0].Cells[0]; Application.DoEvents();
        Modal(() => Click("Bewerken"), Fill("Maandelijks budget", "1.000"));
        Assert.Equal((1000m, 900m), (SavedYear.Items[0].Monthly, SavedYear.Items[0].Budget(2)));
        Modal(() => Click("Post stoppen"), Yes);
        Assert.Equal(2, SavedYear.Items[0].ToMonth);
    }

    [Fact] public void ColumnSortAndColour() {
        Item("Boodschappen", 300); Item("Auto", 100); Item("Cadeaus", 200);
        Open(); Form.SelectMonth(3);
        DataGridView grid = Field<DataGridView>("expenses");
        Func<string> order = () => string.Join(",", grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["name"].Value));
        Form.SortMonth(grid, "name"); Assert.Equal("Auto,Boodschappen,Cadeaus", order());
        Form.SortMonth(grid, "name"); Assert.Equal("Cadeaus,Boodschappen,Auto", order());
        Form.SortMonth(grid, "budget"); Assert.Equal("Auto,Cadeaus,Boodschappen", order());
        var header = typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        List<string> seen = Modal(() => header.Invoke(grid, new object[] { new DataGridViewCellMouseEventArgs(grid.Columns["paid"].Index, -1, 5, 5, new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0)) }), f => Press(f, "OK"));
        Assert.Equal("Color", seen.Single());
        Assert.True(Saved.Colors.ContainsKey("paid"));
    }
}

public class YearTests : Harness {
    [Fact] public void OverviewIncomeAndClosingFigures() {
        Year.StandardIncome = 2000; Item("Huur", 500);
        Open(); Form.ShowView(1);
        DataGridView overview = Field<DataGridView>("overview");
        Type(overview, overview.Rows.Cast<DataGridViewRow>().Single(r => (int)r.Tag == 3).Index, "income", "2400");
        Assert.Equal(2400m, SavedYear.Incomes[2]);
        Form.ShowView(2);
        var rows = Field<DataGridView>("closing").Rows.Cast<DataGridViewRow>().ToDictionary(r => (string)r.Cells["name"].Value, r => r.Cells["ending"].Value);
        Assert.Equal(0m, rows["Huur"]);
        Assert.Equal(18400m, rows["Vrij saldo"]);
        Assert.Equal(18400m, rows["Totaal naar volgend jaar"]);
    }

    [Fact] public void SettingsNewYearWithCarryOverAndNewBook() {
        BudgetItem pot = Item("Buffer", 50, pot: true); pot.Opening = 100;
        Open(); Form.SelectMonth(3);
        Modal(() => Click("Jaarinstellingen"), Fill("Gebruikelijk netto maandinkomen (leeg = per maand invullen)", "3000", "Begrotingsperiode start op dag", "25"));
        Assert.Equal((3000m, 25), (SavedYear.StandardIncome, SavedYear.StartDay));
        Modal(() => Click("+ Jaar"), Fill());
        BudgetYear next = Saved.Books[0].Years[1];
        Assert.Equal((Year.Year + 1, 700m, 50m, 36000m - 12 * 50), (next.Year, next.Items.Single().Opening, next.Items.Single().Monthly, next.OpeningFree));
        Assert.Equal(next.Year, (int)Field<ComboBox>("yearBox").SelectedItem);
        Modal(() => Click("+ Begroting"), Fill("Naam van de begroting", "Vakantiehuis"));
        Assert.Equal("Vakantiehuis", Saved.Books[1].Name);
        Assert.Equal("Vakantiehuis", Field<ComboBox>("bookBox").Text);
        // Switching to a book whose year starts later moves to its first month.
        Modal(() => Click("Jaarinstellingen"), Fill("Eerste begrotingsmaand in dit bestand", "Juni"));
        Field<ComboBox>("bookBox").SelectedIndex = 0; Form.SelectMonth(3);
        Field<ComboBox>("bookBox").SelectedIndex = 1;
        Assert.Equal(("Juni " + (Year.Year + 1), 5), (Field<Label>("heading").Text, Field<ListBox>("monthList").SelectedIndex));
    }
}

public class TransactionTests : Harness {
    [Fact] public void PaymentAddedChangedAndDeletedAsPaidFollows() {
        Item("Boodschappen", 400, category: "Huishouden"); Item("Vakantie", 100, pot: true); Item("Benzine", 100, category: "Auto");
        Open(); Form.SelectMonth(3);
        object[] offered = null;
        Modal(() => ClickSurface(Scan(4)["new payment"]), f => { offered = f.Controls.OfType<ComboBox>().Single().Items.Cast<object>().ToArray(); Fill("Bedrag", "25", "Datum (leeg = 01-03-" + Year.Year + ")", "05-03-" + Year.Year, "Omschrijving", "Markt")(f); });
        Assert.Equal(new object[] { "Boodschappen · Huishouden", "Benzine · Auto" }, offered);
        Assert.Equal((25m, Year.Year + "-03-05"), (SavedYear.Items[0].Paid[2], SavedYear.Payments.Single().Date));
        Modal(() => ClickSurface(Scan(4)["payment Markt"]), Fill("Bedrag", "30"));
        Assert.Equal(30m, SavedYear.Items[0].Paid[2]);
        // Another post chosen while editing: the payment and its amount move there.
        Modal(() => ClickSurface(Scan(4)["payment Markt"]), Fill("Post of spaarpotje", "Benzine · Auto"));
        BudgetYear moved = SavedYear;
        Assert.Equal((0m, 30m, moved.Items[2].Id, Year.Year + "-03-05"), (moved.Items[0].Paid[2], moved.Items[2].Paid[2], moved.Payments.Single().ItemId, moved.Payments.Single().Date));
        Modal(() => ClickSurface(Scan(4)["payment Markt"]), f => Press(f, "Betaling verwijderen"), Yes);
        Assert.Equal(0m, SavedYear.Items[2].Paid[2]);
        Assert.Empty(SavedYear.Payments);
    }
}

public class DashboardTests : Harness {
    [Fact] public void EachPageCallsTheRightCallbacks() {
        Item("Huur", 900, kind: "fixed", day: 1); Item("Netflix", 15, kind: "subscription", day: 12, category: "Media");
        BudgetItem food = Item("Boodschappen", 400, category: ""); Item("Vakantie", 100, pot: true).Target = 1500;
        Item("Oud", 20).ToMonth = 2; Item("Oude pot", 0, pot: true).ToMonth = 2;
        Payments.Record(Year, food, 3, 40, Year.Year + "-03-05", "b"); Payments.Record(Year, food, 3, 10, "", "a"); Payments.Record(Year, food, 4, 10, "", "april");
        Open(); Form.SelectMonth(3);
        Assert.Equal(new[] { "income", "view 0", "view 4", "view 1", "edit Huur", "edit Netflix" }, Scan(3).Keys);
        Assert.Equal(new[] { "new payment", "payment a", "payment b" }, Scan(4).Keys);
        Assert.Equal(new[] { "add expense", "edit Huur", "edit Netflix", "edit Boodschappen" }, Scan(5).Keys);
        Assert.Equal(new[] { "add expense", "edit Huur" }, Scan(6).Keys);
        Assert.Equal(new[] { "add expense", "edit Netflix" }, Scan(7).Keys);
        Assert.Equal(new[] { "add pot", "edit Vakantie" }, Scan(8).Keys);
        Assert.Equal(new[] { "view 1" }, Scan(9).Keys);
        Assert.Equal(new[] { "Media", "Overig", "Wonen" }, Store.Data.CategoryColors.Keys.OrderBy(k => k));
        string kind = null;
        Modal(() => ClickSurface(Scan(7)["add expense"]), f => { kind = Value(f, "Soort uitgave"); Cancel(f); });
        Assert.Equal("Abonnement", kind);
        ClickSurface(Scan(3)["view 4"]);
        Assert.Equal("Transacties", Field<Label>("heading").Text);
    }

    [Fact] public void LongListScrolls() {
        for (int i = 1; i <= 20; i++) Item("Post " + i, i);
        Open(); Form.SelectMonth(3);
        Assert.DoesNotContain("edit Post 20", Scan(5).Keys);
        VScrollBar bar = Surface.Controls.OfType<VScrollBar>().Single();
        Assert.True(bar.Visible);
        bar.Value = bar.Maximum - bar.LargeChange + 1;
        Assert.Contains("edit Post 20", Scan(5).Keys);
    }

    [Fact] public void IncomeCardAndGoalRowOpenTheirDialogs() {
        Item("Vakantie", 100, pot: true);
        Open(); Form.SelectMonth(3);
        Modal(() => ClickSurface(Scan(3)["income"]), Fill("Netto inkomen deze begrotingsmaand", "2.750"));
        Assert.Equal(2750m, SavedYear.Incomes[2]);
        Modal(() => ClickSurface(Scan(8)["edit Vakantie"]), Fill("Doelbedrag (0 = geen doel)", "2000", "Eindsaldo aanpassen (leeg = automatisch)", "300"));
        Assert.Equal((2000m, 300m), (SavedYear.Items[0].Target, SavedYear.Items[0].PotBalances[2]));
    }
}

public class AppearanceTests : Harness {
    [Fact] public void ThemeRowHeightAndReset() {
        Store.Data.Colors["paid"] = "#FF0000"; Item("Huur", 900);
        Open(); Form.SelectMonth(3);
        Modal(() => Click("Uiterlijk"), Fill("Donkere achtergrond", "nee", "Rijhoogte", "Ruim"));
        Assert.Equal((false, 46), (Saved.Dark, Saved.RowHeight));
        Assert.Equal((false, 46), (Look.Dark, Field<DataGridView>("expenses").Rows[0].Height));
        Assert.Equal(Look.Back, Form.BackColor);
        Modal(() => Click("Uiterlijk"), f => { Press(f, "Standaardkleuren herstellen"); Cancel(f); });
        Assert.Empty(Saved.Colors);
    }
}

public class FileTests : Harness {
    void Menu(string method, string path, params Action<Form>[] more) {
        Modal(() => Menu(method),
            new Action<Form>[] { f => { All(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path; Press(f, method == "Restore" ? "Open" : "Save"); } }.Concat(more).ToArray());
    }
    [Fact] public void BackupRestoreAndCsv() {
        Year.StandardIncome = 2000; Item("Huur", 500);
        Open();
        string backup = Path.Combine(Folder, "kopie.json"), csv = Path.Combine(Folder, "jaar.csv"), broken = Path.Combine(Folder, "kapot.json");
        Menu("Backup", backup);
        Assert.Equal("Huur", DataStore.Read(File.ReadAllBytes(backup)).Books[0].Years[0].Items.Single().Name);
        Menu("ExportCsv", csv);
        string[] lines = File.ReadAllLines(csv);
        Assert.Equal(("Maand;Inkomen;Maandplanning;Werkelijk betaald;Nog nodig;Vrij eindsaldo;Totaal eindsaldo", 13), (lines[0], lines.Length));
        Assert.Equal("\"Januari\";\"2000\";\"500\";\"0\";\"500\";\"1500\";\"1500\"", lines[1]);
        Store.Data.Books[0].Years[0].Items.Clear(); Store.Save();
        File.WriteAllText(broken, "{\"SchemaVersion\":7}");
        Menu("Restore", broken, Ok);
        Assert.Empty(SavedYear.Items);
        Menu("Restore", backup, Yes);
        Assert.Equal("Huur", SavedYear.Items.Single().Name);
        Assert.Single(Directory.GetFiles(Path.Combine(Folder, "Backups")), f => DataStore.Read(File.ReadAllBytes(f)).Books[0].Years[0].Items.Count == 0);
    }
}

public class DataFolderTests : Harness {
    [Fact] public void AnotherFolderGetsACopyOfTheDataAndIsRemembered() {
        Item("Huur", 900);
        string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "budget-" + Guid.NewGuid().ToString("N")), pointer = Path.Combine(Licensing.Local, "gegevensmap.txt");
        Directory.CreateDirectory(target);
        Open();
        try {
            // Mono's folder browser is pointed at the folder as a click in its tree would.
            List<string> seen = Modal(() => Menu("ChangeFolder"), f => { TreeView tree = All(f).OfType<TreeView>().Single(); tree.GetType().GetProperty("SelectedPath").SetValue(tree, target); Press(f, "OK"); }, Yes);
            Assert.Equal("Gegevensmap: Kopieer je begrotingen naar deze map?", seen[1]);
            Assert.Equal((target, target), (Form.Store.Folder, File.ReadAllText(pointer)));
            Assert.Equal("Huur", DataStore.Read(File.ReadAllBytes(Path.Combine(target, "begrotingen.json"))).Books[0].Years[0].Items.Single().Name);
        } finally { Modal(() => Form.Close()); Form.Store.Dispose(); Directory.Delete(target, true); File.Delete(pointer); }
    }
}

public class ClosingTests : Harness {
    [Fact] public void PendingChangeIsSavedOnCloseAndAFailedSaveAsksForABackup() {
        Open(); Form.SelectMonth(5);
        Assert.False(File.Exists(Store.FilePath));
        Modal(() => Form.Close());
        Assert.Equal(5, Saved.LastMonth);
        Open(); Form.SelectMonth(3);
        File.WriteAllBytes(Store.FilePath, DataStore.Bytes(AppData.Empty()));
        List<string> seen = Modal(() => { Field<TextBox>("income").Text = "100"; Click("Inkomen opslaan"); Form.Close(); }, Ok, f => f.DialogResult = DialogResult.No);
        Assert.StartsWith("Opslaan niet gelukt: De gegevens zijn buiten deze app gewijzigd.", seen[0]);
        Assert.Equal("Niet opgeslagen: Er zijn nog niet opgeslagen gegevens. Wil je eerst een reservekopie opslaan?", seen[1]);
        Assert.True(Form.Visible);
        typeof(MainForm).GetField("dirty", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(Form, false);
        Subscription.Access.Lock("Einde van de test.");
    }
}

public class MistakeTests : Harness {
    [Fact] public void EmptyNameAndBadAmountKeepTheDialogOpen() {
        Open(); Form.SelectMonth(3);
        bool open = true;
        List<string> seen = Modal(() => Click("+ Uitgave"), f => {
            Fill("Naam", "")(f); open &= f.Visible;
            Fill("Naam", "Huur", "Maandelijks budget", "abc")(f); open &= f.Visible;
            Cancel(f);
        }, Ok, Ok);
        Assert.Equal(new[] { "Nieuwe uitgave", "Controleer de invoer: Vul een naam in van maximaal 150 tekens.", "Controleer de invoer: Vul een geldig bedrag in. Voorbeeld: 125,50." }, seen);
        Assert.True(open);
        Assert.Empty(Year.Items);
        Assert.False(File.Exists(Store.FilePath));
    }
}

public class PreviewTests : Harness {
    [Fact] public void APreviewShowsPagesButNeverWrites() {
        Year.StandardIncome = 2000; Item("Huur", 900);
        Form = new MainForm(Store, render: true); Form.Show(); Application.DoEvents();
        Form.SelectMonth(3);
        Assert.Equal("Maart " + Year.Year, Field<Label>("heading").Text);
        Field<TextBox>("income").Text = "2500"; Click("Inkomen opslaan");
        Assert.Equal(2500m, Year.Incomes[2]);
        Form.ShowView(5);
        Assert.Contains("edit Huur", Scan(5).Keys);
        Modal(() => Form.Close());
        Assert.False(File.Exists(Store.FilePath));
    }
}

public class HelpTests : Harness {
    [Fact] public void HelpNamesTheLicenceAndTheDataFolder() {
        Open();
        List<string> seen = Modal(() => Menu("ShowHelp"), Ok);
        Assert.StartsWith("Budget Studio: BUDGET STUDIO 2.1.1", seen.Single());
        Assert.EndsWith("Licentie: Testomgeving\nGegevensmap: " + Store.Folder, seen.Single());
    }
}
