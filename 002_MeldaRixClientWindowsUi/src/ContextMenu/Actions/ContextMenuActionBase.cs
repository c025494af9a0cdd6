using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Models.App;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    /// <summary>
    ///     Base class for context menu actions.
    /// </summary>
    public abstract class ContextMenuActionBase : IContextMenuAction
    {
        /// <summary>
        ///     Service used to validate permissions.
        /// </summary>
        protected readonly IPermissionService permissionService;

        /// <summary>
        ///     Service that handles reporting to external services.
        /// </summary>
        protected readonly IReportingService reportingService;

        /// <summary>
        ///     Performs async work to determine if the action can be executed.
        /// </summary>
        /// <returns>True if action can be executed. False otherwise. </returns>
        protected abstract Task<bool> CanExecute();

        #region IContextMenuAction Implementation

        /// <summary>
        ///     Executes the action.
        /// </summary>
        /// <returns>
        ///     The task that represents the perform action.
        /// </returns>
        public abstract Task Execute();

        #endregion IContextMenuAction Implementation

        #region cTor

        /// <summary>
        /// Initializes a new instance of the <see cref="ContextMenuActionBase"/> class.
        /// </summary>
        /// <param name="permissionService">Service used to validate permissions.</param>
        /// <param name="reportingService">Service that handles reporting to external services.</param>
        protected ContextMenuActionBase(IPermissionService permissionService, IReportingService reportingService)
        {
            this.permissionService = permissionService;
            this.reportingService = reportingService;
        }

        #endregion cTor

        #region Protected Methods

        /// <summary>
        /// Decides how a selection is treated: all files, all folders, or a mix. An empty selection
        /// counts as Files, because All is true for an empty collection.
        /// </summary>
        protected ItemsSelectionType GetSelectionType(IReadOnlyCollection<IFileSystemItem> selectedItems)
        {
            if (selectedItems.All(i => i is File))
            {
                return ItemsSelectionType.Files;
            }

            if (selectedItems.All(i => i is Folder))
            {
                return ItemsSelectionType.Folders;
            }

            return ItemsSelectionType.Mix;
        }

        #endregion Protected Methods
    }
}
