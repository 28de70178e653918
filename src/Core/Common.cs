/*
 * Shared helpers: XML text to and from any type through XmlSerializer, a generic wrapper around
 * that, Base64 encoding of text, and one cache for the whole process. The enums name the events
 * and the supplier source.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Core
{
    public enum EventType
    {
        Search,
        PriceRQRS,
        CheckRates,
        Book,
        Cancel
    }

    public enum HotelSource
    {
        /// <summary>
        /// Set explicitly to 1, so an unset int field, which is 0, never reads as this source.
        /// </summary>
        HotelBeds = 1
    }

    public static class Common
    {
        /// <summary>XML text of obj; a StringWriter gives the utf-16 declaration.</summary>
        public static string Serialize<T>(T obj)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, obj);
                return writer.ToString();
            }
        }

        public static T Deserialize<T>(string xml)
        {
            // The text must be a whole XML document whose root matches T's XML root name.
            // Otherwise XmlSerializer throws InvalidOperationException.
            using (StringReader reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }

    public class SerializeDeserialize<T>
    {
        public T DeserializeData(string xml)
        {
            return Common.Deserialize<T>(xml);
        }
    }

    public static class EncryptDecryptData
    {
        /// <summary>Reversible text encoding (Base64 of UTF-8), so the value travels inside RoomTypeCode.</summary>
        public static string Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
    }

    /// <summary>In-process cache shared by all callers.</summary>
    public class WCFCache
    {
        /// <summary>
        /// A single instance, created once and shared by every caller in the process.
        /// </summary>
        public static WCFCache Current { get; } = new WCFCache();

        readonly ConcurrentDictionary<string, object> items = new ConcurrentDictionary<string, object>();

        public object this[string key]
        {
            // A missing key reads as null instead of throwing. Setting a key replaces any earlier
            // value, and nothing is ever removed or expired.
            get { return items.TryGetValue(key, out object value) ? value : null; }
            set { items[key] = value; }
        }
    }
}
