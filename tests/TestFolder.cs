/*
 * Gives each test a fresh, uniquely named directory under the system temp path, creates files of
 * an exact length and age inside it, and deletes the whole tree on Dispose.
 */
using System;
using System.IO;

namespace CosmosScanner.Tests
{
    /// <summary>Временная папка теста с файлами нужного размера (разреженными).</summary>
    public sealed class TestFolder : IDisposable
    {
        public const long MB = 1024L * 1024;

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "rennedex_" + Guid.NewGuid().ToString("N"));

        public TestFolder()
        {
            Directory.CreateDirectory(Root);
        }

        public string PathOf(string relative)
        {
            // Tests write relative paths with '/', and this converts them for the current
            // platform.
            return Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        public string File(string relative, long size, int daysOld = 0)
        {
            string path = PathOf(relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // SetLength sets the size without writing any data.
            using (FileStream fs = new FileStream(path, FileMode.Create)) fs.SetLength(size);
            // System.IO.File is qualified because this class's File method hides the type name.
            System.IO.File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
            return path;
        }

        public void Dispose()
        {
            // Errors are swallowed so that a failed cleanup cannot fail the test.
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
