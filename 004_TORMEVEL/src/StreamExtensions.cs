/*
 * Reads a whole stream as text, returned raw or parsed from JSON into a dynamic ExpandoObject;
 * disposing the reader also closes the stream.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Dynamic;
using System.IO;
using System.Threading.Tasks;

namespace TORMEVEL {
	internal static class StreamExtensions {
		/// <summary>
		/// Shared across calls; turns nested JSON objects into nested ExpandoObjects.
		/// </summary>
		private static readonly ExpandoObjectConverter _expandoObjectConverter = new ExpandoObjectConverter();

		public static async Task<ExpandoObject> ReadJsonAsExpandoObject(this Stream stream) {
			using (var streamReader = new StreamReader(stream)) {
				return JsonConvert.DeserializeObject<ExpandoObject>(await streamReader.ReadToEndAsync(), _expandoObjectConverter);
			}
		}

		public static async Task<string> ReadToEndAsync(this Stream stream) {
			using (var streamReader = new StreamReader(stream)) {
				return await streamReader.ReadToEndAsync();
			}
		}
	}
}
