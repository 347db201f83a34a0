/*
 * Extension helpers that turn objects into JSON text and back with DataContractJsonSerializer,
 * going through a UTF-8 memory stream.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace AionCore.Serialization
{
    static class Json
    {
        public static string ToJson(this object value)
        {
            using (var stream = new MemoryStream())
            {
                // The value's runtime type picks the data contract, so members declared on a
                // derived type are written too.
                new DataContractJsonSerializer(value.GetType()).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T FromJson<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
    }
}
