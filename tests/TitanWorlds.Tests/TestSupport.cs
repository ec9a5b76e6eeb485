using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TitanWorlds.Tests
{
    /// <summary>A fresh folder under the temp directory, used as the loader's root.</summary>
    internal static class TempFolder
    {
        internal static string Create()
        {
            string path = Path.Combine(Path.GetTempPath(), "tw-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
