namespace MeldaRix.Client.Windows.Ui.Enums
{
    /// <summary>
    /// Enumeration to specify where the popup appears relative to the applications main window
    /// </summary>
    public enum WindowPlacementMode
    {
        Right,
        Center,
        RightOverlap,
        RightNoCascade,
        CenterOfParent
    }
}
