/*
 * Watches a view model every 200 ms and raises CloseWindow once the model, while visible, reports
 * that its window should close. Polling ends without the event after eight hours, when a window
 * that had been visible becomes hidden, or when the window is still not visible after the first
 * minute. Any exception is traced and also ends polling silently. The event is raised at most once
 * per Poll call, so a handler must be attached before it fires.
 */
namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    using System;
    using System.Threading.Tasks;
    using MeldaRix.Api.Client.Logging;


    internal class AutoClosePoller
    {
        private readonly IAutoCloseViewModel viewModel;
        private readonly ILogger logger;

        public AutoClosePoller(IAutoCloseViewModel vm, ILogger logger)
        {
            this.viewModel = vm;
            this.logger = logger;
        }

        public event EventHandler CloseWindow;

        public async Task Poll()
        {
            try
            {
                DateTime pollStarted = DateTime.Now;
                TimeSpan checkInterval = TimeSpan.FromMilliseconds(200);
                // Records whether the window was ever seen visible, so a later hide is read as the
                // window going away and not as one not yet shown.
                bool wasVisible = false;

                while (DateTime.Now - pollStarted < TimeSpan.FromHours(8))
                {
                    await Task.Delay(checkInterval);

                    // A null IsVisible counts as hidden. For example, if the window stays hidden
                    // from the start, the check at about 60.2 s finds more than one minute elapsed
                    // and returns.
                    if (!viewModel.IsVisible.GetValueOrDefault())
                    {
                        if (wasVisible)
                        {
                            return;
                        }
                        if (DateTime.Now - pollStarted > TimeSpan.FromMinutes(1))
                        {
                            return;
                        }
                        continue;
                    }

                    wasVisible = true;

                    // ShouldCloseWindow is asked only while the window is visible, and the view
                    // model is passed as the event's sender.
                    if (await viewModel.ShouldCloseWindow())
                    {
                        this.CloseWindow?.Invoke(this.viewModel, new EventArgs());
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                this.logger.Trace(e, "Error in polling and closing the associated window");
                return;
            }
        }
    }
}
