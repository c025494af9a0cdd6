/*
 * Lists the product codes related to an upgrade code through the Windows Installer API, and
 * uninstalls one product by running msiexec and returning its exit code.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Serilog;

namespace ObdaVik.Services
{
    /// <summary>
    /// Finds products through the Windows Installer API and uninstalls them with msiexec.
    /// </summary>
    public class InstallerService : IInstallerService
    {
        private const string LogPrefix = "[InstallerService]";
        private const int ErrorSuccess = 0;
        /// <summary>
        /// A braced product GUID has 38 characters, plus one for the terminating null.
        /// </summary>
        private const int ProductCodeLength = 39;
        private readonly ILogger logger;

        public InstallerService(ILogger logger)
        {
            this.logger = logger;
        }

        public IList<string> GetProductCodes(string upgradeCode)
        {
            var productCodes = new List<string>();
            var productCode = new StringBuilder(ProductCodeLength);
            // Indexes 0, 1, 2 and so on are asked for until a call returns nonzero. The end of the
            // list and any error both stop the loop, so an error yields a shorter or empty list.
            while (MsiEnumRelatedProducts(upgradeCode, 0, productCodes.Count, productCode) == ErrorSuccess)
            {
                productCodes.Add(productCode.ToString());
            }

            logger.Information($"{LogPrefix} Upgrade code {upgradeCode}: {productCodes.Count} product(s)");
            return productCodes;
        }

        public Task<int> Uninstall(string productCode, bool silent)
        {
            // /x uninstalls the given product, and /qn runs it with no user interface.
            var arguments = $"/x {productCode}" + (silent ? " /qn" : string.Empty);
            logger.Information($"{LogPrefix} Running msiexec {arguments}");
            // WaitForExit blocks, so it runs on a pool thread and the caller gets a task to await.
            return Task.Run(() =>
            {
                using (var process = Process.Start(new ProcessStartInfo("msiexec.exe", arguments) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    process.WaitForExit();
                    logger.Information($"{LogPrefix} msiexec {arguments} exited with {process.ExitCode}");
                    return process.ExitCode;
                }
            });
        }

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern int MsiEnumRelatedProducts(string lpUpgradeCode, int dwReserved, int iProductIndex, StringBuilder lpProductBuf);
    }
}
