using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace CalreVex.WaspClassLibrary.Programming
{
    /// <summary>
    /// Represents an entry from the archive. Immutable.
    /// </summary>
    public class ZipArchiveEntry
    {
        /// <summary>
        /// Each entry holds its own copy of the data, so it no longer depends on the stream it was
        /// made from.
        /// </summary>
        private MemoryStream _zipStream;
        // This ctor makes a copy of the stream and 
        // closes the parameter stream
        public ZipArchiveEntry(Stream entryStrm)
        {
            _zipStream = new MemoryStream();
            entryStrm.CopyTo(_zipStream);
            _zipStream.Seek(0, SeekOrigin.Begin);
            entryStrm.Close();
        }

        /// <summary>
        /// Returns the same stream object on every call, so reading it moves its position;
        /// ExtractToFile rewinds it.
        /// </summary>
        public Stream Open()
        {
            return _zipStream;
        }
        /// <summary>
        /// extracts the entry to the file with the given name
        /// </summary>
        public void ExtractToFile(string name)
        {
            using (FileStream fstrm = File.Create(name))
            {
                Byte[] copy = new Byte[_zipStream.Length];
                // Rewound first, so the whole entry is written even after a read through Open or
                // an earlier extraction.
                _zipStream.Seek(0, SeekOrigin.Begin);
                _zipStream.Read(copy, 0, copy.Length);
                fstrm.Write(copy, 0, copy.Length);
                fstrm.Close();
            }
        }
    }
}
