/*
 * Exception raised for an unhandled application crash whose text form appends every entry of its
 * Data dictionary after the normal exception text, so context a catcher stores in Data appears
 * wherever ToString is logged.
 */
namespace MeldaRix.Client.Windows.Ui.Services.AppCrash
{
    using System;
    using System.Runtime.Serialization;
    using System.Text;

    [Serializable]
    public class UnhandledAppCrashException : Exception
    {
        public UnhandledAppCrashException() : base("Unhandled crash")
        {
        }

        /// <summary>
        /// The message becomes "Unhandled crash because of " followed by the given text.
        /// </summary>
        public UnhandledAppCrashException(string exceptionNameOrCode) : base("Unhandled crash because of " + exceptionNameOrCode)
        {
        }

        /// <summary>
        /// Needed for the Serializable attribute so the exception can be rebuilt from serialized
        /// data.
        /// </summary>
        protected UnhandledAppCrashException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public override string ToString()
        {
            return base.ToString() + " \n " + this.GetDataAsText();
        }

        private string GetDataAsText()
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (var key in this.Data.Keys)
            {
                // Each entry renders as "key : ", a newline, the value and a newline; with empty
                // Data nothing is appended after the separator.
                stringBuilder.Append($"{key} : \n{this.Data[key]}\n");
            }

            return stringBuilder.ToString();
        }
    }
}
