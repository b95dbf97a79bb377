using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ActiveHealth.Tests.Support
{
    /// <summary>The repository's own files, found from this source file's place in it.</summary>
    public static class Repository
    {
        public static string File(params string[] path) => Path.Combine(new[] { Root() }.Concat(path).ToArray());

        private static string Root([CallerFilePath] string here = null) => Path.Combine(Path.GetDirectoryName(here), "..", "..");
    }
}
