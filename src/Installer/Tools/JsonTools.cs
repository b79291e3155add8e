/*
 * Reads one object of type T from a JSON stream with DataContractJsonSerializer.
 */
using System.IO;
using System.Runtime.Serialization.Json;

namespace RangerInstaller.Installer.Tools
{
    public static class JsonTools
    {
        public static T ReadFromStream<T>(Stream stream)
        {
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
    }
}
