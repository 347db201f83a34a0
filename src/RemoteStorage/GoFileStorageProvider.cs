/*
 * Fetches client archive parts over one shared HttpClient. The part list comes from the
 * ClientFilesUrl app setting as a JSON array of part descriptors, then each part's Link is
 * requested separately. Dispose releases the client, so no call may follow it.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Threading.Tasks;
using static AionCore.Serialization.Json;

namespace AionClientManager.RemoteStorage
{
    class GoFileStorageProvider : IRemoteStorageProvider, IDisposable
    {
        readonly HttpClient Client = new HttpClient();

        public async Task<ClientZipFilePart[]> GetClientZipFilePartDescriptors()
            => FromJson<ClientZipFilePart[]>(await Client.GetStringAsync(ConfigurationManager.AppSettings["ClientFilesUrl"]));

        // Only the headers are read here, so that the body streams through FileDownloader.
        public async Task<HttpResponseMessage> GetRemoteFile(ClientZipFilePart part)
        {
            var response = await Client.GetAsync(part.Link, HttpCompletionOption.ResponseHeadersRead);
            // A non-success status throws HttpRequestException here, so an error body is never
            // handed on as a part.
            response.EnsureSuccessStatusCode();
            return response;
        }

        public void Dispose() => Client.Dispose();
    }
}
