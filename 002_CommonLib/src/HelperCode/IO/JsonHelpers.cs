/*
 * JSON helpers: schema validation of a JObject against a schema generated from a .NET type,
 * deserialization from a stream, and JSONP wrapping.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;

namespace CommonLib.HelperCode.IO
{
	public static class JsonHelpers
	{
		private static readonly JsonSchemaGenerator _jsonSchemaGenerator = new();
		/// <summary>
		/// One lock guards the shared schema generator, so concurrent callers generate and validate
		/// one at a time.
		/// </summary>
		private static readonly object ISVALIDSCHEMALOCK = new();

		public static bool IsValidSchema(JObject jObject, System.Type schemaType, out JsonSchema jsonSchema, out IList<string> errorMessages)
		{
			lock (ISVALIDSCHEMALOCK)
			{
				jsonSchema = _jsonSchemaGenerator.Generate(schemaType);
				return jObject.IsValid(jsonSchema, out errorMessages);
			}
		}

		/// <summary>
		/// Disposing the StreamReader also closes the passed stream.
		/// </summary>
		public static T CreateFromJsonStream<T>(this Stream stream)
		{
			using (var streamReader = new StreamReader(stream))
			{
				var jsonSerializer = new JsonSerializer();
				return (T)jsonSerializer.Deserialize(streamReader, typeof(T));
			}
		}

		/// <summary>
		/// Deserializes the JSON content of the stream into an object of type T.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="stream"></param>
		/// <returns></returns>
		public static T DeserializeJsonStream<T>(this Stream stream)
		{
			using (var streamReader = new StreamReader(stream))
			{
				return (T)new JsonSerializer().Deserialize(streamReader, typeof(T));
			}
		}

		/// <summary>
		/// Example: json "{}" with wrapName " cb " returns "cb({});". A null or empty wrapName, or
		/// one that trims to empty, returns json unchanged.
		/// </summary>
		public static string JsonpWrap(string json, string wrapName)
		{
			if (!string.IsNullOrEmpty(wrapName))
			{
				wrapName = wrapName.Trim();
			}

			if (!string.IsNullOrEmpty(wrapName))
			{
				return wrapName + "(" + json + ");";
			}
			return json;
		}
	}
}
