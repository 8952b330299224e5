/*
 * Turns text settings into typed values with a fallback. Each converter returns the given default
 * for an empty string or for a parse failure it catches. It passes that failure's message to
 * Tracing.TraceCall when Tracing.TraceSwitch has error tracing on. Column widths go both ways:
 * FromHeaderColumnInfo writes them as a comma-separated invariant string, and ToHeaderColumnInfo
 * reads such a string back onto the columns by position. A null source string is not checked and
 * throws NullReferenceException.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Globalization;

namespace Zallara.Windows.Shell.Utility
{
    /// <summary>
    /// Provides a static class with methods for parse string into primitive type
    /// </summary>
    public static class Parse
    {
        /// <summary>
        /// The enum type comes from the runtime type of defaultResult, so it must be a boxed enum
        /// value, and a null one throws NullReferenceException. If it is not an enum, Enum.Parse
        /// throws ArgumentException, which is caught, and the final cast returns null.
        /// </summary>
        public static Enum ToEnum(string source, object defaultResult)
        {
            if (source.Length != 0)
            {
                try
                {
                    // Matching ignores case, so "tabbed" yields LayoutMode.Tabbed when the default
                    // is a LayoutMode. A numeric string is accepted even if no member has that
                    // value. An OverflowException for a number too big for the underlying type is
                    // not caught.
                    return Enum.Parse(defaultResult.GetType(), source, true) as Enum;
                }
                catch (ArgumentException argumentEx)
                {
                    if (Tracing.TraceSwitch.TraceError)
                    {
                        Tracing.TraceCall(TraceLevel.Error, argumentEx.Message);
                    }

                }
            }
            return defaultResult as Enum;
        }
		/// <summary>
        /// Parses the specified source string into a boolean.
        /// </summary>
        /// <param name="source">The source string.</param>
        /// <param name="defaultResult">The default result.</param>
        /// <returns></returns>
        public static bool ToBoolean(string source, bool defaultResult)
        {
            try
            {
                // bool.Parse accepts only "True" or "False", in any case and with surrounding
                // whitespace; "1" or "yes" throws FormatException and yields defaultResult.
                return (source.Length == 0) ? defaultResult : bool.Parse(source);
            }
            catch (FormatException error)
            {
                if (Tracing.TraceSwitch.TraceError)
                {
                    Tracing.TraceCall(TraceLevel.Error, error.Message);
                }
                return defaultResult;
            }
        }

        /// <summary>
        /// Parses the specified source string into an integer.
        /// </summary>
        /// <param name="source">The source string.</param>
        /// <param name="defaultResult">The default result.</param>
        /// <returns></returns>
        public static int ToInt(string source, int defaultResult)
        {
            try
            {
                // Invariant culture with the default integer style allows a sign and whitespace.
                // "1,000" fails as a FormatException and "3000000000" as an OverflowException, and
                // both yield defaultResult.
                return (source.Length == 0) ? defaultResult : int.Parse(source, CultureInfo.InvariantCulture);
            }
            catch (FormatException error)
            {
                if (Tracing.TraceSwitch.TraceError)
                {
                    Tracing.TraceCall(TraceLevel.Error, error.Message);
                }
                return defaultResult;
            }
            catch (OverflowException error)
            {
                if (Tracing.TraceSwitch.TraceError)
                {
                    Tracing.TraceCall(TraceLevel.Error, error.Message);
                }
                return defaultResult;
            }
        }

        /// <summary>
        /// Parses the specified source string into a float.
        /// </summary>
        /// <param name="source">The source string.</param>
        /// <param name="defaultResult">The default result.</param>
        /// <returns></returns>
        public static float ToSingle(string source, float defaultResult)
        {
            try
            {
                // float.Parse's default style allows thousands separators, and the invariant
                // separator is a comma, so "1,5" parses as 15, while "1.5" gives 1.5.
                return (source.Length == 0) ? defaultResult : float.Parse(source, CultureInfo.InvariantCulture);
            }
            catch (FormatException error)
            {
                if (Tracing.TraceSwitch.TraceError)
                {
                    Tracing.TraceCall(TraceLevel.Error, error.Message);
                }
                return defaultResult;
            }
            catch (OverflowException error)
            {
                if (Tracing.TraceSwitch.TraceError)
                {
                    Tracing.TraceCall(TraceLevel.Error, error.Message);
                }
                return defaultResult;
            }
        }

        /// <summary>
        /// Parses the specified source string into a DateTime.
        /// </summary>
        /// <param name="source">The source string.</param>
        /// <param name="format">The expected format.</param>
        /// <param name="defaultResult">The default result.</param>
        /// <returns></returns>
        public static DateTime ToDateTime(string source, string format, DateTime defaultResult)
        {
            try
            {
                // Source must match format exactly under invariant culture; a null format raises
                // ArgumentNullException, which is not caught.
                return (source.Length == 0) ? defaultResult : DateTime.ParseExact(source, format, CultureInfo.InvariantCulture);
            }
            catch (FormatException error)
            {
                if (Tracing.TraceSwitch.TraceError)
                {
                    Tracing.TraceCall(TraceLevel.Error, error.Message);
                }
                return defaultResult;
            }
        }

        /// <summary>
        /// Entry i sets column i, and entries beyond the column count are ignored. With fewer
        /// entries than columns, the loop returns at the first column without one. With three
        /// columns and "100,abc", column 0 becomes 100, column 1 keeps its width after the
        /// FormatException, and column 2 is untouched. An empty string splits into one empty entry,
        /// so nothing changes.
        /// </summary>
        public static void ToHeaderColumnInfo(System.Windows.Forms.ListView.ColumnHeaderCollection columnHeaders, string widths)
        {
            string[] widthArray = widths.Split(new char[] { ',' });
            for (int index = 0; index < columnHeaders.Count; index++)
            {
                if (index >= widthArray.Length)
                    return;
                try
                {
                    // Surrounding whitespace is allowed, so "100, 80" sets 100 and 80; ListView
                    // treats -1 and -2 as auto-size widths.
                    columnHeaders[index].Width = int.Parse(widthArray[index], CultureInfo.InvariantCulture);
                    continue;
                }
                catch (FormatException error)
                {
                    if (Tracing.TraceSwitch.TraceError)
                    {
                        Tracing.TraceCall(TraceLevel.Error, error.Message);
                    }
                    continue;
                }
                catch (OverflowException error)
                {
                    if (Tracing.TraceSwitch.TraceError)
                    {
                        Tracing.TraceCall(TraceLevel.Error, error.Message);
                    }
                    continue;
                }
            }
        }

        /// <summary>
        /// Same positional rules as the ListView overload. A value below a column's MinimumWidth
        /// makes the Width setter throw ArgumentOutOfRangeException, which is not caught here, so
        /// the later columns stay unchanged.
        /// </summary>
        public static void ToHeaderColumnInfo(DataGridViewColumnCollection columnHeaders, string widths)
        {
            string[] widthArray = widths.Split(new char[] { ',' });
            for (int index = 0; index < columnHeaders.Count; index++)
            {
                if (index >= widthArray.Length)
                    return;
                try
                {
                    columnHeaders[index].Width = int.Parse(widthArray[index], CultureInfo.InvariantCulture);
                    continue;
                }
                catch (FormatException error)
                {
                    if (Tracing.TraceSwitch.TraceError)
                    {
                        Tracing.TraceCall(TraceLevel.Error, error.Message);
                    }
                    continue;
                }
                catch (OverflowException error)
                {
                    if (Tracing.TraceSwitch.TraceError)
                    {
                        Tracing.TraceCall(TraceLevel.Error, error.Message);
                    }
                    continue;
                }
            }
        }
        /// <summary>
        /// Columns of widths 120, 80 and 200 give "120,80,200", the form ToHeaderColumnInfo reads
        /// back; no columns give an empty string.
        /// </summary>
        public static string FromHeaderColumnInfo(System.Windows.Forms.ListView.ColumnHeaderCollection columnHeaders)
        {
            string[] widths = new string[columnHeaders.Count];
            for (int index = 0; index < widths.Length; index++)
            {
                widths[index] = columnHeaders[index].Width.ToString(CultureInfo.InvariantCulture);
            }
            return string.Join(",", widths);
        }

        /// <summary>
        /// Columns are taken by Index, not DisplayIndex, so a reordered grid is written in
        /// collection order.
        /// </summary>
        public static string FromHeaderColumnInfo(DataGridViewColumnCollection columnHeaders)
        {
            string[] widths = new string[columnHeaders.Count];
            for (int index = 0; index < widths.Length; index++)
            {
                widths[index] = columnHeaders[index].Width.ToString(CultureInfo.InvariantCulture);
            }
            return string.Join(",", widths);
        }
    }
}
