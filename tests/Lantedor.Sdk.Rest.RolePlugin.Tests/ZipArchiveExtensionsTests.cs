/*
 * Checks extracting a zip archive into a folder. Each test builds an in-memory archive and
 * extracts it under a unique temporary root, which Dispose deletes recursively.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace Lantedor.Sdk.Rest.RolePlugin.Tests
{
    public class ZipArchiveExtensionsTests : IDisposable
    {
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "zip-" + Guid.NewGuid().ToString("N"));

        private static ZipArchive Zip(params string[] entries)
        {
            var stream = new MemoryStream();
            // The leaveOpen argument true keeps the memory stream usable after the writing archive
            // is disposed, so it can be reopened for reading.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var name in entries)
                {
                    using var writer = new StreamWriter(archive.CreateEntry(name).Open(), Encoding.UTF8);
                    // Names ending in "/" are folder entries and get no content.
                    if (!name.EndsWith("/"))
                    {
                        writer.Write("content of " + name);
                    }
                }
            }

            // Rewinds so the archive returned for reading starts at the first byte.
            stream.Position = 0;
            return new ZipArchive(stream);
        }

        [Fact]
        public void ExtractsEveryEntryUnderTheFolder()
        {
            string target = Path.Combine(m_root, "page");
            using (var archive = Zip("index.html", "scripts/app.js", "scripts/", "styles/site.css"))
            {
                archive.ExtractToDirectory(target);
            }

            Assert.Equal("content of index.html", File.ReadAllText(Path.Combine(target, "index.html")));
            Assert.Equal("content of scripts/app.js", File.ReadAllText(Path.Combine(target, "scripts", "app.js")));
            Assert.Equal("content of styles/site.css", File.ReadAllText(Path.Combine(target, "styles", "site.css")));
        }

        [Fact]
        public void RejectsAnEntryOutsideTheFolderAndWritesNothingThere()
        {
            string target = Path.Combine(m_root, "page");
            using (var archive = Zip("../outside.txt"))
            {
                // xUnit's Assert.Throws requires the exact type Exception, not a subclass. Without
                // the check, "../outside.txt" would resolve to m_root/outside.txt, the file
                // asserted absent below.
                Assert.Throws<Exception>(() => archive.ExtractToDirectory(target));
            }

            Assert.False(File.Exists(Path.Combine(m_root, "outside.txt")));
        }

        public void Dispose()
        {
            if (System.IO.Directory.Exists(m_root))
            {
                System.IO.Directory.Delete(m_root, true);
            }
        }
    }
}
