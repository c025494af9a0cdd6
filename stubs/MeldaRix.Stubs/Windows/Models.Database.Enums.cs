// Stand-in for the product's database enums (MeldaRix.Client.Windows.Models.Database.Enums), which are not in this repo.
namespace MeldaRix.Client.Windows.Models.Database.Enums
{
    /// <summary>
    /// Where an action was started from.
    /// </summary>
    public enum ContainerType
    {
        Client = 0,
        Explorer = 1
    }
}
