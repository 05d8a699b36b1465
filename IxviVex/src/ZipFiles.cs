/*
 * Writes zip archives to disk, either from a list of file paths or from a whole folder, and
 * returns the archive path it was given.
 */
using System.IO;
using System.IO.Compression;

namespace IxviVex
{
    public static class ZipFiles
    {
        public static string CreateZip(string zipFilename, string[] filesToAdd)
        {
            string fileName = "";
            // Update mode opens an existing archive or creates a new one, so new entries are added
            // to whatever it already holds.
            ZipArchive za = ZipFile.Open(zipFilename, ZipArchiveMode.Update);
            try
            {
                foreach (var f in filesToAdd)
                {
                    fileName = f;
                    za.CreateEntryFromFile(fileName, Path.GetFileName(fileName));
                }
            }
            finally
            {
                if (za != null) za.Dispose();
            }
            return zipFilename;
        }
        public static string CreateZipFromDirectory(string zipFilename, string sourceFolder)
        {
            // This call throws if the zip file already exists.
            ZipFile.CreateFromDirectory(sourceFolder, zipFilename);
            return zipFilename;
        }
    }
}
