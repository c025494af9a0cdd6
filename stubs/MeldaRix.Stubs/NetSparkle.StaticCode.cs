// Stand-in for the native methods of the product's updater library (MeldaRix.Client.Windows.NetSparkle.StaticCode),
// which is not in this repo.
using System.Runtime.InteropServices;
using System.Text;

namespace MeldaRix.Client.Windows.NetSparkle.StaticCode
{
    public static class NativeMethods
    {
        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetShortPathName(string lpszLongPath, StringBuilder lpszShortPath, int cchBuffer);
    }
}
