/*
 * Contract for a patch that can report an available update, download its zip and unpack it.
 */
using System.Threading.Tasks;

namespace settlers_installer.shared.download
{
    public interface IDownloadable
    {
        string Name { get; }
        string RemoteVersion { get; }
        bool HasUpdateAvailable();
        bool IsZipAvailable();
        Task DownloadFile();
        Task<bool> ExtractFile();
    }
}
