/*
 * Declares a nullable CloseWindow event, a nullable visibility, and an async check of whether the
 * window should close.
 */
using System;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ViewModels {
    public interface IAutoCloseViewModel {
        event EventHandler? CloseWindow;

        bool? IsVisible { get; }

        Task<bool> ShouldCloseWindow();
    }
}
