/*
 * Opens or creates named event wait handles, and by default Create opens an existing handle of the
 * same name.
 */
#region

using System.Threading;

#endregion

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public interface ISecureEventWaitHandleManager
    {
        SecureEventWaitHandle Open(string name);

        SecureEventWaitHandle Create(EventResetMode mode, string name, bool openExisting = true);
    }
}
