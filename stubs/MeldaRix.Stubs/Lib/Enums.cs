// Stand-in for the product's shared client enums (MeldaRix.Client.Enums), which are not in this repo.
namespace MeldaRix.Client.Enums
{
    /// <summary>
    /// What a share or request window sends.
    /// </summary>
    public enum SendType
    {
        SendFile,
        SendFilesAndFolders,
        SendMixed,
        SendAndShare,
        EncryptedEmail,
        RequestItems,
        RetrieveItems
    }
}
