/*
 * Defines a dashboard window with no behaviour of its own. It sets its name, loads its XAML
 * layout, exposes LayoutRoot as the base layout grid and reports no analytics page.
 */
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Core.Models;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class DashboardWindow : BaseWindow
    {
        #region FRAMEWORKELEMENT INITIALIZATION

        public DashboardWindow()
        {
            this.Name = "DashboardWindow";
            this.InitializeComponent();
        }        
       
        protected override Grid BaseLayoutRoot 
        {
            get { return LayoutRoot; }  
        }
        
        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.None; }
        }
        #endregion
    }
}
