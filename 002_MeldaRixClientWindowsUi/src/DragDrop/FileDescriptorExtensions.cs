/*
 * Builds and parses the descriptor records of the Windows FileGroupDescriptor format used in
 * virtual-file drag and drop. API file and folder models become descriptors carrying a name,
 * timestamps and, for files, a size split into two 32-bit halves. GetStructBytes turns a
 * descriptor into raw bytes. LoadFileDescriptors reads a FileGroupDescriptor stream back into an
 * array. Timestamps go through ToFileTimeCom, which converts to Windows file time and splits the
 * result the same way as sizes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

using MeldaRix.Api.Client.Models;


namespace MeldaRix.Client.Windows.Ui.DragDrop
{
    public static class FileDescriptorExtensions
    {
        public const uint FD_CREATETIME = 0x00000008;
        public const uint FD_FILESIZE = 0x00000040;
        public const uint FD_WRITESTIME = 0x00000020;
        public const uint FD_PROGRESSUI = 0x00004000;
        public const uint FD_ATTRIBUTES = 0x00000004;
        public const uint FILE_ATTRIBUTE_DIRECTORY = 0x10u;

        public static FILEDESCRIPTOR CreateFileDescriptor(this Api.Client.Models.File file, string relativePath)
        {
            var fd = new FILEDESCRIPTOR();

            // With no relative path the bare name is used. Otherwise, for example, "Docs" and
            // "a.txt" combine to "Docs\a.txt".
            fd.cFileName = string.IsNullOrWhiteSpace(relativePath) ? file.FileName : Path.Combine(relativePath, file.FileName);
            fd.dwFlags |= FD_PROGRESSUI;
            fd.dwFlags |= FD_CREATETIME | FD_WRITESTIME;

            // A missing client-modified date falls back to now. The value is made local before
            // conversion, and one value fills both the creation time and the write time.
            var time = ToFileTimeCom((file.ClientModifiedDate ?? DateTime.UtcNow).ToLocalTime());
            fd.ftLastWriteTime = fd.ftCreationTime = time;

            // The size flag and both halves are set only when a size is known. For example,
            // 5,000,000,000 bytes splits into a high part of 1 and a low part of 705,032,704.
            if (file.FileSizeBytes.HasValue)
            {
                fd.dwFlags |= FD_FILESIZE;
                fd.nFileSizeLow = GetLowOrderPart(file.FileSizeBytes.Value);
                fd.nFileSizeHigh = GetHighOrderPart(file.FileSizeBytes.Value);
            }

            return fd;
        }

        public static FILEDESCRIPTOR CreateFileDescriptor(this MeldaRix.Api.Client.Models.Folder folder, string relativePath)
        {
            var fd = new FILEDESCRIPTOR();

            fd.cFileName = string.IsNullOrWhiteSpace(relativePath) ? folder.FileName : Path.Combine(relativePath, folder.FileName);
            fd.dwFlags |= FD_ATTRIBUTES;
            // Folders carry the directory attribute and its flag, but no size.
            fd.dwFileAttributes |= FILE_ATTRIBUTE_DIRECTORY;
            fd.dwFlags |= FD_CREATETIME | FD_WRITESTIME;

            var time = ToFileTimeCom((folder.ClientModifiedDate ?? DateTime.UtcNow).ToLocalTime());
            fd.ftLastWriteTime = fd.ftCreationTime = time;

            return fd;
        }

        /// <summary>
        /// Copies the marshalled layout of the struct into a new byte array through a temporary
        /// unmanaged buffer. The buffer is freed in the finally block even if marshalling throws.
        /// </summary>
        public static byte[] GetStructBytes<T>(this T theStruct) where T : struct
        {
            int rawsize = Marshal.SizeOf(theStruct);
            IntPtr buffer = Marshal.AllocHGlobal(rawsize);
            byte[] rawdatas = new byte[rawsize];
            try
            {
                Marshal.StructureToPtr(theStruct, buffer, false);
                Marshal.Copy(buffer, rawdatas, 0, rawsize);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return rawdatas;
        }

        public static FILEDESCRIPTOR[] LoadFileDescriptors(this MemoryStream fgdStream)
        {
            byte[] data = new byte[fgdStream.Length];
            // The whole stream is read from its current position and then closed, so the caller's
            // stream cannot be used afterwards.
            fgdStream.Read(data, 0, data.Length);
            fgdStream.Close();

            IntPtr pt = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, pt, data.Length);
            var fgd = (FILEGROUPDESCRIPTOR)Marshal.PtrToStructure(pt, typeof(FILEGROUPDESCRIPTOR));

            // The count is the smaller of the header's item count and the number of whole
            // descriptors that fit after the 4-byte count field. For example, cItems 3 with room
            // for only 2 gives 2, and a buffer shorter than the header gives 0.
            var count = (int)Math.Min((long)fgd.cItems, Math.Max(0, (data.Length - Marshal.SizeOf(typeof(uint))) / Marshal.SizeOf(typeof(FILEDESCRIPTOR))));
            var fds = new FILEDESCRIPTOR[count];

            // Descriptors start right after the leading uint count and are read back to back.
            var fdPtr = IntPtr.Add(pt, Marshal.SizeOf(typeof(uint)));
            for (int i = 0; i < count; i++)
            {
                var fd = (FILEDESCRIPTOR)Marshal.PtrToStructure(fdPtr, typeof(FILEDESCRIPTOR));
                fds[i] = fd;
                fdPtr = IntPtr.Add(fdPtr, Marshal.SizeOf(typeof(FILEDESCRIPTOR)));
            }

            Marshal.FreeHGlobal(pt);

            return fds;
        }

        public static System.Runtime.InteropServices.ComTypes.FILETIME ToFileTimeCom(DateTime timeStamp)
        {
            // ToFileTime converts to UTC, so the local time passed in is stored as UTC file time.
            long longDate = timeStamp.ToFileTime();
            var time = new System.Runtime.InteropServices.ComTypes.FILETIME();
            // Unchecked lets a low half above int.MaxValue wrap into the signed field.
            unchecked
            {
                time.dwLowDateTime = (int)GetLowOrderPart(longDate);
                time.dwHighDateTime = (int)GetHighOrderPart(longDate);
            }

            return time;
        }

        /// <summary>
        /// This is an arithmetic shift. For the non-negative sizes and file times used here, it
        /// yields exactly the top 32 bits.
        /// </summary>
        public static uint GetHighOrderPart(long value) => (uint)(value >> 32);

        public static uint GetLowOrderPart(long value) => (uint)(value & uint.MaxValue);

    }
}
