/*
 * Lists the files and folders whose paths were too long to download, and closes when OK is
 * pressed.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class PathTooLongMessageWindow
    {
        public ObservableCollection<IFileSystemItemBase> ItemsSource { get; set; }

        public PathTooLongMessageWindow(IEnumerable<IFileSystemItemBase> source)
        {
            InitializeComponent();
            // The source sequence is enumerated once into a new collection, so later changes to it
            // don't show in the list.
            ItemsSource = new ObservableCollection<IFileSystemItemBase>(source);
            // The window is its own binding source for ItemsSource, set once the items are there
            // since ItemsSource raises no change.
            DataContext = this;

            // The window title is the app name; the heading text comes from the localized
            // path-too-long error.
            Title = Globals.AppTitle;
            MessageTitleTextBlock.Text = AppResources.DownloadError_PathTooLong;
        }

        protected override Grid BaseLayoutRoot => RootLayout;

        protected override AnalyticsPage Page => AnalyticsPage.None;

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
