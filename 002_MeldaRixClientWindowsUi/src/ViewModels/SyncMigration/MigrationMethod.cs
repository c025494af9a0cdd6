namespace MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration
{
    /// <summary>
    /// NotSet is the default until a method is chosen.
    /// </summary>
    public enum MigrationMethod
    {
        NotSet,

        /// <summary>
        /// Nav folder move sync root to new sync root move method is nav folder --> new sync root
        /// </summary>
        Move,

        /// <summary>
        /// Content copy old sync root to new sync root copy method is new sync root &lt;--&gt; nav folder
        /// </summary>
        Copy
    }
}
