using System;
using System.Collections.Generic;
using System.Linq;
using ZeroFormatter;

namespace ShareLib.Mx4Manager
{
    // A "ZeroFormattable" attribute is required when using ZeroFormatter.Serialize
    // Each member should be marked by "Index" attribute, this value indicates serialization index.
    // All public members(or private + [SerializationConstructorAttribute]) and properties are call target.
    // Indexes should start from 0, and not contain gap

    // When the member is Property, it should be marked by virtual keyword.
    [ZeroFormattable]
    public class FilePackInfo
    {
        /// <summary>
        /// Index values set the binary layout. Changing or reusing an index makes files written
        /// earlier unreadable.
        /// </summary>
        [Index(0)]
        public virtual string sFilename { get; set; }

        [Index(1)]
        public virtual string sDisplayname { get; set; }

        [Index(2)]
        public virtual byte[] sContent { get; set; }
    }

    /// <summary>
    /// This is the serialized root of a bundle. New members must take the next free index (6) with
    /// no gaps, and existing indexes must stay as they are.
    /// </summary>
    [ZeroFormattable]
    public class FilePack
    {
        /// <summary>
        /// Nothing in this file sets or checks this value. That is left to callers.
        /// </summary>
        [Index(0)]
        public virtual string sSignature { get; set; }

        [Index(1)]
        public virtual List<FilePackInfo> listSets { get; set; }

        [Index(2)]
        public virtual List<FilePackInfo> listExperts { get; set; }

        [Index(3)]
        public virtual List<FilePackInfo> listIndicators { get; set; }

        [Index(4)]
        public virtual List<FilePackInfo> listLibraries { get; set; }

        [Index(5)]
        public virtual List<FilePackInfo> listFiles { get; set; }

    }

    /// <summary>
    /// Holds one FilePack and moves it to and from disk as ZeroFormatter bytes.
    /// </summary>
    class FileMx4Manager
    {
        public FilePack filepack { get; set; }
        public FileMx4Manager()
        {
            filepack = new FilePack();
        }

        /// <summary>
        /// WriteAllBytes replaces any existing file. Lists that were never assigned are serialized
        /// as null.
        /// </summary>
        public void WriteToFile(string sFile)
        {
            byte[] bytes = ZeroFormatterSerializer.Serialize(filepack);
            System.IO.File.WriteAllBytes(sFile, bytes);
        }

        public void ReadFromFile(string sFile)
        {
            byte[] bytes = System.IO.File.ReadAllBytes(sFile);
            // This replaces the current pack entirely. Bytes that aren't a valid FilePack make
            // Deserialize throw, and nothing here catches it.
            filepack = ZeroFormatterSerializer.Deserialize<FilePack>(bytes);
        }
    }
}
