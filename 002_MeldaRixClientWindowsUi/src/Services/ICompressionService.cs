/*
 * Produces a compressed stream of logs, optionally including the database, and deletes the
 * compressed file.
 */
using System.IO;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public interface ICompressionService
    {
        Task<Stream> GetCompressedLogs(bool includeDatabse);

        Task DeleteCompressedFile();
    }
}
