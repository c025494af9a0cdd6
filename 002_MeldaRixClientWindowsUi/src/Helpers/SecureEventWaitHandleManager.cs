using System;
using System.Threading;
using MeldaRix.Api.Client.Logging;
using System.Security.AccessControl;
using System.Security.Principal;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// Secure manager for event wait handles.
    /// </summary>
    /// <remarks>
    /// Ensures that the credentials and access rules established for the wait handle are robust.
    /// </remarks>
    public class SecureEventWaitHandleManager : ISecureEventWaitHandleManager
    {
        #region Logging
        private static readonly string LogTag = "[SecureEventWaitHandleManager]";
        #endregion

        private readonly ILogger logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="SecureEventWaitHandleManager"/> class.
        /// </summary>
        /// <param name="logger">The <see cref="ILogger"/> for the manager.</param>
        public SecureEventWaitHandleManager(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Attempts to open an existing named `EventWaitHandle` in a secure way (Domain/Everyone privilege). 
        /// </summary>
        /// <param name="name">The name of the `EventWaitHandle`.</param>
        /// <returns>The `SecureEventWaitHandle` instance if successful, or an empty instance otherwise.</returns>
        public SecureEventWaitHandle Open(string name)
        {
            // An empty name is rejected up front, because a named event is needed to reach the
            // same handle from another process.
            if (string.IsNullOrEmpty(name))
            {
                this.logger.Error("Invalid event wait handle name.");
                throw new ArgumentException("Value cannot be null or empty.", nameof(name));
            }

            EventWaitHandle ewh = null;
            
            try
            {
                // Only Synchronize and Modify are requested, which is enough to wait, set and
                // reset. These match the rights Create grants to everyone, so other accounts can
                // open the event.
                ewh = EventWaitHandle.OpenExisting(name, EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                this.logger.Trace(LogTag + " Open: Unable to find the EventWaitHandle named: " + name);
            }
            catch (UnauthorizedAccessException)
            {
                this.logger.Trace(LogTag + " Open: Unable to open the EventWaitHandle named: " + name);
            }

            // A missing or inaccessible event does not throw to the caller. The caller gets a
            // wrapper whose IsAvailable is false. Exceptions other than the two caught above
            // propagate.
            var secureEwh = new SecureEventWaitHandle(ewh, this.logger);
            return secureEwh;
        }

        /// <summary>
        /// Attempts to create a new named `EventWaitHandle` in a secure way (Domain/Everyone privilege). 
        /// Will attempt to open an existing `EventWaitHandle` if unable to create a new instance.
        /// </summary>
        /// <param name="mode">A value indicating whether resetting the <see cref="EventWaitHandle"/> happens automatically after a thread is released (<see cref="EventResetMode.AutoReset"/>) or manually (<see cref="EventResetMode.ManualReset"/>).</param>
        /// <param name="name">The name of the <see cref="EventWaitHandle"/>.</param>
        /// <param name="openExisting">When `true` will attempt to open an existing `EventWaitHandle` if unable to create a new instance.</param>
        /// <returns>The `SecureEventWaitHandle` instance if successful, or an empty instance otherwise.</returns>
        public SecureEventWaitHandle Create(EventResetMode mode, string name, bool openExisting = true)
        {
            if (string.IsNullOrEmpty(name))
            {
                this.logger.Error("Invalid event wait handle name.");
                throw new ArgumentException("Value cannot be null or empty.", nameof(name));
            }

            // WorldSid (Everyone) is granted wait, set and reset rights so that processes running
            // under other accounts can open the event.
            var accessRule = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, AccessControlType.Allow);
            var security = new EventWaitHandleSecurity();
            security.AddAccessRule(accessRule);
            EventWaitHandle ewh = null;

            try
            {
                bool granted;
                
                // The event starts nonsignaled. If an event with this name already exists, it is
                // opened instead and the security argument does not apply. The created flag is
                // discarded, so callers cannot tell whether the event was created or opened.
                ewh = new EventWaitHandle(
                    false,
                    mode,
                    name,
                    out granted,
                    security);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                this.logger.Trace(LogTag + " Create: Unable to create the EventWaitHandle named: " + name);
            }
            catch (UnauthorizedAccessException)
            {
                // This is raised when an existing event of this name refuses the access requested
                // by the constructor. Opening it with the narrower rights may still succeed.
                this.logger.Trace(LogTag + " Create: Unable to access the EventWaitHandle named: " + name);

                if (openExisting)
                {
                    try
                    {
                        // Any failure here leaves the handle null, and the caller then receives an
                        // unavailable wrapper.
                        ewh = EventWaitHandle.OpenExisting(name, EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify);
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
            
            var secureEwh = new SecureEventWaitHandle(ewh, this.logger);
            return secureEwh;
        }
    }
}
