/*
 * Classifies exceptions so callers can spot view-only sharing refusals and unsupported upload
 * formats; a null exception makes either check return false.
 */
using System.Runtime.InteropServices;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    public static class ExceptionExtensions
    {
        private const uint DV_E_FORMATETC = 0x80040064;

        public static bool IsViewOnlySharingException(this ODataException exception)
        {
            switch (exception?.ExceptionReason.Enum)
            {
                case ExceptionReason.UnsupportedVosFileType:
                case ExceptionReason.UnsupportedVosWithImgFileType:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The unchecked cast reinterprets the DV_E_FORMATETC bits, which lie above int.MaxValue,
        /// as the negative int that HResult holds.
        /// </summary>
        public static bool IsUnSupportedUploadFormatException(this COMException exception) => exception?.HResult == unchecked((int)DV_E_FORMATETC);
    }
}
