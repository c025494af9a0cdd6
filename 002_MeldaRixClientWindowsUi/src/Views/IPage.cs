/*
 * Exposes a page's Type through a read-only PageType property.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.Views
{
    public interface IPage
    {
        Type PageType { get; }
    }
}
