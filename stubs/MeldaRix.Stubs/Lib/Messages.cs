// Stand-in for the product's shared client messages (MeldaRix.Client.Messages), which is not in this repo.
using System;

namespace MeldaRix.Client.Messages
{
    public class SendLogsStartMessage
    {
    }

    public class SendLogsCompleteMessage
    {
    }

    public class CheckInCompleteMessage
    {
    }

    public class CheckOutCompleteMessage
    {
    }

    public class DiscardCheckOutCompleteMessage
    {
    }

    public class ConnectorAuthMessage
    {
    }

    public class OpenInWebMessage
    {
    }

    public class OpenLinkMessage
    {
    }

    public class RequestFileCompleteMessage
    {
    }

    public class SendItemsCompleteMessage
    {
    }

    public class SpaceFreedNotificationMessage
    {
    }

    public class StartWebPopAuthMessage
    {
    }

    public class ToggleFavoriteMessage
    {
    }

    public class UploadFileCompleteMessage
    {
    }
}
