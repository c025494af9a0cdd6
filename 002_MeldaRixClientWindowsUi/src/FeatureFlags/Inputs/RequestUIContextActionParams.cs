/*
 * Read-only parameter bundles for feature-flag inputs about UI context actions. Each holds a
 * permission service plus either one folder or a set of items with their parent folder.
 */
using System.Collections.Generic;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.Permissions;


namespace MeldaRix.Client.Windows.Ui.FeatureFlags.Inputs
{
    public class RequestUIContextActionParams
    {
        public readonly IPermissionService PermissionService;
        public readonly Folder Folder;

        public RequestUIContextActionParams(IPermissionService permissionService, Folder folder)
        {
            this.PermissionService = permissionService;
            this.Folder = folder;
        }
    }

    public class ShareUIContextActionParams
    {
        public readonly IPermissionService PermissionService;
        /// <summary>
        /// Only the reference is fixed; the list itself stays mutable and is shared with whoever
        /// passed it in.
        /// </summary>
        public readonly List<Item> Items;
        public readonly Folder Parent;
        public ShareUIContextActionParams(IPermissionService permissionService, List<Item> items, Folder parent)
        {
            this.PermissionService = permissionService;
            this.Items = items;
            this.Parent = parent;
        }
    }

}
