/*
 * Outcome of a share operation: an error category plus an optional exception. It offers ready-made
 * Success and Cancelled values and a factory for unknown errors. ToDisplayString picks user-facing
 * text. The unsupported-file-type cases use fixed resource strings. Delete, modify and all other
 * failures use the server's OData message when the exception is an ODataException carrying one,
 * and a matching generic resource string otherwise.
 */
using System;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Services.Share;

public struct ShareResult
{
    public static readonly ShareResult Success = new(ShareErrorType.None, null);
    public static readonly ShareResult Cancelled = new(ShareErrorType.Cancelled, null);
    public static ShareResult UnknownError(Exception ex) => new(ShareErrorType.Unknown, ex);
    public ShareErrorType ErrorType { get; }
    public Exception Exception { get; }
    /// <summary>
    /// This is null when there is no exception or when it is not an ODataException.
    /// </summary>
    public ODataException PlatformException => Exception as ODataException;
    /// <summary>
    /// Only None counts as success, so Cancelled reports IsSuccess as false.
    /// </summary>
    public bool IsSuccess => ErrorType == ShareErrorType.None;

    public ShareResult(ShareErrorType errorType, Exception exception)
    {
        ErrorType = errorType;
        Exception = exception;
    }

    public override string ToString() => $"{nameof(ShareResult)} Type: {ErrorType} Exception: {Exception}";

    public string ToDisplayString()
    {
        // Cancelled has no arm of its own and falls to the default arm. With its null exception,
        // that arm yields the generic link error text.
        return ErrorType switch
        {
            ShareErrorType.None => string.Empty,
            ShareErrorType.UnsupportedFileTypesForViewOnly => AppResources.GetALink_Error_UnsupportedFileTypesForViewOnly,
            ShareErrorType.UnsupportedFileTypesForEdit => AppResources.GetALink_Error_UnsupportedFileTypesForEdit,
            ShareErrorType.DeleteFailed => PlatformException?.ODataExceptionMessage?.Message ?? AppResources.Share_Error_Delete,
            ShareErrorType.ModifyFailed => PlatformException?.ODataExceptionMessage?.Message ?? AppResources.Share_Error_Modify_Generic,
            _ => PlatformException?.ODataExceptionMessage?.Message ?? AppResources.GetALink_Error_Generic
        };
    }
}
