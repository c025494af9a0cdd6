/*
 * Declares an install check, data clearing, and a read-only data path.
 */
namespace MeldaRix.Client.Windows.Ui.WebView2
{
    public interface IWebView2Service
    {
        bool IsInstalled();
        void ClearData();

        string DataPath { get; }
    }   
}
