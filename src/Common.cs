using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace NormeFen
{
    public static class AppInfo
    {
        public const string Version = "3.0.0";
    }

    public static class Hex
    {
        /// <summary>Hexadécimal en minuscules : les identifiants de règle n'acceptent que cette forme.</summary>
        public static string Of(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>JSON des classes [DataContract], sur une seule ligne (le journal en range une par ligne).</summary>
    public static class Json
    {
        public static string Serialize(object value)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Les sauts de ligne des chaînes sont échappés (\n) : le texte n'en contient aucun.
                new DataContractJsonSerializer(value.GetType()).WriteObject(ms, value);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static T Deserialize<T>(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }
    }
}
