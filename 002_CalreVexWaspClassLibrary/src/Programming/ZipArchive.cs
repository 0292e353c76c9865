using System;
using System.IO;

namespace CalreVex.WaspClassLibrary.Programming
{
    /// <summary>
    /// A wrapper class that uses DotNetZip to archive and extract entries.
    /// </summary>
    public class ZipArchive : IDisposable
    {
        private Ionic.Zip.ZipFile _zip;

        // To detect redundant calls
        private bool disposedValue = false;

        /// <summary>
        /// Reads the zip directory from the stream; the stream must stay open while entries are
        /// read.
        /// </summary>
        public ZipArchive(Stream strm)
        {
            _zip = Ionic.Zip.ZipFile.Read(strm);
        }

        public ZipArchiveEntry GetEntry(string entry)
        {
            // Returns null for a missing entry instead of throwing.
            Ionic.Zip.ZipEntry ent = _zip[entry];
            // The specified entry doesn't exist
            if (ent == null)
                return null;
            // Extract the entry into a memory stream
            Stream extractedEntryStrm = new MemoryStream();
            ent.Extract(extractedEntryStrm);
            // Rewound because the entry copies the stream from its current position.
            extractedEntryStrm.Seek(0, SeekOrigin.Begin);
            // return the ZipArchiveEntry
            return new ZipArchiveEntry(extractedEntryStrm);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                _zip.Dispose();
                this.disposedValue = true;
            }
        }

        void IDisposable.Dispose()
        {
            this.Dispose(true);
        }
    }
}
