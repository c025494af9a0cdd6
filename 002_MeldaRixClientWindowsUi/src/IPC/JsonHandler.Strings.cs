using System;

namespace MeldaRix.Client.Windows.Ui.IPC
{
    partial class JsonHandler
    {
        /// <summary>
        /// A missing key or a null value returns false with a null value. A value that is not a
        /// string throws and is logged, and also returns false.
        /// </summary>
        bool TryGetString(string key, out string value)
        {
            value = null;
            try
            {
                value = (string)jsonObject[key];
            }
            catch (Exception e)
            {
                logger.Trace(e, LogTag + " TryGetString: Error retrieving '" + key + "' from Json object.");
                return false;
            }
            return value != null;
        }
    }
}
