/*
 * Managed mirrors of the Windows shell FILEDESCRIPTOR and FILEGROUPDESCRIPTOR structures used for
 * files in drag and drop. Sequential layout with Unicode strings keeps field order and the
 * wide-character name matching the native form, so fields must not be reordered.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace MeldaRix.Client.Windows.Ui.DragDrop
{
    [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public struct FILEDESCRIPTOR
    {
        public uint dwFlags;
        public Guid clsid;
        public int sizelcx;
        public int sizelcy;
        public int pointlx;
        public int pointly;
        public uint dwFileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
        /// <summary>
        /// The file size is split into two 32-bit halves: size = (high &lt;&lt; 32) | low, so high
        /// 1 and low 0 give 4294967296 bytes.
        /// </summary>
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        /// <summary>
        /// This is an inline fixed buffer of 260 characters, and the marshaller truncates longer
        /// names to fit.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string cFileName;
    }

    public struct FILEGROUPDESCRIPTOR
    {
        public uint cItems;
    }
}
