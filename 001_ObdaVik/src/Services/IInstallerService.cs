/*
 * Lists the product codes under an upgrade code, and uninstalls a product, silently or not, with
 * an integer result.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObdaVik.Services
{
    public interface IInstallerService
    {
        IList<string> GetProductCodes(string upgradeCode);

        Task<int> Uninstall(string productCode, bool silent);
    }
}
