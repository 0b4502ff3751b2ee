/*
 * Models a household budget. AppData holds books, each book holds years, and each year holds
 * budget items and payment entries. Calc derives item and month figures by replaying every month
 * from the year's first tracked month. Payments keeps each item's Paid slot equal to the sum of
 * its entries. DataStore validates the whole data set and stores it as one JSON file. It holds a
 * lock file for its lifetime, refuses to save if the file changed on disk since loading, and backs
 * up the previous file before replacing it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BudgetStudio
{
 /// <summary>
 /// The twelve-slot arrays are indexed by month minus one, and a null slot means nothing was
 /// entered. For pot items, a PotBalances value replaces the computed ending balance for that
 /// month.
 /// </summary>
 public class BudgetItem{public string Id{get;set;}public string Name{get;set;}public string Category{get;set;}public int PayDay{get;set;}public bool IsPot{get;set;}public string Kind{get;set;}public decimal Target{get;set;}public decimal Monthly{get;set;}public decimal Opening{get;set;}public int FromMonth{get;set;}public int ToMonth{get;set;}public decimal?[] Budgets{get;set;}public decimal?[] Paid{get;set;}public decimal?[] PotBalances{get;set;}
  public BudgetItem(){Id=Guid.NewGuid().ToString("N");Name="";Category="";FromMonth=1;ToMonth=12;Budgets=new decimal?[12];Paid=new decimal?[12];PotBalances=new decimal?[12];}
  /// <summary>
  /// Outside FromMonth..ToMonth the budget is 0; inside, a per-month override wins over Monthly.
  /// Example: FromMonth 3, Monthly 50 and Budgets[3]=80 give month 2 = 0, month 3 = 50 and month 4
  /// = 80.
  /// </summary>
  public decimal Budget(int month){return month>=FromMonth&&month<=ToMonth?Budgets[month-1]??Monthly:0;}}
 public class PaymentEntry{public string Id{get;set;}public string ItemId{get;set;}public int Month{get;set;}public string Date{get;set;}public string Note{get;set;}public decimal Amount{get;set;}public PaymentEntry(){Id=Guid.NewGuid().ToString("N");Date="";Note="";}}
 public class BudgetYear{public int Year{get;set;}public int StartDay{get;set;}public int FirstMonth{get;set;}public decimal OpeningFree{get;set;}public decimal? StandardIncome{get;set;}public decimal?[] Incomes{get;set;}public List<BudgetItem> Items{get;set;}public List<PaymentEntry> Payments{get;set;}
  public BudgetYear(){Year=DateTime.Today.Year;StartDay=25;FirstMonth=1;Incomes=new decimal?[12];Items=new List<BudgetItem>();Payments=new List<PaymentEntry>();}
  /// <summary>
  /// Returns null when neither a month override nor StandardIncome is set; Calc.Month then carries
  /// that null forward.
  /// </summary>
  public decimal? Income(int month){return Incomes[month-1]??StandardIncome;}
  /// <summary>
  /// A budget month ends the day before StartDay. With StartDay 25, month 3 of 2024 runs from 25
  /// February to 24 March. Month 1 starts in the previous December, which is why the year is taken
  /// from AddMonths(-1). StartDay 1 gives the calendar month.
  /// </summary>
  public string Period(int month){var d=new DateTime(Year,month,1);DateTime s=StartDay==1?d:new DateTime(d.AddMonths(-1).Year,d.AddMonths(-1).Month,StartDay),e=StartDay==1?d.AddMonths(1):new DateTime(Year,month,StartDay);return s.ToString("d MMM yyyy",Brand.Dutch)+" t/m "+e.AddDays(-1).ToString("d MMM yyyy",Brand.Dutch);}}
 public class BudgetBook{public string Id{get;set;}public string Name{get;set;}public List<BudgetYear> Years{get;set;}public BudgetBook(){Id=Guid.NewGuid().ToString("N");Name="Mijn begroting";Years=new List<BudgetYear>();}public override string ToString(){return Name;}}
 public class AppData{public int SchemaVersion{get;set;}public List<BudgetBook> Books{get;set;}public Dictionary<string,string> Colors{get;set;}public Dictionary<string,string> CategoryColors{get;set;}public bool Dark{get;set;}public int RowHeight{get;set;}public string LastBook{get;set;}public int LastYear{get;set;}public int LastMonth{get;set;}
  public AppData(){SchemaVersion=2;Books=new List<BudgetBook>();Colors=new Dictionary<string,string>();Dark=true;RowHeight=36;LastMonth=DateTime.Today.Month;}
  /// <summary>
  /// Points LastBook and LastYear at the single new book and year, so fresh data always has a
  /// selection.
  /// </summary>
  public static AppData Empty(){AppData a=new AppData();BudgetBook b=new BudgetBook();b.Years.Add(new BudgetYear());a.Books.Add(b);a.LastBook=b.Id;a.LastYear=b.Years[0].Year;return a;}
  /// <summary>
  /// Throws InvalidDataException at the first failure. The only repairs are filling in missing
  /// colour maps and payment lists and resetting RowHeight outside 28..52 to 36. Each payment must
  /// reference a non-pot item in a month from FirstMonth onward. Each item-month that has entries
  /// must have a Paid value equal to their sum. Dates must be yyyy-MM-dd and fall inside the budget
  /// month. Ending with SchemaVersion=2 upgrades version-1 data.
  /// </summary>
  public void Validate(){if((SchemaVersion!=1&&SchemaVersion!=2)||Books==null||Books.Count==0||Books.Count>100)throw new InvalidDataException("Dit gegevensbestand heeft een ongeldig of nieuwer formaat.");if(Books.Select(b=>b==null?null:b.Id).Distinct().Count()!=Books.Count)throw new InvalidDataException("Een begroting komt dubbel voor.");if(Colors==null)Colors=new Dictionary<string,string>();if(CategoryColors==null)CategoryColors=new Dictionary<string,string>();if(RowHeight<28||RowHeight>52)RowHeight=36;foreach(BudgetBook b in Books){if(b==null||string.IsNullOrWhiteSpace(b.Id)||string.IsNullOrWhiteSpace(b.Name)||b.Years==null||b.Years.Count==0||b.Years.Count>200)throw new InvalidDataException("Ongeldige begroting.");if(b.Years.Select(y=>y.Year).Distinct().Count()!=b.Years.Count)throw new InvalidDataException("Een jaar komt dubbel voor.");foreach(BudgetYear y in b.Years){if(y.Payments==null)y.Payments=new List<PaymentEntry>();if(y.Year<1900||y.Year>2199||y.StartDay<1||y.StartDay>28||y.FirstMonth<1||y.FirstMonth>12||y.Incomes==null||y.Incomes.Length!=12||y.Items==null||y.Items.Count>5000)throw new InvalidDataException("Ongeldige jaarinstellingen.");if(y.Items.Select(i=>i.Id).Distinct().Count()!=y.Items.Count)throw new InvalidDataException("Een post komt dubbel voor.");foreach(BudgetItem i in y.Items){if(i==null||string.IsNullOrWhiteSpace(i.Id)||string.IsNullOrWhiteSpace(i.Name)||i.Name.Length>150||i.Budgets==null||i.Budgets.Length!=12||i.Paid==null||i.Paid.Length!=12||i.PotBalances==null||i.PotBalances.Length!=12||i.FromMonth<1||i.FromMonth>12||i.ToMonth<0||i.ToMonth>12||i.Monthly<0||i.Target<0||i.PayDay<0||i.PayDay>31||i.Paid.Any(p=>p!=null&&p.Value<0)||i.Budgets.Any(p=>p!=null&&p.Value<0))throw new InvalidDataException("Een post bevat ongeldige waarden.");}if(y.Payments.Count>100000||y.Payments.Any(p=>p==null||string.IsNullOrWhiteSpace(p.Id)||p.Month<y.FirstMonth||p.Month>12||p.Amount<0||!y.Items.Any(i=>i.Id==p.ItemId&&!i.IsPot))||y.Payments.Select(p=>p.Id).Distinct().Count()!=y.Payments.Count)throw new InvalidDataException("Een transactie bevat ongeldige waarden.");foreach(var g in y.Payments.GroupBy(p=>new{p.ItemId,p.Month}))if(y.Items.Single(i=>i.Id==g.Key.ItemId).Paid[g.Key.Month-1]!=g.Sum(p=>p.Amount))throw new InvalidDataException("Transacties en het betaaldtotaal komen niet overeen.");foreach(PaymentEntry p in y.Payments)if(!string.IsNullOrEmpty(p.Date)){DateTime d;if(!DateTime.TryParseExact(p.Date,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out d))throw new InvalidDataException("Ongeldige transactiedatum.");DateTime m=new DateTime(y.Year,p.Month,1),s=y.StartDay==1?m:new DateTime(m.AddMonths(-1).Year,m.AddMonths(-1).Month,y.StartDay);if(d<s||d>=s.AddMonths(1))throw new InvalidDataException("De transactiedatum valt buiten de begrotingsmaand.");}}}SchemaVersion=2;}}
 /// <summary>
 /// MonthTotal's nullable fields become null whenever income is unknown, because decimal?
 /// arithmetic propagates null.
 /// </summary>
 public class ItemMonth{public decimal Budget,Opening,Available,Paid,ForecastPaid,Ending,Needed;public bool ManualBalance;}public class MonthTotal{public decimal Budget,PotDeposit,Paid,ExpenseReserve,Pots,Needed;public decimal?Income,FreeChange,OpeningFree,EndingFree,Total;}
 public static class Calc{
  /// <summary>
  /// Replays from FirstMonth, and each month's Ending becomes the next month's Opening. Opening is
  /// added at the start, or at FromMonth if that is later. An unpaid expense month is assumed to
  /// spend its full budget. Example: Opening 100, Monthly 50, month 1 paid 30 gives Ending 120; an
  /// unpaid month 2 also ends at 120. Returns an empty result when month precedes FirstMonth.
  /// </summary>
  public static ItemMonth Item(BudgetYear y,BudgetItem item,int month){decimal open=item.FromMonth<=y.FirstMonth?item.Opening:0;ItemMonth r=new ItemMonth();for(int m=y.FirstMonth;m<=month;m++){if(m==item.FromMonth&&m>y.FirstMonth)open+=item.Opening;r=new ItemMonth{Opening=open,Budget=item.Budget(m),Available=open+item.Budget(m),Paid=item.Paid[m-1]??0,ForecastPaid=item.Paid[m-1]??item.Budget(m)};r.Needed=r.Budget-r.Paid;r.ManualBalance=item.IsPot&&item.PotBalances[m-1].HasValue;r.Ending=item.IsPot?(item.PotBalances[m-1]??r.Available):r.Available-r.ForecastPaid;open=r.Ending;}return r;}
  /// <summary>
  /// Pot budgets count as deposits taken from free money. A null income makes FreeChange,
  /// EndingFree and Total null for that month and all later months. Calling Item inside the loop
  /// makes the cost grow with the square of the month.
  /// </summary>
  public static MonthTotal Month(BudgetYear y,int month){decimal? open=y.OpeningFree;MonthTotal r=new MonthTotal();for(int m=y.FirstMonth;m<=month;m++){r=new MonthTotal();r.OpeningFree=open;r.Income=y.Income(m);foreach(BudgetItem i in y.Items){ItemMonth it=Item(y,i,m);if(i.IsPot){r.PotDeposit+=it.Budget;r.Pots+=it.Ending;}else{r.Budget+=it.Budget;r.Paid+=it.Paid;r.ExpenseReserve+=it.Ending;r.Needed+=it.Needed;}}r.FreeChange=r.Income-r.Budget-r.PotDeposit;r.EndingFree=open+r.FreeChange;r.Total=r.EndingFree+r.ExpenseReserve+r.Pots;open=r.EndingFree;}return r;}
  /// <summary>
  /// An item stays visible outside its active range while it carries a balance or has a paid or pot
  /// value entered that month.
  /// </summary>
  public static bool Visible(BudgetYear y,BudgetItem i,int month){if(month<y.FirstMonth)return false;ItemMonth d=Item(y,i,month);return month>=i.FromMonth&&month<=i.ToMonth||d.Opening!=0||d.Ending!=0||i.Paid[month-1].HasValue||i.PotBalances[month-1].HasValue;}
  /// <summary>
  /// Carries over only items active through December or with a nonzero December ending, which
  /// becomes the new Opening. Items that ended earlier get Monthly 0. Copies get new Ids and no
  /// overrides or payments, and FirstMonth keeps its default of 1.
  /// </summary>
  public static BudgetYear NextYear(BudgetYear source,int year,decimal free){BudgetYear y=new BudgetYear{Year=year,StartDay=source.StartDay,StandardIncome=source.StandardIncome,OpeningFree=free};foreach(BudgetItem i in source.Items){decimal end=Item(source,i,12).Ending;if(i.ToMonth>=12||end!=0)y.Items.Add(new BudgetItem{Name=i.Name,Category=i.Category,PayDay=i.PayDay,IsPot=i.IsPot,Kind=i.Kind,Target=i.Target,Monthly=i.ToMonth<12?0:i.Monthly,Opening=end});}return y;}}
 /// <summary>
 /// On the first entry for an item-month, a typed-in nonzero Paid total is first turned into an
 /// entry so the recalculated sum keeps it. Example: Paid 40, then recording 10, gives entries 40
 /// and 10 and Paid 50.
 /// </summary>
 public static class Payments{public static PaymentEntry Record(BudgetYear year,BudgetItem item,int month,decimal amount,string date,string note){if(item==null||item.IsPot||!year.Items.Contains(item)||month<year.FirstMonth||month>12||amount<0)throw new ArgumentException("Controleer post, maand en bedrag.");if(year.Payments==null)year.Payments=new List<PaymentEntry>();if(!year.Payments.Any(p=>p.ItemId==item.Id&&p.Month==month)&&(item.Paid[month-1]??0)!=0)year.Payments.Add(new PaymentEntry{ItemId=item.Id,Month=month,Amount=item.Paid[month-1].Value,Note="Eerder ingevuld maandtotaal"});PaymentEntry p=new PaymentEntry{ItemId=item.Id,Month=month,Amount=amount,Date=date,Note=note};year.Payments.Add(p);Recalculate(year,item,month);return p;}
  public static void Change(BudgetYear year,PaymentEntry entry,decimal amount,string date,string note){if(amount<0||!year.Payments.Contains(entry))throw new ArgumentException("Ongeldige transactie.");entry.Amount=amount;entry.Date=date;entry.Note=note;Recalculate(year,year.Items.Single(i=>i.Id==entry.ItemId),entry.Month);}
  /// <summary>
  /// Removing an entry not in the list changes nothing.
  /// </summary>
  public static void Remove(BudgetYear year,PaymentEntry entry){if(year.Payments.Remove(entry))Recalculate(year,year.Items.Single(i=>i.Id==entry.ItemId),entry.Month);}
  /// <summary>
  /// With no entries left, the slot becomes 0 rather than null. Calc then treats the month as paid
  /// nothing instead of forecasting its budget.
  /// </summary>
  static void Recalculate(BudgetYear year,BudgetItem item,int month){item.Paid[month-1]=year.Payments.Where(p=>p.ItemId==item.Id&&p.Month==month).Sum(p=>p.Amount);}}
 /// <summary>
 /// loadedHash is the hash of the file bytes last read or written, or null if no file existed.
 /// lease keeps the lock file open unshared, so a second instance on the same folder fails.
 /// </summary>
 public sealed class DataStore:IDisposable{public readonly string Folder,FilePath;public AppData Data;string loadedHash;FileStream lease;
  /// <summary>
  /// The 32 MiB JSON limit matches the byte-size cap in Read.
  /// </summary>
  public static JavaScriptSerializer Serializer(){JavaScriptSerializer s=new JavaScriptSerializer{MaxJsonLength=32*1024*1024,RecursionLimit=100};s.RegisterConverters(new[]{new NullableArrays()});return s;}
  /// <summary>
  /// On a read or validation failure, the lock is released before rethrowing so the folder is not
  /// left locked.
  /// </summary>
  public DataStore(string folder){Folder=Path.GetFullPath(folder);Directory.CreateDirectory(Folder);FilePath=Path.Combine(Folder,"begrotingen.json");try{lease=new FileStream(Path.Combine(Folder,"budget-studio.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){throw new IOException("Deze gegevensmap is al in gebruik. Sluit de andere Budget Studio eerst.");}try{if(File.Exists(FilePath)){byte[] bytes=File.ReadAllBytes(FilePath);loadedHash=Brand.Hash(bytes);Data=Read(bytes);}else{Data=AppData.Empty();loadedHash=null;}}catch{lease.Dispose();lease=null;throw;}}
  public static AppData Read(byte[] bytes){if(bytes.Length>32*1024*1024)throw new InvalidDataException("Het gegevensbestand is te groot.");AppData d=Serializer().Deserialize<AppData>(Encoding.UTF8.GetString(bytes));if(d==null)throw new InvalidDataException("Leeg gegevensbestand.");d.Validate();return d;}
  /// <summary>
  /// Validate runs on every save and may also normalise Data in place. The output is UTF-8 without
  /// a byte-order mark.
  /// </summary>
  public static byte[] Bytes(AppData data){data.Validate();return new UTF8Encoding(false).GetBytes(Serializer().Serialize(data));}
  /// <summary>
  /// The on-disk hash must still equal loadedHash; a file that appeared, vanished or changed aborts
  /// the save without writing. If the new bytes equal what is stored, nothing is written or backed
  /// up. Otherwise the old file is copied to Backups under a UTC-timestamp-plus-GUID name, then
  /// replaced.
  /// </summary>
  public void Save(){Subscription.RequireWrite();byte[] current=File.Exists(FilePath)?File.ReadAllBytes(FilePath):null;string currentHash=current==null?null:Brand.Hash(current);if(currentHash!=loadedHash)throw new IOException("De gegevens zijn buiten deze app gewijzigd. Er is niets overschreven. Bewaar eerst een reservekopie via Bestand en open de app opnieuw.");byte[] bytes=Bytes(Data);if(current!=null&&Brand.Hash(bytes)==loadedHash)return;if(current!=null){string backups=Path.Combine(Folder,"Backups");Directory.CreateDirectory(backups);File.WriteAllBytes(Path.Combine(backups,DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")+"-"+Guid.NewGuid().ToString("N")+".json"),current);}Atomic(FilePath,bytes);loadedHash=Brand.Hash(bytes);}
  /// <summary>
  /// Writes to a uniquely named temp file beside the target, flushes it to disk, then swaps it in
  /// with File.Replace or File.Move. The finally block deletes the temp file if the swap did not
  /// consume it.
  /// </summary>
  public static void Atomic(string path,byte[] bytes){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(FileStream s=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){s.Write(bytes,0,bytes.Length);s.Flush(true);}if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}}
  /// <summary>
  /// Repeated calls do nothing once the lock has been released.
  /// </summary>
  public void Dispose(){if(lease!=null){lease.Dispose();lease=null;}}}
}
