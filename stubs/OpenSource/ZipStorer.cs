// Stands in for ZipStorer, the open-source zip reader/writer the app library carried inside it.
// Only the members the app library calls; the zip work is done by System.IO.Compression.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Keysight.MobileX.AppLibrary
{
    public class ZipStorer
    {
        public enum Compression { Store, Deflate }

        public struct ZipFileEntry
        {
            public string FilenameInZip;
            public uint FileSize;
        }

        readonly ZipArchive archive;

        ZipStorer(ZipArchive archive)
        {
            this.archive = archive;
        }

        public static ZipStorer Create(Stream stream, string comment)
        {
            var zip = new ZipStorer(new ZipArchive(stream, ZipArchiveMode.Create, true));
            zip.archive.Comment = comment;
            return zip;
        }

        public static ZipStorer Open(Stream stream, FileAccess access)
        {
            return new ZipStorer(new ZipArchive(stream, access == FileAccess.Read ? ZipArchiveMode.Read : ZipArchiveMode.Update, true));
        }

        public void AddStream(Compression method, string filenameInZip, Stream source, DateTime modTime)
        {
            var entry = archive.CreateEntry(filenameInZip,
                method == Compression.Store ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
            entry.LastWriteTime = modTime;
            using (var target = entry.Open())
            {
                source.CopyTo(target);
            }
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            return archive.Entries.Select(e => new ZipFileEntry { FilenameInZip = e.FullName, FileSize = (uint)e.Length }).ToList();
        }

        public bool ExtractFile(ZipFileEntry entry, Stream target)
        {
            // This stub finds the entry again by its name, whereas ZipStorer seeks to the entry's
            // recorded header offset; here false comes only for a name missing from the archive.
            var found = archive.GetEntry(entry.FilenameInZip);
            if (found == null)
            {
                return false;
            }
            using (var source = found.Open())
            {
                source.CopyTo(target);
            }
            return true;
        }

        public void Close()
        {
            archive.Dispose();
        }
    }
}
