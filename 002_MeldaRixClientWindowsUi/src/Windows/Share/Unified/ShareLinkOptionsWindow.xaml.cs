/*
 * Shows share link options using a view model supplied by the caller rather than one built from
 * the service locator. Reload and the public LoadInit pass the send type, share action type,
 * parent folder, items, UI action, share options and persistence flag on to the view model's Load.
 * Once the window has closed, the view model's close command runs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using MeldaRix.Client.Windows.Ui.Services.Share;

namespace MeldaRix.Client.Windows.Ui.Windows.Share.Unified
{
    /// <summary>
    /// Interaction logic for ShareLinkOptionsWindow.xaml
    /// </summary>
    public partial class ShareLinkOptionsWindow : ShareWindow
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ShareLinkOptionsWindow" /> class
        /// </summary>
        public ShareLinkOptionsWindow(ShareLinkOptionsWindowViewModel dataContext)
        {
            // The caller's view model is set before InitializeComponent so the bindings see it
            // from the start.
            DataContext = dataContext;

            InitializeComponent();
        }

        public ShareLinkOptionsWindow Reload(
            SendType sendType,
            ShareActionType shareActionType,
            Folder parentFolder,
            IList<Item> itemsToShare,
            UIAction uiAction,
            ShareOptions shareOptions,
            bool isPersistent)
        {
            // Returns this window, so a single call both reloads the data and yields the window.
            LoadInit(DataContext as ShareLinkOptionsWindowViewModel, sendType, shareActionType, parentFolder,
                    itemsToShare, uiAction, shareOptions, isPersistent);

            return this;
        }

        #endregion

        #region ShareWindow

        protected override AnalyticsPage Page => AnalyticsPage.ShareOptions;

        protected override Grid BaseLayoutRoot => LayoutRoot;

        #endregion

        #region Public methods

        public void LoadInit(ShareLinkOptionsWindowViewModel? shareLinkOptionsWindowViewModel,
            SendType sendType,
            ShareActionType shareActionType,
            Folder parentFolder,
            IList<Item> itemsToShare,
            UIAction uiAction,
            ShareOptions shareOptions,
            bool isPersistent)
        {
            // Nothing is loaded when the view model argument is null, for example when DataContext
            // is not a ShareLinkOptionsWindowViewModel.
            shareLinkOptionsWindowViewModel?
                .Load(sendType, shareActionType, parentFolder, itemsToShare, uiAction, shareOptions, isPersistent);
        }

        #endregion

        /// <summary>
        /// Runs the view model's close command after the window has closed; if the command is null,
        /// nothing is executed.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            (DataContext as ShareLinkOptionsWindowViewModel)!.OnCloseWindowCommand?.Execute();
        }
    }
}
