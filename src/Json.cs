/*
 * Provides forgiving JSON helpers over Newtonsoft.Json: parsers that return null instead of
 * throwing on blank or malformed input, typed getters that return null when a key is missing or of
 * the wrong kind, and setters that add only non-null or non-empty strings. JsonConcealer is a
 * JsonTextWriter whose value writes all emit the value's JSON token type name in place of the
 * value, so serialized output keeps its keys and shape but hides content.
 */
using System.IO;
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	public static class Json
	{
		/// <summary>
		/// Shared load settings: comments in the input are skipped and no line positions are
		/// recorded on tokens.
		/// </summary>
		public static readonly JsonLoadSettings JsonLoadSettings = new JsonLoadSettings
		{
			CommentHandling = CommentHandling.Ignore,
			LineInfoHandling = LineInfoHandling.Ignore,
		};

		public static JObject TryParse(string text)
		{
			try
			{
				// Null, empty or whitespace text skips parsing and falls through to null;
				// malformed JSON, or a root that is not an object, also ends as null through the
				// caught JsonException.
				if (!string.IsNullOrWhiteSpace(text))
				{
					return JObject.Parse(text, JsonLoadSettings);
				}
			}
			catch (JsonException) { }

			return null;
		}

		public static JObject TryParseFromJavaScript(byte[] bytes)
		{
			if (bytes == null)
			{
				return null;
			}

			// Cuts out the span from the first '{' to the last '}' so surrounding script text is
			// dropped; for the bytes a={"k":1}; start is 2 and end is 8, giving a 7-byte slice.
			var start = Array.IndexOf(bytes, (byte)123/*{*/);
			if (start < 0)
			{
				return null;
			}

			var end = Array.LastIndexOf(bytes, (byte)125/*}*/);
			// A last '}' at or before the first '{' means there is no object to parse.
			if (end <= start)
			{
				return null;
			}

			return ParseBytes(bytes, start, end - start + 1);
		}

		public static JObject TryParse(byte[] bytes)
		{
			// Parses the whole array; null input yields null, and undecodable or malformed bytes
			// yield null through ParseBytes.
			return bytes != null ? ParseBytes(bytes, 0, bytes.Length) : null;
		}

		public static JArray TryParseArray(string text)
		{
			try
			{
				// Same rules as the object TryParse, except that the root must be an array.
				if (!string.IsNullOrWhiteSpace(text))
				{
					return JArray.Parse(text, JsonLoadSettings);
				}
			}
			catch (JsonException) { }

			return null;
		}

		public static int? GetInt(this JObject json, string key)
		{
			// The value's text is parsed, so the JSON string "42" gives 42 just as the number 42
			// does; missing keys, objects, arrays, fractions and numbers beyond int range give
			// null.
			return int.TryParse((json?[key] as JValue)?.ToString(), out var value) ? new int?(value) : null;
		}

		public static uint? GetUint(this JObject json, string key)
		{
			return uint.TryParse((json?[key] as JValue)?.ToString(), out var value) ? new uint?(value) : null;
		}

		public static long? GetLong(this JObject json, string key)
		{
			return long.TryParse((json?[key] as JValue)?.ToString(), out var value) ? new long?(value) : null;
		}

		public static bool? GetBool(this JObject json, string key)
		{
			// Unlike the numeric getters, only a real JSON boolean counts; the string "true" gives
			// null.
			return (json?[key] is JValue value && value.Type == JTokenType.Boolean) ? (bool?)value : null;
		}

		public static TimeSpan? GetTimeSpan(this JObject json, string key)
		{
			// Goes through GetString, so "01:30:00" gives 90 minutes and text TimeSpan cannot
			// parse gives null.
			return TimeSpan.TryParse(GetString(json, key), out var timeSpan) ? new TimeSpan?(timeSpan) : null;
		}

		public static DateTimeOffset? GetDateTimeOffset(this JObject json, string key)
		{
			// Requires a non-null json; a value comes back only when the token was already read as
			// a Date, so a date left as a plain string gives null.
			return (json[key] is JValue value && value.Type == JTokenType.Date) ? new DateTimeOffset?((DateTimeOffset)value) : null;
		}

		public static void AddNonNullString(this JObject json, string key, string value)
		{
			// A null value leaves any existing entry untouched instead of writing a JSON null.
			if (value != null)
			{
				json[key] = value;
			}
		}

		public static void AddNonEmptyString(this JObject json, string key, string value)
		{
			// Also skips the empty string, which AddNonNullString would store.
			if (!string.IsNullOrEmpty(value))
			{
				json[key] = value;
			}
		}

		public static string GetString(this JObject json, string name, string defaultValue = null)
		{
			// Numbers and booleans come back in their text form; objects, arrays and missing keys
			// fall back to defaultValue.
			return (json?[name] as JValue)?.ToString() ?? defaultValue;
		}

		public static IEnumerable<J> GetArray<J>(this JObject json, string key) where J : JToken
		{
			// Missing keys and non-array values give an empty sequence, and Children<J> drops
			// elements that are not of type J.
			return (json?[key] as JArray)?.Children<J>() ?? Enumerable.Empty<J>();
		}

		private static JObject ParseBytes(byte[] bytes, int start, int count)
		{
			if (bytes != null)
			{
				try
				{
					// The stream reads the caller's slice in place; StreamReader honours a
					// byte-order mark and otherwise decodes UTF-8.
					using (var memoryStream = new MemoryStream(bytes, start, count))
					using (var streamReader = new StreamReader(memoryStream))
					using (var jsonReader = new JsonTextReader(streamReader))
					{
						return JObject.Load(jsonReader, JsonLoadSettings);
					}
				}
				catch (JsonException) { }
				catch (EncoderFallbackException) { }
			}

			return null;
		}
	}

	public class JsonConcealer : JsonTextWriter
	{
		public JsonConcealer(TextWriter textWriter) : base(textWriter)
		{
		}

		/// <summary>
		/// Every WriteValue overload funnels into WriteValueType, so no value of any type reaches
		/// the output in its own form.
		/// </summary>
		public override void WriteValue(object value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(bool value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(bool? value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(byte value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(byte? value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(byte[] value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(char value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(char? value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(DateTime value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(DateTime? value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(DateTimeOffset value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(DateTimeOffset? value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(decimal value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(decimal? value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(double value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(double? value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(float value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(float? value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(Guid value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(Guid? value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(int value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(int? value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(long value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(long? value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(sbyte value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(sbyte? value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(short value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(short? value)
		{
			WriteValueType(value);
		}

		/// <summary>
		/// Strings are concealed too and come out as "String".
		/// </summary>
		public override void WriteValue(string value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(TimeSpan value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(TimeSpan? value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(uint value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(uint? value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(ulong value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(ulong? value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(Uri value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(ushort value)
		{
			WriteValueType(value);
		}

		public override void WriteValue(ushort? value)
		{
			WriteValueType(value);
		}

		private void WriteValueType(object value)
		{
			// Null stays a JSON null, so missing values remain visible as null in the concealed
			// output.
			if (value == null)
			{
				base.WriteNull();
				return;
			}

			// The value is converted to a token only to learn its type, e.g. 42 writes "Integer",
			// "abc" writes "String", a DateTime writes "Date" and a byte array writes "Bytes".
			var jToken = JToken.FromObject(value);
			// Calling the base string overload is required: the overridden one would conceal the
			// type name again and recurse without end.
			base.WriteValue(jToken.Type.ToString());
		}
	}
}
