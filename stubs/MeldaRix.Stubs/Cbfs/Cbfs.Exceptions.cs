// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Exceptions), which is not in this repo.
using System;
using System.IO;

namespace MeldaRix.Client.Windows.Cbfs.Exceptions
{
    /// <summary>An item of the drive was not found at its path.</summary>
    public class VirtualFileNotFoundException : FileNotFoundException
    {
        public VirtualFileNotFoundException(string message, string path)
            : base(message, path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
