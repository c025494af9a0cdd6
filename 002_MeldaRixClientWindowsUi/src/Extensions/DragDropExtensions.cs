/*
 * Helpers for dragging external content onto the UI. Event sources are first mapped to a WPF
 * element so that its data context can be read. Data objects are then checked for a shell
 * file-drop list or, failing that, for virtual file descriptors. Descriptor content goes into a
 * fresh temp folder under the signed-in user's local storage, and only paths that exist on disk
 * are handed back. COM failures while reading the data object are logged and produce an empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Ui.DragDrop;
using MeldaRix.Client.Services;
using Ioc = MeldaRix.Client.Windows.Ui.Ioc;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    public static class DragDropExtensions
    {
        // The original source for external sources can be a web browse and other external sources.
        // We need to be able to get the Parent Visual object if original source is a child like Hyperlink. This is a recursive call.
        public static Visual ConvertOriginalSourceToVisual(object originalSource)
        {
            // Recursion stops at the first Visual, or yields null at a parent that is neither a
            // Visual nor a content element.
            var visual = originalSource as Visual;
            if(visual != null)
            {
                return visual;
            }

            var child = originalSource as FrameworkContentElement;
            if(child != null)
            {
                return ConvertOriginalSourceToVisual(child.Parent);
            }

            return null;
        }

        // The original source for external sources can be a web browse and other external sources.
        // We need to be able to get the Parent FrameworkElement object if original source is a child like Hyperlink. This is a recursive call.
        public static FrameworkElement ConvertOriginalSourceToFrameworkElement(object originalSource)
        {
            var visual = originalSource as FrameworkElement;
            if (visual != null)
            {
                return visual;
            }

            var child = originalSource as FrameworkContentElement;
            if (child != null)
            {
                return ConvertOriginalSourceToFrameworkElement(child.Parent);
            }

            return null;
        }

        /// <summary>
        /// Returns null when the original source has no FrameworkElement reachable through
        /// content-element parents.
        /// </summary>
        public static object GetSourceDataContext(this DragEventArgs e)
        {
            return ConvertOriginalSourceToFrameworkElement(e.OriginalSource)?.DataContext;
        }

        public static bool IsValidExternalFileSource(this DragEventArgs e)
        {
            // Drops that do not offer Copy are rejected even if they carry files.
            if (e?.Data == null || !e.AllowedEffects.HasFlag(DragDropEffects.Copy))
            {
                return false;
            }

            return e.Data.HasFileDrop()
                || e.Data.HasDescriptors();
        }

        public static List<string> GetExternalFilePaths(this IDataObject datObj, bool allowDirectories = false)
        {
            var paths = new List<string>(0);

            if (datObj == null)
            {
                return new List<string>(0);
            }

            try
            {

                // A real file list takes priority; descriptors are used only when no FileDrop
                // format is present.
                if (datObj.HasFileDrop())
                {
                    if (datObj.GetData(DataFormats.FileDrop) is string[] data)
                    {
                        paths.AddRange(data);
                    }
                }
                else if (datObj.HasDescriptors())
                {
                    // Each drop gets its own folder; if that folder cannot be created, nothing is
                    // returned.
                    var localTempPath = GetTempPathForExternalFiles();

                    if (localTempPath == null)
                    {
                        return new List<string>(0);
                    }

                    paths.AddRange(
                        datObj.CreateTempFilesFromDescriptors(
                            localTempPath
                        )
                    );

                    // Removes the per-drop folder again when nothing was written into it, so empty
                    // folders do not pile up.
                    if (!Directory.EnumerateFileSystemEntries(localTempPath).Any())
                    {
                        Directory.Delete(localTempPath);
                    }
                }
            }
            catch (COMException e)
            {
                ServiceLocator.Current.GetInstance<ILogger>().Error(e, "DragDrop: Can't get external file path from source.");
                return new List<string>(0); ;
            }

            // Leaves out paths that are not on disk; directories pass only when allowDirectories
            // is true, so a dropped folder is excluded by default.
            return paths.GetExternalPathsThatExist(allowDirectories)
                    .ToList();
        }

        /// <summary>
        /// Unlike GetExternalFilePaths, this writes nothing to disk and checks nothing for
        /// existence; for a FileDrop the entries are full paths, and for descriptors they are the
        /// names stored in each descriptor.
        /// </summary>
        public static List<string> GetExternalFileNames(this IDataObject dataObject)
        {

            var names = new List<string>(0);

            if (dataObject == null)
            {
                return names;
            }

            try
            {
                if (dataObject.HasFileDrop())
                {
                    if (dataObject.GetData(DataFormats.FileDrop) is string[] data)
                    {
                        names.AddRange(data);
                    }
                }
                else if (dataObject.HasDescriptors())
                {
                    // Descriptor names come from the Unicode FileGroupDescriptorW format; the
                    // stream is disposed once the names are copied.
                    using (var ms = (MemoryStream)dataObject.GetData("FileGroupDescriptorW"))
                    {
                        var fileDescriptor = ms?.LoadFileDescriptors();
                        if (fileDescriptor != null && fileDescriptor.Any())
                        {
                            foreach (FILEDESCRIPTOR fd in fileDescriptor)
                            {
                                names.Add(fd.cFileName);
                            }
                        }
                    }
                }

            }
            catch (COMException e)
            {
                ServiceLocator.Current.GetInstance<ILogger>().Error(e, "DragDrop: Can't get external file names from source.");
                return new List<string>(0);
            }

            return names;
        }

        private static IEnumerable<string> GetExternalPathsThatExist(this IEnumerable<string> paths, bool allowDirectories = false)
        {
            return paths.Where(p => File.Exists(p) || (allowDirectories && Directory.Exists(p)));
        }

        private static bool HasFileDrop(this IDataObject datObj)
        {
            return datObj.GetDataPresent(DataFormats.FileDrop);
        }

        private static bool HasDescriptors(this IDataObject datObj)
        {
            // The presence of FileContents is what marks a data object as carrying virtual files.
            return datObj.GetDataPresent("FileContents");
        }

        private static string GetTempPathForExternalFiles()
        {
            var localStorageService = Ioc.ServiceLocator.GetInstance<ILocalStorageService>();
            var user = Ioc.ServiceLocator.GetInstance<IIdentityService>().AppUser;
            // A new GUID folder name per call keeps concurrent or repeated drops from writing into
            // the same folder.
            var localTempPath = Guid.NewGuid().ToString();

            try
            {
                // Any failure here, including resolving the user's temp folder, is logged and
                // turned into null, which callers treat as nothing to return.
                var path = Path.Combine(localStorageService.GetTemporaryFolderForUser(user).FullName, localTempPath);

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                return path;
            }
            catch (System.Exception e)
            {
                ServiceLocator.Current.GetInstance<IAppService>().LoggingService.Error(e, "DragDrop: Unable to create temp directory for upload.");
                return null;
            }
        }
    }
}
