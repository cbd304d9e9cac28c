/*
 * Helpers for the WebSocketSharp HTTP listener: they write UTF-8 text or indented JSON to a
 * response, parse query strings, read a request body, list ParameterKeys constant names and turn a
 * Parameter list into a dictionary. WriteJson sets the content type, serializes and hands off to
 * WriteUTF8, which logs the text, then writes and flushes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Zaltavex.ChipDna;
using WebSocketSharp.Net;
using Log = log4net.ILog;
using System.IO;
using System.Collections.Specialized;
using System.Web;

namespace TORMEVEL
{
    public static class Helpers
    {
        static readonly Log Log = log4net.LogManager.GetLogger(typeof(Helpers));

        public static async Task WriteUTF8(this HttpListenerResponse res, string text)
        {
            Log.Debug("<-- " + text);
            res.ContentEncoding = Encoding.UTF8;
            byte[] buffer = Encoding.UTF8.GetBytes(text);
            await res.OutputStream.WriteAsync(buffer, 0, buffer.Length);
            await res.OutputStream.FlushAsync();
        }

        public static async Task<int> WriteJson(this HttpListenerResponse res, dynamic obj)
        {
            res.ContentType = "application/json";
            // Any serialization or write exception is logged and swallowed, so the caller always
            // gets 0 and cannot tell whether the write failed.
            try { await res.WriteUTF8(JsonConvert.SerializeObject((object)obj, Newtonsoft.Json.Formatting.Indented)); } catch (Exception E) { Log.Error("Could not write UTF-8 message to OutputStream! Exception: " + E); }
            return 0;
        }

        public static NameValueCollection ParseQueryString(string queryString)
        {
            NameValueCollection nvc = new NameValueCollection();
            string[] pairs = queryString.Split('&');
            foreach (string qp in pairs)
            {
                // Pieces without '=' are skipped, and only the text between the first and second
                // '=' is kept, so "a=b=c" yields a="b".
                string[] keyValuePair = qp.Split('=');
                if (keyValuePair.Length > 1)
                {
                    // Trimming '?' lets a raw "?key=v" query work; keys are not URL-decoded, and a
                    // repeated key adds a second value.
                    string key = keyValuePair[0].Trim(new char[] { '?', ' ' });
                    string value = keyValuePair[1].Trim();

                    nvc.Add(key, HttpUtility.UrlDecode(value));
                }
            }
            return nvc;
        }

        public static List<string> GetParameterKeys()
        {
            // IsLiteral without IsInitOnly keeps only const fields and drops static readonly ones;
            // FlattenHierarchy also takes constants from base types.
            return typeof(ParameterKeys).GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).Where(fi => fi.IsLiteral && !fi.IsInitOnly).Select(i => i.Name).ToList();
        }

        public static Dictionary<string, string> ListToObject(List<Parameter> list)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            foreach (Parameter parameter in list)
            {
                // Add throws on a duplicate key, so the list's keys must be unique.
                parameters.Add(parameter.Key, parameter.Value);
            }

            return parameters;
        }

        public static string GetRequestPostData(HttpListenerRequest request)
        {
            if (!request.HasEntityBody)
            {
                // A missing body gives null rather than an empty string.
                return null;
            }
            // Disposing the reader also disposes the request's input stream, so the body can only
            // be read once.
            using (Stream body = request.InputStream) // here we have data
            {
                using (var reader = new StreamReader(body, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
