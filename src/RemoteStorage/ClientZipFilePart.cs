/*
 * Describes one client archive part: its file name, the hash string that verification compares
 * against, and a link.
 */
using System.Runtime.Serialization;

namespace AionClientManager.RemoteStorage
{
    [DataContract] 
    class ClientZipFilePart
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string Control { get; set; }
        [DataMember] public string Link { get; set; }
    }
}
