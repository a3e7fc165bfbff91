using System;
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword {

  /// <summary>
  /// Brain
  /// </summary>
  partial class Brain {
    /// <summary>
    /// LuaLogger allows C# to have similar functionality as the onepassword-extension-shared Logger library.
    /// </summary>
    [MoonSharpUserData]
    class LuaLogger {
      /// <summary>
      /// Logs the logger creation and returns this logger
      /// </summary>
      public LuaLogger New(string x, bool b) {
        // Both arguments are only logged, and the same instance is returned, so every Logger.New
        // call in the script shares this one logger.
        DebugOutput?.Invoke($"BRAIN Logger.New({x}, {b})");
        return this;
      }

      /// <summary>
      /// Prints an info message
      /// </summary>
      public void Info(DynValue message) {
        DebugOutput?.Invoke($"BRAIN INFO: {message}");
      }

      /// <summary>
      /// Notes that a secret was logged without printing it
      /// </summary>
      public void Secret(DynValue message) {
        // The message argument is never written out; only the fact that a secret was logged shows
        // up.
        DebugOutput?.Invoke("BRAIN SECRET: [redacted]");
      }

      /// <summary>
      /// Prints a debug message
      /// </summary>
      public void Debug(DynValue message) {
        DebugOutput?.Invoke($"BRAIN DEBUG: {message}");
      }
    }

    /// <summary>
    /// Cjson allows C# to have similar functionality as the onepassword-extension-shared Cjson library.
    /// </summary>
    [MoonSharpUserData]
    class Cjson {
      private readonly Script Script;

      public Cjson(Script script) {
        Script = script;
      }

      /// <summary>
      /// Converts a Lua Table into a JSON string
      /// </summary>
      public string Encode(DynValue value) => ToJson(value).ToString(Formatting.None);

      /// <summary>
      /// Converts a JSON string into a Lua Table
      /// </summary>
      public DynValue Decode(string text) => ToDynValue(Json.TryParse(text));


      private DynValue ToDynValue(JToken token) {
        // A null token, such as one from text that failed to parse, becomes Lua nil.
        if (token == null) return DynValue.Nil;

        // Arrays and objects are checked before the switch because they need a new table rather
        // than a scalar value.
        if (token is JArray jArray) return ToDynValue(jArray);
        if (token is JObject jObject) return ToDynValue(jObject);

        switch (token.Type) {
        case JTokenType.Boolean:
          return DynValue.NewBoolean((bool)token);
        case JTokenType.Integer:
        case JTokenType.Float:
          // Integers and floats both become Lua doubles, so integers beyond 2^53 lose precision.
          return DynValue.NewNumber((double)token);
        default:
          // Every other token type is read as a string.
          return DynValue.NewString((string)token);
        }
      }

      private DynValue ToDynValue(JArray jArray) {
        if (jArray == null) return DynValue.Nil;

        var table = new Table(Script);

        for (var i = 0; i < jArray.Count; i++) {
          // Lua arrays start at 1, so JSON index 0 is stored under key 1.
          table[i + 1] = ToDynValue(jArray[i]);
        }

        return DynValue.NewTable(table);
      }

      private DynValue ToDynValue(JObject jObject) {
        if (jObject == null) return DynValue.Nil;

        var table = new Table(Script);

        foreach (var pair in jObject) {
          table[pair.Key] = ToDynValue(pair.Value);
        }

        return DynValue.NewTable(table);
      }

      private JToken ToJson(DynValue value) {
        switch (value.Type) {
        case DataType.Nil:
          return JValue.CreateNull();
        case DataType.Void:
          return JValue.CreateUndefined();
        case DataType.Boolean:
          return new JValue(value.CastToBool());
        case DataType.Number:
          return new JValue((object)value.CastToNumber());
        case DataType.String:
          return new JValue(value.CastToString());
        case DataType.Table:
          // An empty table has Length 0 and is encoded as an object, so an empty Lua table always
          // becomes {} and never [].
          var isArray = value.Table.Length > 0;
          if (isArray) {
            for (var i = 1; i <= value.Table.Length; i++) {
              if (value.Table.Get(i) == null) {
                isArray = false;
                break;
              }
            }
          }

          if (isArray) {
            var jArray = new JArray();
            for (var i = 0; i < value.Table.Length; i++) {
              jArray.Add(ToJson(value.Table.Get(i + 1)));
            }

            return jArray;
          }
          else {
            var jObject = new JObject();

            foreach (var pair in value.Table.Pairs) {

              // Keys are cast to strings with surrounding quotes trimmed, so a numeric key such as
              // 2 becomes the property "2".
              jObject[pair.Key.CastToString().Trim('"')] = ToJson(pair.Value);
            }

            return jObject;
          }
        default:
          // Functions, userdata and other Lua types cannot be expressed as JSON and throw.
          throw new NotSupportedException($"LUA type {value.Type} is not supported.");
        }
      }
    }
  }
}
