// Stand-in for the viewer engine's common helpers (Zallara.GalsaRen.Common, .Common.Collections):
// tracing, resource-text translation and small collection helpers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace Zallara.GalsaRen.Common
{
    public static class Tracing
    {
        /// <summary>Writes a formatted trace line tagged with its level; a message with no arguments is written as is.</summary>
        public static void TraceCall(TraceLevel level, string format, params object[] args)
        {
            string message = format ?? string.Empty;
            if (args != null && args.Length > 0)
            {
                try { message = string.Format(CultureInfo.InvariantCulture, message, args); }
                catch (FormatException) { }
            }
            Trace.WriteLine(message, level.ToString());
        }

        /// <summary>Traces an exception when the switch lets errors through.</summary>
        public static void TraceError(TraceSwitch traceSwitch, Exception exception)
        {
            if (exception != null && (traceSwitch == null || traceSwitch.TraceError))
                Trace.WriteLine(exception.ToString(), TraceLevel.Error.ToString());
        }
    }

    /// <summary>Translates user-visible texts; without a registered translation the fallback is used.</summary>
    public static class Translator
    {
        public static string TranslateProperty(string resourceName, string defaultValue)
        {
            return defaultValue;
        }
    }
}

namespace Zallara.GalsaRen.Common.Collections
{
    public static class CollectionsHelper
    {
        public static IEnumerable<T> ZeroElementEnumerable<T>()
        {
            return new T[0];
        }

        public static void ForEach<T>(IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
                action(item);
        }

        /// <summary>The items cast to TOut, lazily.</summary>
        public static IEnumerable<TOut> Convert<TIn, TOut>(this IEnumerable<TIn> items)
        {
            foreach (TIn item in items)
                yield return (TOut)(object)item;
        }
    }
}
