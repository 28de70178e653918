/*
 * Keeps supplier messages and logs as files under the folder named by the LogFolder app setting,
 * which is read again on every access. Messages are saved and read back by key as key.xml, and a
 * key may include subfolders. Each log call appends one tab-separated line to Audit.log,
 * Booking.log or BookingDetail.log, starting with the local time in sortable form, and a single
 * lock serialises those appends. CopyLogsByTraceId later gathers every saved file whose name
 * contains a trace id into Bookings/<fileBookingId>.
 */
using System;
using System.Configuration;
using System.IO;
using System.Xml.Linq;

namespace Core
{
    /// <summary>
    /// Saved supplier messages and logs, as files under the folder of the LogFolder setting.
    /// </summary>
    public static class Audit
    {
        /// <summary>
        /// One lock covers all three log files, so lines appended by concurrent calls in this
        /// process are never interleaved within a file.
        /// </summary>
        static readonly object logLock = new object();

        static string Folder
        {
            // The value is read from configuration on each use. A missing setting gives null here,
            // and Path.Combine then throws ArgumentNullException.
            get { return ConfigurationManager.AppSettings["LogFolder"]; }
        }

        static string XmlPath(string key)
        {
            return Path.Combine(Folder, key + ".xml");
        }

        public static void SaveXml(string key, string xml)
        {
            string path = XmlPath(key);
            // Creates the key's subfolders, if it has any, before writing. The write replaces any
            // earlier file saved under the same key.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, xml);
        }

        /// <summary>The saved text of key, or "" when nothing is saved.</summary>
        public static string FetchHotelXml(string key)
        {
            return IsExist(key) ? File.ReadAllText(XmlPath(key)) : string.Empty;
        }

        public static bool IsExist(string key)
        {
            return File.Exists(XmlPath(key));
        }

        public static void Add(string traceId, string eventType, string message, string detail, string supplier, bool success, string request, string response, int supplierCount = 0, int parseCount = 0)
        {
            // Example: supplierCount 12 and parseCount 10 give the field "hotels 12, parsed 10".
            // The request and response text follow as the last two fields of the line.
            Append("Audit.log", traceId, eventType, supplier, success ? "success" : "failure", message,
                "hotels " + supplierCount + ", parsed " + parseCount, detail, request, response);
        }

        public static void HotelBookingLog(string traceId, string eventType, string message, string detail, string supplier, bool success)
        {
            Append("Booking.log", traceId, eventType, supplier, success ? "success" : "failure", message, detail);
        }

        public static void InsertBookingDetail(string fileBookingId, string traceId, string supplier, string userName, string status, string supplierRequest, string supplierResponse, string bookRequest, string bookResponse, string source)
        {
            Append("BookingDetail.log", fileBookingId, traceId, supplier, userName, status, source, supplierRequest, supplierResponse, bookRequest, bookResponse);
        }

        /// <summary>Copies the files saved under folder prefix for traceId to Bookings/fileBookingId.</summary>
        public static void CopyLogsByTraceId(string traceId, string fileBookingId, string prefix)
        {
            string source = Path.Combine(Folder, prefix);
            if (!Directory.Exists(source))
                return;
            // Files are matched by a name that contains the trace id, searching every subfolder of
            // prefix. Each copy keeps its path relative to prefix under the target folder, and an
            // existing copy is overwritten.
            foreach (string file in Directory.GetFiles(source, "*" + traceId + "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(Folder, "Bookings", fileBookingId, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        public static string SerializeError(string message, string traceId)
        {
            // A null trace id gives an empty TraceId attribute. The message becomes the element's
            // text, escaped by XElement, so "a<b" is written as "a&lt;b".
            return new XElement("Error", new XAttribute("TraceId", traceId ?? string.Empty), message).ToString();
        }

        static void Append(string log, params string[] fields)
        {
            // The timestamp is taken before the lock is entered, so when several callers wait,
            // lines can land in the file slightly out of time order.
            string line = DateTime.Now.ToString("s") + "\t" + string.Join("\t", fields) + Environment.NewLine;
            lock (logLock)
            {
                // The folder is created on every append, so logging works even before any message
                // has been saved.
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, log), line);
            }
        }
    }
}
