using System;
using System.IO;
using System.Linq;
using System.Text;
using BudgetStudio;
using Xunit;

public class CalcTests {
    readonly BudgetYear year = new BudgetYear { FirstMonth = 1 };
    BudgetItem Add(BudgetItem item) { year.Items.Add(item); return item; }

    [Fact] public void AnItemRollsForwardFromItsStartMonth() {
        BudgetItem item = Add(new BudgetItem { Name = "Auto", Monthly = 100, Opening = 50, FromMonth = 3 });
        item.Paid[2] = 120;
        Assert.Equal((0m, 0m), (Calc.Item(year, item, 2).Opening, Calc.Item(year, item, 2).Ending));
        ItemMonth march = Calc.Item(year, item, 3), april = Calc.Item(year, item, 4);
        Assert.Equal((50m, 150m, 120m, 30m, -20m), (march.Opening, march.Available, march.Paid, march.Ending, march.Needed));
        // An empty paid month counts as spent in full for the balance, and as 0 paid.
        Assert.Equal((30m, 0m, 100m, 30m), (april.Opening, april.Paid, april.Needed, april.Ending));
    }

    [Fact] public void APotsEnteredBalanceCarriesForward() {
        BudgetItem pot = Add(new BudgetItem { Name = "Buffer", IsPot = true, Monthly = 100 });
        pot.PotBalances[1] = 500;
        Assert.Equal((500m, true), (Calc.Item(year, pot, 2).Ending, Calc.Item(year, pot, 2).ManualBalance));
        Assert.Equal((500m, 600m, false), (Calc.Item(year, pot, 3).Opening, Calc.Item(year, pot, 3).Ending, Calc.Item(year, pot, 3).ManualBalance));
        Assert.Equal((100m, 600m), (Calc.Month(year, 3).PotDeposit, Calc.Month(year, 3).Pots));
    }

    [Fact] public void FreeMoneyStaysUnknownOnceAnIncomeIsMissing() {
        Add(new BudgetItem { Name = "Huur", Monthly = 400 });
        year.OpeningFree = 100; year.Incomes[0] = 1000; year.Incomes[2] = 1000;
        Assert.Equal((600m, 700m, 700m), (Calc.Month(year, 1).FreeChange, Calc.Month(year, 1).EndingFree, Calc.Month(year, 1).Total));
        Assert.Null(Calc.Month(year, 2).EndingFree);
        Assert.Null(Calc.Month(year, 3).EndingFree);
        year.StandardIncome = 500;
        Assert.Equal(100m + 600 + 100 + 600, Calc.Month(year, 3).EndingFree);
    }

    [Fact] public void VisibleKeepsItemsThatStillCarryMoney() {
        BudgetItem stopped = Add(new BudgetItem { Name = "Oud", Monthly = 100, ToMonth = 2 }), kept = Add(new BudgetItem { Name = "Rest", Monthly = 100, ToMonth = 2 });
        kept.Paid[0] = 40;
        year.FirstMonth = 2;
        Assert.False(Calc.Visible(year, stopped, 1));
        Assert.True(Calc.Visible(year, stopped, 2));
        Assert.False(Calc.Visible(year, stopped, 5));
        year.FirstMonth = 1;
        Assert.True(Calc.Visible(year, kept, 5));
    }

    [Fact] public void NextYearCarriesRunningItemsAndBalances() {
        year.StartDay = 20; year.StandardIncome = 2000;
        BudgetItem running = Add(new BudgetItem { Name = "Huur", Monthly = 900, Category = "Wonen", PayDay = 3, Kind = "fixed" });
        BudgetItem pot = Add(new BudgetItem { Name = "Buffer", IsPot = true, Monthly = 50, ToMonth = 6, Target = 900 });
        Add(new BudgetItem { Name = "Weg", Monthly = 10, ToMonth = 6 });
        BudgetYear next = Calc.NextYear(year, 2031, 123);
        Assert.Equal((2031, 20, 2000m, 123m, 1), (next.Year, next.StartDay, next.StandardIncome, next.OpeningFree, next.FirstMonth));
        Assert.Equal(new[] { "Huur", "Buffer" }, next.Items.Select(i => i.Name));
        Assert.Equal((900m, 0m, "fixed", 3), (next.Items[0].Monthly, next.Items[0].Opening, next.Items[0].Kind, next.Items[0].PayDay));
        Assert.Equal((0m, 300m, 900m, true), (next.Items[1].Monthly, next.Items[1].Opening, next.Items[1].Target, next.Items[1].IsPot));
        Assert.DoesNotContain(next.Items, i => i.Id == running.Id || i.Id == pot.Id);
    }
}

public class PaymentTests {
    [Fact] public void ATypedTotalBecomesAnEntryThenPaymentsSumUp() {
        BudgetYear year = new BudgetYear { FirstMonth = 2 };
        BudgetItem item = new BudgetItem { Name = "Boodschappen" }, pot = new BudgetItem { Name = "Pot", IsPot = true };
        year.Items.Add(item); year.Items.Add(pot);
        item.Paid[2] = 30;
        PaymentEntry entry = Payments.Record(year, item, 3, 20, "", "Markt");
        Assert.Equal((2, 30m, "Eerder ingevuld maandtotaal", 50m), (year.Payments.Count, year.Payments[0].Amount, year.Payments[0].Note, item.Paid[2]));
        Payments.Change(year, entry, 5, "", "Markt");
        Assert.Equal(35m, item.Paid[2]);
        Payments.Remove(year, entry); Payments.Remove(year, year.Payments[0]);
        Assert.Equal(0m, item.Paid[2]);
        Assert.Throws<ArgumentException>(() => Payments.Record(year, pot, 3, 1, "", ""));
        Assert.Throws<ArgumentException>(() => Payments.Record(year, item, 1, 1, "", ""));
        Assert.Throws<ArgumentException>(() => Payments.Change(year, entry, 1, "", ""));
    }
}

public class DataStoreTests : IDisposable {
    readonly string folder = Path.Combine(Path.GetTempPath(), "budget-studio-" + Guid.NewGuid().ToString("N"));
    public DataStoreTests() { Subscription.Access.GrantPermanent(); }
    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    static byte[] Json(AppData data) { return Encoding.UTF8.GetBytes(DataStore.Serializer().Serialize(data)); }
    static string Refusal(AppData data) { return Assert.Throws<InvalidDataException>(() => DataStore.Read(Json(data))).Message; }

    [Fact] public void ValidateUpgradesSchemaOneAndRefusesWhatDoesNotAddUp() {
        AppData data = AppData.Empty(); data.SchemaVersion = 1; data.Colors = null; data.RowHeight = 99;
        BudgetYear year = data.Books[0].Years[0]; year.Year = 2025; year.StartDay = 25;
        BudgetItem item = new BudgetItem { Name = "Huur" }; year.Items.Add(item);
        year.Payments.Add(new PaymentEntry { ItemId = item.Id, Month = 3, Amount = 10, Date = "2025-02-25" }); item.Paid[2] = 10;
        AppData read = DataStore.Read(Json(data));
        Assert.Equal((2, 36, 0), (read.SchemaVersion, read.RowHeight, read.Colors.Count));
        data.SchemaVersion = 3;
        Assert.Equal("Dit gegevensbestand heeft een ongeldig of nieuwer formaat.", Refusal(data));
        data.SchemaVersion = 2; item.Paid[2] = 12;
        Assert.Equal("Transacties en het betaaldtotaal komen niet overeen.", Refusal(data));
        item.Paid[2] = 10; year.Payments[0].Date = "2025-03-25";
        Assert.Equal("De transactiedatum valt buiten de begrotingsmaand.", Refusal(data));
    }

    [Fact] public void TheStoreLocksItsFolderAndSavesSafely() {
        using (DataStore store = new DataStore(folder)) {
            Assert.Equal("Deze gegevensmap is al in gebruik. Sluit de andere Budget Studio eerst.", Assert.Throws<IOException>(() => new DataStore(folder)).Message);
            store.Save();
            byte[] first = File.ReadAllBytes(store.FilePath);
            store.Data.Dark = false; store.Save();
            Assert.Equal(first, File.ReadAllBytes(Directory.GetFiles(Path.Combine(folder, "Backups")).Single()));
            File.WriteAllText(store.FilePath, "{}");
            store.Data.RowHeight = 30;
            Assert.StartsWith("De gegevens zijn buiten deze app gewijzigd.", Assert.Throws<IOException>(() => store.Save()).Message);
            Assert.Equal("{}", File.ReadAllText(store.FilePath));
        }
    }

    [Fact] public void ADamagedFileIsRefusedBeforeAnythingIsReplaced() {
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "begrotingen.json");
        File.WriteAllText(file, "{\"SchemaVersion\":2,\"Books\":[");
        Assert.ThrowsAny<Exception>(() => new DataStore(folder));
        Assert.Equal("{\"SchemaVersion\":2,\"Books\":[", File.ReadAllText(file));
        File.Delete(file);
        using (DataStore store = new DataStore(folder)) Assert.Single(store.Data.Books);
    }
}

public class BrandTests {
    [Fact] public void ParseReadsDutchAndPlainAmounts() {
        decimal value;
        Assert.True(Brand.Parse("1.234,50", out value)); Assert.Equal(1234.50m, value);
        Assert.True(Brand.Parse("1.234", out value)); Assert.Equal(1234m, value);
        Assert.True(Brand.Parse("1.5", out value)); Assert.Equal(1.5m, value);
        Assert.True(Brand.Parse("€ 12", out value)); Assert.Equal(12m, value);
        Assert.False(Brand.Parse("twaalf", out value));
    }
}
