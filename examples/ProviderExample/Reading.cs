using Zallara.GalsaRen.Provider;

namespace ProviderExample
{
    internal static partial class Program
    {
        /// <summary>Runs the verb if it is one of this file's; false if it is not.</summary>
        private static bool Read(FileProvider provider, string verb, string[] arguments)
        {
            switch (verb)
            {
                default:
                    return false;
            }
        }
    }
}
