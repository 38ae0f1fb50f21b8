using System;
using System.IO;
using System.IO.Compression;

namespace Lantedor.Sdk.Rest.RolePlugin
{
    /// <summary>
    /// ZipArchive Extension.
    /// </summary>
    public static class ZipArchiveExtensions
    {
        /// <summary>
        /// Extracts all the entries of the archive to a directory.
        /// Entries that would be written outside of the destination directory are rejected.
        /// </summary>
        /// <param name="archive">ZipArchive archive with the file to extract.</param>
        /// <param name="destinationDirectoryName">Destination directory.</param>
        public static void ExtractToDirectory(this ZipArchive archive, string destinationDirectoryName)
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // Path.GetFullPath resolves any ".." segments in the entry name, so the prefix
                // check below sees where the file will actually land.
                string completeFileName = Path.GetFullPath(Path.Combine(destinationDirectoryName, entry.FullName));

                // The separator is appended before comparing so that a sibling directory whose
                // name merely starts with the destination name does not pass the prefix test.
                if (!completeFileName.StartsWith(Path.GetFullPath(destinationDirectoryName + Path.DirectorySeparatorChar)))
                {
                    throw new Exception("Entry is outside of the target dir: " + completeFileName);
                }

                // Entries may list a file before its folder, so the parent folder is created per
                // entry rather than relying on directory entries.
                string destinationFolder = Path.GetDirectoryName(completeFileName);
                if (!System.IO.Directory.Exists(destinationFolder))
                {
                    System.IO.Directory.CreateDirectory(destinationFolder);
                }

                // Extract file
                if (entry.Name != "")
                {
                    // Existing files are overwritten; directory entries have an empty Name and are
                    // skipped here.
                    entry.ExtractToFile(completeFileName, true);
                }
            }
        }
    }
}
