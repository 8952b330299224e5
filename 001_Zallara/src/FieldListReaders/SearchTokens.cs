/*
 * A static class of string constants: symbols, digit strings, uppercase two- and three-letter
 * codes, a line break, an empty string and a date-time pattern.
 */
namespace FieldListReaders
{
using Zallara.GalsaRen.Exceptions;

/// <summary>
/// Wildcard and SearchWildcard are separate constants with the same value, so changing one leaves
/// the other as "*".
/// </summary>
internal static class SearchTokens {public const string Wildcard = "*"; public const string SearchWildcard = "*";
public const string EqualsSign = "="; public const string LetterA = "a";
/// <summary>
/// NewLine is a fixed carriage return plus line feed, not Environment.NewLine, so it does not vary
/// by platform.
/// </summary>
public const string GreaterThanSign = ">"; public const string NewLine = "\r\n";
public const string OneText = "1"; public const string ZeroText = "0";
public const string OneCode = "1"; public const string GlCode = "GL";
public const string PbCode = "PB"; public const string BkCode = "BK";
public const string PgCode = "PG"; public const string EnCode = "EN";
public const string PiCode = "PI"; public const string PnCode = "PN";
/// <summary>
/// The ddd and MMM parts give abbreviated weekday and month names, which follow the formatting
/// culture unless an invariant culture is passed.
/// </summary>
public const string DateTimeFormat = "ddd MMM dd HH:mm:ss yyyy"; public const string EmptyText = "";
public const string TxtCode = "TXT"; public const string BmkCode = "BMK";
public const string DdeCode = "DDE"; public const string OptCode = "OPT";
public const string RefCode = "REF"; public const string ValCode = "VAL";
public const string MapCode = "MAP"; public const string MacCode = "MAC";
public const string RedCode = "RED"; public const string AdrCode = "ADR";
public const string ZeroDigit = "0"; public const string OneDigit = "1";
public const string TwoDigit = "2"; public const string ThreeDigit = "3";
public const string FourDigit = "4"; }
}
