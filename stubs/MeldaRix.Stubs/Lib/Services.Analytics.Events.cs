// Stand-in for the product's analytics events (MeldaRix.Client.Services.Analytics.Events), which is not in this repo.
using System;

namespace MeldaRix.Client.Services.Analytics.Events
{
    public interface ICoEditingEvents
    {
    }

    public interface IContextMenuEvents
    {
    }

    public interface IDashboardEvents
    {
    }

    public interface IGpoEvents
    {
    }

    public interface ILoginEvents
    {
    }

    public interface IOakwoodEvents
    {
    }

    public interface IRequestEvents
    {
    }

    public interface IShareEvents
    {
    }

    public interface IVersionUpgradeEvents
    {
    }

    public interface IViewDetailsEvents
    {
    }

    public interface IWorkflowEvents
    {
    }

    public interface IX86Events
    {
    }
}
