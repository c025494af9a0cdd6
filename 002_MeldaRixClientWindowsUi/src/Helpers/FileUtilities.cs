using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public class FileUtilities
    {
        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable prot);

        [DllImport("ole32.dll")]
        private static extern void CreateBindCtx(int reserved, out IBindCtx ppbc);

        /// <summary>
        /// True when the file is registered in the running object table or cannot be opened for
        /// reading; a missing file counts as not in use.
        /// </summary>
        public static bool IsFileInUse(string path)
        {
            // First check for being an open file in another application (using the CBFS cache)
            if (IsFileInRunningObjectTable(path))
            {
                return true;
            }

            // Then check for another application using it.
            var file = new FileInfo(path);

            // If the file doesn't exist, obviously we can't use it.
            if (!file.Exists)
            {
                return false;
            }

            try
            {
                // Try to open the file to see if it is locked by something else.
                using (file.OpenRead())
                {
                    return false;
                }
            }
            catch (IOException)
            {
                // We are unable to open the file because it is being used by another process
                return true;
            }
        }

        public static bool IsFileInRunningObjectTable(string path)
        {
            // Then check for being an opened file in another application using the CBFS cache
            IRunningObjectTable runningObjectTable;
            // Zero is S_OK; any other result is treated as not found.
            if (GetRunningObjectTable(0, out runningObjectTable) == 0)
            {
                IEnumMoniker enumerator;
                runningObjectTable.EnumRunning(out enumerator);
                IntPtr fetched = IntPtr.Zero;
                IMoniker[] moniker = new IMoniker[1];
                while (enumerator.Next(1, moniker, fetched) == 0)
                {
                    IBindCtx bindCtx;
                    CreateBindCtx(0, out bindCtx);
                    string displayName;
                    moniker[0].GetDisplayName(bindCtx, null, out displayName);
                    // Case-sensitive exact comparison with the moniker display name, so the path
                    // must match its casing and form.
                    if (path.Equals(displayName))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
