/*
 * Holds a file system entry's name and attributes, with creation and modification times left null
 * by the constructor.
 */
using System;
using System.IO;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    public class DirectoryEntry
    {
        public DirectoryEntry(FileAttributes directory, string name)
        {
            Attributes = directory;
            Name = name;
        }

        public string Name { get; set; }
        public FileAttributes Attributes { get; set; }
        public DateTime? DateCreated { get; set; }
        public DateTime? DateModified { get; set; }
    }
}
