namespace MeldaRix.Client.Windows.Ui.Enums
{
    /// <summary>
    /// The basic state like cut / uploading / renaming
    /// </summary>
    public enum ItemState
    {
        Default,
        Uploading,
        Renaming,
        Cut,
        Downloading,
        Animating
    }
}
