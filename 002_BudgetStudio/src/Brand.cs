/*
 * Holds the app's fixed name and version strings, the Dutch culture and month names, and helpers
 * that format, parse and hash values for the rest of the program.
 */
namespace BudgetStudio {
 public static class Brand{public const string AppName="Budget Studio",Version="2.1.1",Product="BudgetStudio.Desktop.1";public static readonly System.Globalization.CultureInfo Dutch=System.Globalization.CultureInfo.GetCultureInfo("nl-NL");public static readonly string[] Months={"Januari","Februari","Maart","April","Mei","Juni","Juli","Augustus","September","Oktober","November","December"};
  /// <summary>
  /// Formats with the nl-NL currency pattern, with a comma as the decimal separator and exactly two
  /// decimals.
  /// </summary>
  public static string Money(decimal value){return value.ToString("C2",Dutch);}
  /// <summary>
  /// Strips euro signs and spaces first. A comma, or dot-grouped digits such as "1.234", means
  /// Dutch rules, giving 1234. Anything else is read with the invariant culture, so "12.5" gives
  /// 12.5.
  /// </summary>
  public static bool Parse(string text,out decimal value){text=(text??"").Replace("€","").Replace("\u00A0","").Replace(" ","").Trim();if(text.Contains(","))return decimal.TryParse(text,System.Globalization.NumberStyles.Number,Dutch,out value);if(System.Text.RegularExpressions.Regex.IsMatch(text,@"^-?\d{1,3}(\.\d{3})+$"))return decimal.TryParse(text,System.Globalization.NumberStyles.Number,Dutch,out value);return decimal.TryParse(text,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out value);}
  /// <summary>
  /// Returns the SHA-256 digest as 64 uppercase hex characters; DataStore compares these strings to
  /// detect changes to the data file.
  /// </summary>
  public static string Hash(byte[] bytes){using(System.Security.Cryptography.SHA256 alg=System.Security.Cryptography.SHA256.Create())return System.BitConverter.ToString(alg.ComputeHash(bytes)).Replace("-","");} }
}
