using System.Diagnostics;

namespace Zallara.GalsaRen.Provider
{
    /// <summary>Container for tracing members</summary>
    public static class Tracing
    {
        /// <summary>Controls tracing for the provider</summary>
        public static readonly TraceSwitch TraceSwitch = new TraceSwitch( typeof( Tracing ).Namespace, typeof( Tracing ).Namespace );
    }
}
