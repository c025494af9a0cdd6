/*
 * Overlay control that only defines two dependency properties, a Label text and a ClickCommand.
 * Its look and any button wiring must come from a control template that binds to them.
 */
namespace MeldaRix.Client.Windows.Ui.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

public class ProgressOverlay : Control
{
    /// <summary>
    /// Text shown on the overlay; null by default.
    /// </summary>
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(name: nameof(Label),
        propertyType: typeof(string),
        ownerType: typeof(ProgressOverlay),
        typeMetadata: new PropertyMetadata(defaultValue: null));
    public string Label
    {
        get => (string)this.GetValue(dp: LabelProperty);
        set => this.SetValue(dp: LabelProperty, value: value);
    }

    #region Button Stuff

    /// <summary>
    /// Command for the overlay's button; null by default, so nothing runs unless one is set.
    /// </summary>
    public static readonly DependencyProperty ClickCommandProperty = DependencyProperty.Register(
        name: nameof(ClickCommand),
        propertyType: typeof(ICommand),
        ownerType: typeof(ProgressOverlay),
        typeMetadata: new PropertyMetadata(defaultValue: null)
    );
    public ICommand ClickCommand
    {
        get => (ICommand)this.GetValue(dp: ClickCommandProperty);
        set => this.SetValue(dp: ClickCommandProperty, value: value);
    }

    #endregion
}
