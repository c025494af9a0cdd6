/*
 * Collects the Windows OLE and shell constants and the two ole32 imports used for clipboard and
 * drag-and-drop data transfer. The string constants name the registered clipboard formats. The
 * static short fields resolve those names to numeric format ids at run time through WPF's
 * DataFormats.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace MeldaRix.Client.Windows.Ui.DragDrop
{
    public static class NativeMethods
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const int ERROR_CANCELLED = unchecked((int)0x800704C7);
        public const int VARIANT_FALSE = 0x0000;
        public const int VARIANT_TRUE = -1;
        public const int DRAGDROP_S_DROP = 262400;
        public const int DRAGDROP_S_CANCEL = 262401;
        public const int DRAGDROP_S_USEDEFAULTCURSORS = 262402;
        public const string CFSTR_FILEGROUPDESCRIPTORW = "FileGroupDescriptorW";
        public const string CFSTR_FILECONTENTS = "FileContents";
        public const string CFSTR_PREFERREDDROPEFFECT = "Preferred DropEffect";
        public const string CFSTR_PERFORMEDDROPEFFECT = "Performed DropEffect";
        public const string CFSTR_LOGICALPERFORMEDDROPEFFECT = "Logical Performed DropEffect";

        public const int DV_E_TYMED = unchecked((int)0x80040069);
        public const int DV_E_FORMATETC = unchecked((int)0x80040064);

        public const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);


        /// <summary>
        /// Registered format ids are assigned per session, so they are looked up instead of
        /// hard-coded. The short cast matches the width of FORMATETC's format field, so ids above
        /// short.MaxValue become negative.
        /// </summary>
        public static readonly short FILECONTENTS = (short)System.Windows.DataFormats.GetDataFormat(CFSTR_FILECONTENTS).Id;
        public static readonly short FILEGROUPDESCRIPTORW = (short)System.Windows.DataFormats.GetDataFormat(CFSTR_FILEGROUPDESCRIPTORW).Id;
        public static readonly short PERFORMEDDROPEFFECT = (short)System.Windows.DataFormats.GetDataFormat(CFSTR_PERFORMEDDROPEFFECT).Id;
        public static readonly short LOGICALPERFORMEDDROPEFFECT = (short)System.Windows.DataFormats.GetDataFormat(CFSTR_LOGICALPERFORMEDDROPEFFECT).Id;

        /// <summary>
        /// With PreserveSig false, a failing HRESULT becomes an exception and the stream is
        /// returned directly. fDeleteOnRelease decides whether releasing the stream also frees the
        /// HGLOBAL.
        /// </summary>
        [DllImport("ole32.dll", CharSet = CharSet.Auto, PreserveSig = false)]
        internal static extern ComTypes.IStream CreateStreamOnHGlobal(IntPtr hGlobal, [MarshalAs(UnmanagedType.Bool)] bool fDeleteOnRelease);

        /// <summary>
        /// This returns the raw HRESULT, so callers must compare it with S_OK themselves.
        /// </summary>
        [DllImport("ole32.dll")]
        internal static extern int OleSetClipboard(ComTypes.IDataObject dataObject);

    }
}
