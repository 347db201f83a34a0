/*
 * A source of client archive parts: a list of part descriptors, then a response for each part.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace AionClientManager.RemoteStorage
{
    interface IRemoteStorageProvider
    {
        Task<ClientZipFilePart[]> GetClientZipFilePartDescriptors();
        Task<HttpResponseMessage> GetRemoteFile(ClientZipFilePart part);
    }
}
