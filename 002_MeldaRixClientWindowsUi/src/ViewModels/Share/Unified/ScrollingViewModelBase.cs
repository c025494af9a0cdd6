/*
 * Base view model that turns scroll-position reports from the view into two drop-shadow visibility
 * flags. The view passes VerticalOffset and ScrollableHeight through OnScrollChangedCommand, which
 * the constructor wires to ExecuteOnScrollChangedCommand. That method recomputes both flags, and
 * each flag's setter raises a change notification only when its value differs.
 */
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;

public abstract class ScrollingViewModelBase : ShareViewModelBase
{
	public struct OnScrollChangedParameters
	{
		/// <Summary>
		/// VerticalOffset and ScrollHeight will be used to calculate if the user has scrolled to the botton
		/// </Summary>
		public double VerticalOffset { get; set; }
		/// <Summary>
		/// VerticalOffset and ScrollHeight will be used to calculate if the user has scrolled to the botton
		/// </Summary>
		public double ScrollableHeight { get; set; }
    }

    private bool topDropShadowVisible;
    public bool TopDropShadowVisible
    {
        get { return topDropShadowVisible; }
        protected set
        {
            if (topDropShadowVisible != value)
            {
                topDropShadowVisible = value;
                OnPropertyChanged(nameof(TopDropShadowVisible));
            }
        }
    }

    private bool bottomDropShadowVisible;
    public bool BottomDropShadowVisible
    {
        get { return bottomDropShadowVisible;}
        protected set
        {
            if (bottomDropShadowVisible != value)
            {
                bottomDropShadowVisible = value;
                OnPropertyChanged(nameof(BottomDropShadowVisible));
            }
        }
    }

    private RelayCommand<OnScrollChangedParameters> onScrollChangedCommand;
    public RelayCommand<OnScrollChangedParameters> OnScrollChangedCommand
    {
        get { return onScrollChangedCommand; }
        protected set
        {
            // This compares references, so assigning the same command instance again raises no
            // notification.
            if(onScrollChangedCommand !=  value)
            {
                onScrollChangedCommand = value;
                OnPropertyChanged(nameof(OnScrollChangedCommand));
            }
        }
    }


    protected ScrollingViewModelBase(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService) : base(appService, messenger, dispatcherService, identityService)
    {
        // The command is created here so bindings find it before the first scroll event.
        // Subclasses can replace it through the protected setter.
        OnScrollChangedCommand = new RelayCommand<OnScrollChangedParameters>(ExecuteOnScrollChangedCommand);
    }

    protected void ExecuteOnScrollChangedCommand(OnScrollChangedParameters @params)
    {
        // Both flags start false, so content that cannot scroll (ScrollableHeight of 0 or less)
        // hides both shadows.
        bool showTop = false, showBottom = false;
        if(@params.ScrollableHeight > 0)
        {
            // The bottom shadow shows while content remains below. With a height of 300, offset 0
            // shows it, and offset 300 is the end and hides it.
            if(@params.VerticalOffset < @params.ScrollableHeight)
            {
                showBottom = true;
            }

            // The top shadow shows once the view has scrolled away from the top. For example,
            // offset 120 of 300 shows both shadows.
            if(@params.VerticalOffset > 0)
            {
                showTop = true;
            }
        }

        // Assigning through the setters notifies the view only for flags whose value changed.
        TopDropShadowVisible = showTop;
        BottomDropShadowVisible = showBottom;
    }
}
