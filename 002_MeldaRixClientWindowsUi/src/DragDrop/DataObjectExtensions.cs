/*
 * Turns virtual files dropped from a shell drag source into real files in a folder, reading each
 * file's bytes from an IStream that the COM data object hands over. CreateTempFilesFromDescriptors
 * reads the FileGroupDescriptorW list and asks the COM side of the same data object for each
 * entry's contents by position. It passes each returned stream to GetBytesFromIStream, which
 * copies the stream fully into a byte array and releases it. Entries with names that would leave
 * the folder, or in unsupported formats, are collected while the loop goes on. After all entries
 * are processed they are reported to the user in at most two error messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Exceptions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.DragDrop
{
    public static class DataObjectExtensions
    {
        /// <summary>
        /// Returns the full paths of the files written, in descriptor order. Any entry that fails
        /// at any step is skipped without stopping the drop, so the result can be shorter than the
        /// descriptor list, or empty. A file already at a target path is overwritten.
        /// </summary>
        public static IEnumerable<string> CreateTempFilesFromDescriptors(this System.Windows.IDataObject data, string tempFolderPath)
        {
            var results = new List<string>(0);

            // Falls back to the system temp path when the folder is blank or does not exist, so
            // Path.Combine below always has a real directory to join with.
            if (string.IsNullOrWhiteSpace(tempFolderPath) || !Directory.Exists(tempFolderPath))
            {
                tempFolderPath = Path.GetTempPath();
            }

            var invalidFileNames = new List<string>();
            var unsupportedFormatFilesNames = new List<string>();

            // The cast expects the WPF data object to hand the descriptor list back as a
            // MemoryStream.
            using (MemoryStream descriptorStream = (MemoryStream) data.GetData("FileGroupDescriptorW"))
            {
                Constraint.NotNull(descriptorStream, "descriptorStream");
                FILEDESCRIPTOR[] rawDescriptors = descriptorStream.LoadFileDescriptors();
                if (rawDescriptors.Any())
                {
                    // The same object is used through its COM interface because per-file contents
                    // must be requested with a FORMATETC whose lindex picks the entry, and the WPF
                    // GetData overload cannot express that.
                    var iDataObject = (System.Runtime.InteropServices.ComTypes.IDataObject) data;
                    int index = 0;
                    foreach (var fileDescriptor in rawDescriptors)
                    {
                        // The index is taken before any continue, so it stays aligned with the
                        // descriptor position even when earlier entries are skipped. For example,
                        // if entry 0 has a bad name, entry 1 is still requested with lindex 1.
                        int descriptorIndex = index++;
                        string filePath;
                        try
                        {
                            // A rooted name or a parent-folder step would lead out of the temp folder.
                            if (Path.IsPathRooted(fileDescriptor.cFileName) || fileDescriptor.cFileName.Split('\\', '/').Contains(".."))
                            {
                                // Thrown into the catch below, which also receives
                                // ArgumentExceptions from the path calls for names with illegal
                                // characters.
                                throw new ArgumentException("Invalid file name.", "cFileName");
                            }
                            filePath = Path.Combine(tempFolderPath, fileDescriptor.cFileName);
                        }
                        catch (ArgumentException x)
                        {
                            ServiceLocator.Current.GetInstance<IReportingService>().HandledException(x, false, null);
                            // The name is kept for the user message, and the entry gets no file.
                            invalidFileNames.Add(fileDescriptor.cFileName);
                            continue;
                        }

                        // Requests the FileContents format for entry descriptorIndex, accepting
                        // delivery only as an IStream; a QueryGetData result of 0 (S_OK) means the
                        // source can supply it.
                        var requestedFormat = new FORMATETC
                        {
                            lindex = descriptorIndex,
                            cfFormat = NativeMethods.FILECONTENTS,
                            dwAspect = DVASPECT.DVASPECT_CONTENT,
                            ptd = new IntPtr(0),
                            tymed = TYMED.TYMED_ISTREAM
                        };

                        // get the actual data into a file
                        if (iDataObject.QueryGetData(ref requestedFormat) == 0)
                        {
                            STGMEDIUM medium;
                            try
                            {
                                iDataObject.GetData(ref requestedFormat, out medium);
                            }
                            catch (COMException x)
                            {
                                // Failures classified as unsupported formats are gathered for the
                                // user, and any other COM failure is only reported; either way the
                                // entry is skipped.
                                if (x.IsUnSupportedUploadFormatException())
                                {
                                    unsupportedFormatFilesNames.Add(fileDescriptor.cFileName);
                                }
                                else
                                {
                                    ServiceLocator.Current.GetInstance<IReportingService>().HandledException(x, false, null);
                                }
                                continue;
                            }
                            catch (ArgumentException x)
                            {
                                ServiceLocator.Current.GetInstance<IReportingService>().HandledException(x, false, null);
                                continue;
                            }
                            // Only stream media are read; a medium of any other type produces no
                            // file.
                            if (medium.tymed == TYMED.TYMED_ISTREAM)
                            {
                                var bytes = GetBytesFromIStream(medium.unionmember);
                                // GetBytesFromIStream releases its runtime wrapper, and this call
                                // separately drops the raw interface reference the medium carried.
                                Marshal.Release(medium.unionmember);
                                // A null result means the stream ended before its reported size,
                                // so no partial file is written.
                                if (bytes != null)
                                {
                                    try
                                    {
                                        File.WriteAllBytes(filePath, bytes);
                                        results.Add(filePath);
                                    }
                                    catch (IOException x)
                                    {

                                        ServiceLocator.Current.GetInstance<IReportingService>().HandledException(x, false, null);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // At most five names are listed. For example, with seven bad names the message shows
            // the first five, each on its own line, after the localized prefix and two spaces.
            if (invalidFileNames.Any())
            {
                var fileNames = string.Join(Environment.NewLine, invalidFileNames.Take(5));
                var invalidCharsMessage = new ErrorMessage(
                    new UserDisplayableException(
                        AppResources.DragDrop_Error_FailedFiles + "  " + fileNames), AppResources.DragAndDrop);
                Ioc.Messenger.Send(invalidCharsMessage);
            }

            if (unsupportedFormatFilesNames.Any())
            {
                var fileNames = string.Join(Environment.NewLine, unsupportedFormatFilesNames.Take(5));
                var unsupportedFormatMessage = new ErrorMessage(
                    new UserDisplayableException(
                        AppResources.DragDrop_Error_InvalidUploads + "  " + fileNames), AppResources.DragAndDrop);
                Ioc.Messenger.Send(unsupportedFormatMessage);
            }

            return results;
        }

        /// <summary>
        /// Wraps the raw IUnknown pointer in a runtime IStream; the overload below releases that
        /// wrapper, and the caller still owns the pointer itself.
        /// </summary>
        public static byte[] GetBytesFromIStream(IntPtr handle)
        {
            return GetBytesFromIStream((IStream)Marshal.GetObjectForIUnknown(handle));
        }

        /// <summary>
        /// Sizes the array from Stat's cbSize and reads until that many bytes arrive. Returns null
        /// if a read returns zero bytes first. The stream's wrapper is always released, even when
        /// Stat or Read throws.
        /// </summary>
        public static byte[] GetBytesFromIStream(IStream datStream)
        {
            byte[] bytes;
            try
            {
                System.Runtime.InteropServices.ComTypes.STATSTG stat;
                datStream.Stat(out stat, 0);
                bytes = new byte[stat.cbSize];
                // Read reports the count of bytes it delivered through this unmanaged int, which
                // is zeroed before each call so a call that writes nothing reads back as 0.
                IntPtr readPtr = Marshal.AllocHGlobal(sizeof(int));
                try
                {
                    int total = 0;
                    var buffer = new byte[bytes.Length];
                    while (total < bytes.Length)
                    {
                        Marshal.WriteInt32(readPtr, 0);
                        // Each call asks for only the bytes still missing, into the start of
                        // buffer, and they are then copied to the running offset. For example,
                        // with a size of 10 and a first read of 6, the next call asks for 4 and
                        // copies them to offset 6.
                        datStream.Read(buffer, bytes.Length - total, readPtr);
                        int read = Marshal.ReadInt32(readPtr);
                        if (read <= 0)
                        {
                            break;
                        }
                        Array.Copy(buffer, 0, bytes, total, read);
                        total += read;
                    }
                    if (total < bytes.Length)
                    {
                        bytes = null;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(readPtr);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(datStream);
            }

            return bytes;
        }
    }
}
