using System;
using System.Text;
using System.Reflection;
using System.Globalization;

using Diag = System.Diagnostics;

namespace Zallara.Windows.Shell
{
    /// <summary>
    /// Tracing support.
    /// </summary>
    public static class Tracing
    {
        /// <summary>
        /// Write a trace message with the specified format and arguments, if the specified TraceLevel is enabled.
        /// </summary>
        /// <param name="traceLevel">The trace level to use for this trace message.</param>
        /// <param name="format">A WriteLine style format string.</param>
        /// <param name="args">The format arguments.</param>
        public static void TraceCall(Diag::TraceLevel traceLevel, string format, params object[] args)
        {
            // Builds "HH:mm:ss.fff : Type.Method(ParamTypes) : message" for the caller one frame
            // up.
            StringBuilder b = new StringBuilder();
            // Frame 1 is the direct caller, so this must be called straight from the method being
            // traced, not through a helper.
            Diag::StackFrame sf = new Diag::StackFrame(1);
            ParameterInfo[] pis = sf.GetMethod().GetParameters();
            foreach (ParameterInfo pi in pis)
            {
                if (b.Length > 0)
                {
                    b.Append(',');
                }
                b.Append(pi.ParameterType.Name);
            }
            b.Insert(0, '(');
            b.Insert(0, sf.GetMethod().DeclaringType.FullName + "." + sf.GetMethod().Name);
            b.Append(") : ");
            // HH is a 24-hour clock, so 01:00 and 13:00 tell apart.
            b.Insert(0, DateTime.Now.ToString("HH:mm:ss.fff : ", CultureInfo.InvariantCulture));
            // A message with no arguments is written as is, so braces in it need no escaping.
            if (args.Length == 0)
            {
                b.Append(format);
            }
            else
            {
                b.AppendFormat(CultureInfo.InvariantCulture, format, args);
            }
            // Any other level, including Off, writes nothing.
            switch (traceLevel)
            {
                case Diag::TraceLevel.Error:
                    Diag::Trace.TraceError(b.ToString());
                    break;
                case Diag::TraceLevel.Warning:
                    Diag::Trace.TraceWarning(b.ToString());
                    break;
                case Diag::TraceLevel.Verbose:
                    Diag::Trace.WriteLine(b.ToString());
                    break;
                case Diag::TraceLevel.Info:
                    Diag::Trace.TraceInformation(b.ToString());
                    break;
            }
        }

        /// <summary>
        /// The switch to use for toggling whether to call <see cref="TraceCall"/>.
        /// </summary>
        public static readonly Diag::TraceSwitch TraceSwitch = new Diag::TraceSwitch(typeof(Tracing).Namespace, typeof(Tracing).Namespace);
    }
}
