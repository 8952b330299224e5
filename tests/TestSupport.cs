using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Windows Forms tests share one UI thread's state: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zallara.Tests
{
    /// <summary>A fresh temporary folder, deleted when disposed.</summary>
    public sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zallara-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public string Combine(params string[] parts)
        {
            return System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray());
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }

    public static class Ui
    {
        /// <summary>Every control under the root, depth first.</summary>
        public static System.Collections.Generic.IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in All(child))
                    yield return inner;
            }
        }
    }
}
