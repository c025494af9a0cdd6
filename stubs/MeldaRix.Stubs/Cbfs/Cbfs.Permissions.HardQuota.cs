// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota
{
    public interface IHardQuotaService
    {
    }

    public enum HardQuotaStatus
    {
    }

    public interface IUserOverQuotaDecider
    {
    }

    public interface IStorageExceededExceptionDecider
    {
    }
}
