/*
 * Works out which context-menu actions a selection of file-system items allows and returns them as
 * one combined ContextMenuAction flag set. GetAllowedActions gates on connection, conflict and
 * remote-existence checks, then sends all-Oakwood selections and all-V3 selections down separate
 * paths, and splits each path by folders, files or a mix. Each path starts from Unspecified and
 * ORs in one flag per permission check passed, mostly through IPermissionService, with sync rules,
 * favorites, path and conflict data consulted along the way. Only the V3 path then masks out
 * blacklisted actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services.Analytics.Events;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Extensions;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Database.Enums;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Enums;
using OakwoodActionType = MeldaRix.Client.Services.Analytics.Events.OakwoodActionType;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
	public class ContextMenuPermissionService : IContextMenuPermissionService
	{
		private readonly IPermissionService permissionService;
		private readonly IPathHelper pathHelper;
		private readonly ISyncActions syncActions;
		private readonly ILocalItemService localItemService;
		private readonly IContextMenuActionBlacklist actionBlacklist;
		private readonly IUserConnectionService userConnectionService;
		private readonly IConflictDetectionService conflictDetectionService;
		private readonly IAnalyticsService analyticsService;

		public ContextMenuPermissionService(
			IPermissionService permissionService,
			IPathHelper pathHelper,
			ISyncActions syncActions,
			ILocalItemService localItemService,
			IContextMenuActionBlacklist actionBlacklist,
			IUserConnectionService userConnectionService,
			IConflictDetectionService conflictDetectionService,
			IAnalyticsService analyticsService)
		{
			this.permissionService = permissionService;
			this.pathHelper = pathHelper;
			this.syncActions = syncActions;
			this.localItemService = localItemService;
			this.actionBlacklist = actionBlacklist;
			this.userConnectionService = userConnectionService;
			this.conflictDetectionService = conflictDetectionService;
			this.analyticsService = analyticsService;
		}

		/// <summary>
		/// The order of checks matters: a conflict on any item wins over everything else, so a
		/// conflicted single item offers only Resolve, even if it is missing remotely.
		/// </summary>
		public async Task<ContextMenuAction> GetAllowedActions(List<IFileSystemItemBase> items)
		{
			// A null or empty selection, or a disconnected user, yields no actions at all.
			if (items.IsNullOrEmpty() || !userConnectionService.IsUserConnected)
			{
				return ContextMenuAction.Unspecified;
			}

			// Single item in conflict gets Resolve alone; several items with any conflict get
			// nothing, because the braceless if-else is the whole body of this check.
			if (IsAnyItemInErrorState(items))
				if (items.Count == 1)
				{
					return ContextMenuAction.Resolve;
				}
				else
				{
					return ContextMenuAction.Unspecified;
				}

			// One item missing from the remote is enough to disable the menu for the whole
			// selection.
			if (items.Any(item => !item.ExistsInRemote))
			{
				return ContextMenuAction.Unspecified;
			}

			if (items.All(i => i.IsOakwoodItem()))
			{
				List<FileSystemOakwoodItem> oakwoodItems = items.OfType<FileSystemOakwoodItem>().ToList();
				return await GetActionsForOakwoodItems(oakwoodItems);
			}

			// A selection mixing Oakwood and V3 items matches neither branch and falls through to
			// Unspecified.
			if (items.All(i => i.IsV3Item()))
			{
				List<Item> v3Items = items.OfType<Item>().ToList();
				// Null when the selection has no single shared parent, which empties most of the
				// V3 results below.
				Folder parent = GetParentForItems(v3Items);
				ContextMenuAction res;
				if (items.All(i => i is FileSystemFolder))
				{
					res = await GetActionsForFolders(v3Items, parent);
				}
				else if (items.All(i => i is FileSystemFile))
				{
					res = await GetActionsForFiles(v3Items, parent);
				}
				else
				{
					res = await GetActionsForFilesAndFolders(v3Items, parent);
				}
				// Clears blacklisted bits, e.g. res = Share | Download with Download blacklisted
				// leaves Share.
				res &= ~actionBlacklist.GetBlacklistedActions(items.Cast<IFileSystemItem>().ToList());

				return res;
			}

			return ContextMenuAction.Unspecified;
		}

		/// <summary>
		/// Wraps one item in a list so single and multi selections share the same rules.
		/// </summary>
		public Task<ContextMenuAction> GetAllowedActions(IFileSystemItemBase item)
		{
			return GetAllowedActions(new List<IFileSystemItemBase> { item });
		}
		
		/// <summary>
		/// Returns the common parent folder, or null if any item has Id "top" or the parents
		/// differ. Parent Ids are compared ignoring case, and items with no parent all match a null
		/// parentId.
		/// </summary>
		private Folder GetParentForItems(List<Item> items)
		{
			if (items.Any(i => i.Id == "top"))
			{
				return null;
			}

			string parentId = items[0].Parent?.Id;
			bool allHaveSameParent = items.All(i => string.Equals(i.Parent?.Id, parentId, StringComparison.OrdinalIgnoreCase));

			return allHaveSameParent ? (Folder)items[0].Parent : null;
		}
		
		/// <summary>
		/// Any top item short-circuits to RefreshContent only; otherwise a parent with a non-empty
		/// Id is needed before anything is granted.
		/// </summary>
		private async Task<ContextMenuAction> GetActionsForFolders(List<Item> items, Folder parent)
		{
			ContextMenuAction actions = ContextMenuAction.Unspecified;

			if (items.Any(i => i.IsTop()))
			{
				return ContextMenuAction.RefreshContent;
			}
			
			if (parent is not null && !string.IsNullOrEmpty(parent.Id) && items.Count > 0)
			{
				// Share is skipped directly under the root, but Download and sync actions are
				// still offered there.
				bool parentIsRoot = parent.Id == "top";
				
				if (!parentIsRoot)
				{
					actions |= await GetShareActions(items, parent);
				}

				if (permissionService.CanDownload(items, parent))
				{
					actions |= ContextMenuAction.Download;
				}

				actions |= GetSyncActions(items, parent);

				// Per-folder actions apply only to a single selection, since they depend on one
				// folder's own state.
				if (items.Count == 1)
				{
					ContextMenuAction actionsForFolder = await GetActionsForFolder((Folder)items[0], parentIsRoot);
					actions |= actionsForFolder;
				}
			}

			return actions;
		}

		/// <summary>
		/// Oakwood folders: only a single folder gets RefreshContent, ViewDetails and possibly
		/// Upload; Download can apply to any count.
		/// </summary>
		private async Task<ContextMenuAction> GetActionsForFolders(List<FileSystemOakwoodFolder> items)
		{
			ContextMenuAction actions = ContextMenuAction.Unspecified;

			if (items.Count == 1)
			{
				actions |= ContextMenuAction.RefreshContent;
				actions |= ContextMenuAction.ViewDetails;
				
				FileSystemOakwoodFolder folder = items[0];
				
				// Top-level container folders never get Upload, and the permission service is only
				// asked for other folders.
				var canUpload = !folder.IsTopLevelContainerFolder();
				if (canUpload)
				{
					canUpload = await permissionService.CanUpload(folder);
				}

				// Folders of the Client container type are excluded from Upload even when upload
				// is permitted.
				if (canUpload && folder.ContainerType != ContainerType.Client)
				{
					actions |= ContextMenuAction.Upload;
				}
			}

			if (items.Count > 0 && permissionService.CanDownload(items))
			{
				actions |= ContextMenuAction.Download;
			}

			return actions;
		}

		private async Task<ContextMenuAction> GetActionsForOakwoodItems(List<FileSystemOakwoodItem> items)
		{
			var contextMenuAction = ContextMenuAction.Unspecified;

			// Sends one ShowContextMenu analytics event per call, tagged with the container type
			// of the first item only.
			analyticsService.SendTrackEvent(analyticsService.Events.OakwoodEvents.OakwoodEvent(OakwoodRidHelper.GetContainerType(items.First().Rid),
				OakwoodActionType.ShowContextMenu));

			if (items.All(i => i is FileSystemOakwoodFolder))
			{
				var oakwoodFolders = items.Cast<FileSystemOakwoodFolder>().ToList();

				contextMenuAction |= await GetActionsForFolders(oakwoodFolders);
			}
			else if (items.All(i => i is FileSystemOakwoodFile))
			{
				var oakwoodFiles = items.Cast<FileSystemOakwoodFile>().ToList();

				contextMenuAction |= GetActionsForFiles(oakwoodFiles);
			}
			else
			{
				contextMenuAction |= GetActionsForFilesAndFolders(items);
			}

			return contextMenuAction;
		}

		/// <summary>
		/// Mixed Oakwood files and folders can only be downloaded.
		/// </summary>
		private ContextMenuAction GetActionsForFilesAndFolders(List<FileSystemOakwoodItem> items)
		{
			ContextMenuAction actions = ContextMenuAction.Unspecified;

			if (items.Count > 0 && permissionService.CanDownload(items))
			{
				actions |= ContextMenuAction.Download;
			}

			return actions;
		}

		private ContextMenuAction GetActionsForFiles(List<FileSystemOakwoodFile> items)
		{
			ContextMenuAction actions = ContextMenuAction.Unspecified;

			if (items.Count > 0)
			{
				if (permissionService.CanDownload(items))
				{
					actions |= ContextMenuAction.Download;
				}

				// ViewDetails is added only for a single Oakwood file.
				if (items.Count == 1)
				{
					actions |= GetActionsForFile();
				}
			}

			return actions;
		}
		
		private ContextMenuAction GetActionsForFile()
		{
			ContextMenuAction actions = ContextMenuAction.Unspecified;
			
			actions |= ContextMenuAction.ViewDetails;

			return actions;
		}

		/// <summary>
		/// isParentRoot is true when the folder sits directly under the root. Such folders still
		/// get ViewDetails and Request if personal, and web, connector, refresh and upload actions,
		/// but lose permissions, favorites, original-location and crawl sync actions.
		/// </summary>
		private async Task<ContextMenuAction> GetActionsForFolder(Folder folder, bool isParentRoot)
		{
			ContextMenuAction actions = ContextMenuAction.Unspecified;
			
			bool isPersonal = folder.IsPersonalFolder();
			if (!isParentRoot || isPersonal)
			{
				if (permissionService.CanViewDetails(folder))
				{
					actions |= ContextMenuAction.ViewDetails;
				}
				
				actions |= await GetRequestActions(folder);
			}

			if (!isParentRoot)
			{
				if (permissionService.CanManageFolderPermissions(folder))
				{
					actions |= ContextMenuAction.ManageFolderPermissions;
				}

				if (CanRemoveFavorite(folder))
				{
					actions |= ContextMenuAction.RemoveFavorite;
				}

				if (await CanAddFavorite(folder))
				{
					actions |= ContextMenuAction.Favorite;
				}

				if (await CanOpenOriginalLocation(folder))
				{
					actions |= ContextMenuAction.OpenOriginalLocation;
				}

				// The folder is cast to FileSystemFolder here, so on this path it must be one; its
				// last crawl sync state decides which sync actions are offered.
				actions |= syncActions.GetAllowedActions(((FileSystemFolder)folder).LastCrawlSyncState);
			}

			if (permissionService.CanOpenItemInWeb(folder))
			{
				actions |= ContextMenuAction.OpenInWebsite;
			}

			if (permissionService.CanSignInToConnector(folder))
			{
				actions |= ContextMenuAction.ConnectorSignIn;
			}

			if (permissionService.CanRefreshContent(folder))
			{
				actions |= ContextMenuAction.RefreshContent;
			}

			if (await permissionService.CanUpload(folder))
			{
				actions |= ContextMenuAction.Upload;
			}

			return actions;
		}

		/// <summary>
		/// Any Google-native link file in the selection disables every file action, and a null
		/// parent leaves only that empty result.
		/// </summary>
		private async Task<ContextMenuAction> GetActionsForFiles(List<Item> items, Folder parent)
		{
			ContextMenuAction actions = ContextMenuAction.Unspecified;

			if (IncludeGoogleNativeLinkFile(items))
			{
				return actions;
			}
			
			if (parent is not null && items.Count > 0)
			{
				actions |= await GetShareActions(items, parent);

				// SendForSignature is checked only for a single file, so it is never offered for
				// multi-selections.
				if (items.Count == 1 && await permissionService.CanSendForSignatureAsync(items[0], parent))
				{
					actions |= ContextMenuAction.SendForSignature;
				}

				if (permissionService.CanDownload(items, parent))
				{
					actions |= ContextMenuAction.Download;
				}

				actions |= GetSyncActions(items, parent);

				if (items.Count == 1)
				{
					ContextMenuAction actionsForFile = await GetActionsForFile((File)items[0], parent);
					actions |= actionsForFile;
				}
			}

			return actions;
		}

		/// <summary>
		/// Checks run in sequence on one file; CheckIn must be decided before DiscardCheckOut,
		/// which reads the flags gathered so far.
		/// </summary>
		private async Task<ContextMenuAction> GetActionsForFile(File file, Folder parent)
		{
			ContextMenuAction actions = ContextMenuAction.Unspecified;

			if (permissionService.CanViewDetails(file))
			{
				actions |= ContextMenuAction.ViewDetails;
			}

			if (permissionService.CanOpenItemInWeb(file))
			{
				actions |= ContextMenuAction.OpenInWebsite;
			}

			if (await permissionService.CanCheckOutAsync(file, parent))
			{
				actions |= ContextMenuAction.CheckOut;
			}

			if (await permissionService.CanCheckInAsync(file, parent))
			{
				actions |= ContextMenuAction.CheckIn;
			}

			if (CanRemoveFavorite(file))
			{
				actions |= ContextMenuAction.RemoveFavorite;
			}

			if (await CanAddFavorite(file))
			{
				actions |= ContextMenuAction.Favorite;
			}

			if (await permissionService.CanInitiateWorkflow(file, parent))
			{
				actions |= ContextMenuAction.InitiateWorkflow_TopLevel;
			}

			// Discard is offered only when CheckIn was not granted above; moving this check
			// earlier would let both appear.
			if (await CanDiscardCheckOut(actions, file))
			{
				actions |= ContextMenuAction.DiscardCheckOut;
			}

			if (await CanOpenOriginalLocation(file))
			{
				actions |= ContextMenuAction.OpenOriginalLocation;
			}

			return actions;
		}

		/// <summary>
		/// For a file and folder mix only Share, Download and sync actions apply, and a single link
		/// file blocks them all.
		/// </summary>
		private async Task<ContextMenuAction> GetActionsForFilesAndFolders(List<Item> items, Folder parent)
		{
			ContextMenuAction actions = ContextMenuAction.Unspecified;

			if (IncludeGoogleNativeLinkFile(items))
			{
				return actions;
			}
			
			if (parent is not null && items.Count > 0)
			{
				actions |= await GetShareActions(items, parent);

				if (permissionService.CanDownload(items, parent))
				{
					actions |= ContextMenuAction.Download;
				}

				actions |= GetSyncActions(items, parent);
			}

			return actions;
		}

		/// <summary>
		/// An item that already has a Favorite record can have it removed.
		/// </summary>
		private bool CanRemoveFavorite(Item item)
		{
			return item.Favorite != null;
		}

		/// <summary>
		/// Connector root folders and items already marked as favorite cannot be added; only the
		/// rest are left to the permission service.
		/// </summary>
		private Task<bool> CanAddFavorite(Item item)
		{
			if (item is Folder { } && ((Folder)item).IsConnectorRoot())
			{
				return Task.FromResult(false);
			}

			if (item.Favorite != null)
			{
				return Task.FromResult(false);
			}

			return permissionService.CanToggleFavorites(item);
		}

		/// <summary>
		/// A file that may already be checked in is not offered a discard of its check-out.
		/// </summary>
		private Task<bool> CanDiscardCheckOut(ContextMenuAction currentAllowedActions, File file)
		{
			if ((currentAllowedActions & ContextMenuAction.CheckIn) != 0)
			{
				return Task.FromResult(false);
			}

			return permissionService.CanDiscardCheckOutAsync(file);
		}

		/// <summary>
		/// Returns the union of the sync actions allowed by each item's local path sync rule, after
		/// CanSync passes for the whole selection. Items that are not IFileSystemItem or have no
		/// rule add nothing, so the result can be empty even when syncing is permitted.
		/// </summary>
		private ContextMenuAction GetSyncActions(List<Item> items, Folder parent)
		{
			if (items.IsNullOrEmpty() || !permissionService.CanSync(items, parent))
			{
				return ContextMenuAction.Unspecified;
			}

			ContextMenuAction actions = ContextMenuAction.Unspecified;

			foreach (Item item in items)
			{
				if (item is IFileSystemItem fileSystemItem && localItemService.TryGetPathSyncRule(fileSystemItem.LocalPath, out PathSyncRule localPathSyncRule))
				{
					actions |= syncActions.GetAllowedActions(localPathSyncRule);
				}
			}

			return actions;
		}

		/// <summary>
		/// Offered only for local files and folders whose path lies under favorites; connector
		/// folders are excluded, and other item types return false.
		/// </summary>
		private async Task<bool> CanOpenOriginalLocation(Item item)
		{
			switch (item)
			{
				case FileSystemFile fsFile:
					return await pathHelper.IsPathRootedInFavorites(fsFile.LocalPath);

				case FileSystemFolder fsFolder:
					return !fsFolder.IsConnectorItem() && await pathHelper.IsPathRootedInFavorites(fsFolder.LocalPath);

				default:
					return false;
			}
		}

		private bool IsAnyItemInErrorState(IEnumerable<IFileSystemItemBase> items)
		{
			return items.Any(IsItemInErrorState);
		}

		/// <summary>
		/// An item is in error when the conflict service holds a conflicted remote action for its
		/// LocalId; the action itself is discarded.
		/// </summary>
		private bool IsItemInErrorState(IFileSystemItemBase item)
		{
			return conflictDetectionService.TryGetConflictedAction(item.LocalId, out IRemoteAction _);
		}
		
		/// <summary>
		/// Share is granted or denied for the whole selection at once, against one parent.
		/// </summary>
		private async Task<ContextMenuAction> GetShareActions(List<Item> items, Folder parent)
		{
			return await permissionService.CanShareAsync(items, parent) ? ContextMenuAction.Share : ContextMenuAction.Unspecified;
		}

		private async Task<ContextMenuAction> GetRequestActions(Folder folder)
		{
			return await permissionService.CanRequestFilesAsync(folder) ? ContextMenuAction.Request : ContextMenuAction.Unspecified;
		}

		/// <summary>
		/// Returns true as soon as one item is a Google-native file needing conversion; an empty
		/// list returns false.
		/// </summary>
		private bool IncludeGoogleNativeLinkFile(List<Item> items)
		{
			foreach (var item in items)
			{
				if (item.IsGoogleNativeFileToConvertFileName())
				{
					return true;
				}
			}

			return false;
		}
	}
}
