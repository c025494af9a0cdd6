// Stand-in for the product's shared client enums (MeldaRix.Client.Enums), which is not in this repo.
using System;

namespace MeldaRix.Client.Enums
{
    public enum SendType
    {
    }
}
