/*
 * Bridges scripts run by the MoonSharp Lua interpreter to .NET, giving them a logger object and a
 * JSON encoder/decoder. LuaLogger sends each call to the static Brain.DebugOutput callback, so
 * logging does nothing until that callback is set. Cjson turns JSON text into MoonSharp values by
 * walking Newtonsoft.Json tokens recursively: arrays become 1-based tables and objects become
 * keyed tables. It also turns Lua values back into JSON tokens, deciding for each table whether it
 * is an array or an object. Each Cjson is bound to one Script, and every table it creates belongs
 * to that script.
 */
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MoonSharp.Interpreter;
using System;
using TalroNix.OnePassword.UI;
using TalroNix.OnePassword.Borrowed;

namespace TalroNix.OnePassword.Brains
{
  public partial class Brain
  {
    #region Lua Transition

    /// <summary>
    /// Exposed to Lua through MoonSharpUserData. Each method formats the message with the value's
    /// default string form and hands it to DebugOutput through a null-conditional call, so output
    /// is silently dropped while no callback is attached.
    /// </summary>
    [MoonSharpUserData]
    private class LuaLogger
    {
      /// <summary>
      /// Logs the arguments but creates nothing: it returns this same instance, so every logger a
      /// script asks for is one shared object.
      /// </summary>
      public LuaLogger New(string x, bool b)
      {
        DebugOutput?.Invoke($"BRAIN Logger.New({x}, {b})");
        return this;
      }

      public void Info(DynValue message)
      {
        DebugOutput?.Invoke($"BRAIN INFO: {message}");
      }

      public void Secret(DynValue message)
      {
        // Secret messages go to the same debug output as the others, with the value masked.
        DebugOutput?.Invoke("BRAIN SECRET: ********");
      }

      public void Debug(DynValue message)
      {
        DebugOutput?.Invoke($"BRAIN DEBUG: {message}");
      }
    }

    /// <summary>
    /// Lua-facing JSON codec. The Script passed in is needed because MoonSharp tables must be
    /// created against the script that will use them.
    /// </summary>
    [MoonSharpUserData]
    private class Cjson
    {
      private readonly Script Script;

      public Cjson(Script script)
      {
        Script = script;
      }

      /// <summary>
      /// Formatting.None gives compact output with no whitespace, so a Lua table {1, 2} encodes as
      /// "[1,2]". Unsupported Lua types make ToJson throw NotSupportedException.
      /// </summary>
      public string Encode(DynValue value)
      {
        return ToJson(value).ToString(Newtonsoft.Json.Formatting.None);
      }

      /// <summary>
      ///   Decodes a serialized JSON value.
      /// </summary>
      public DynValue Decode(string text)
      {
        var token = Newtonsoft.Json.Linq.Json.TryParse(text);

        return ToDynValue(token);
      }

      /// <summary>
      /// Arrays and objects are checked before the scalar switch so they reach the overloads that
      /// build tables. A null token (nothing parsed) maps to Lua nil.
      /// </summary>
      private DynValue ToDynValue(Newtonsoft.Json.Linq.JToken token)
      {
        if (token == null)
        {
          return DynValue.Nil;
        }

        var asArray = token as Newtonsoft.Json.Linq.JArray;

        if (asArray != null)
        {
          return ToDynValue(asArray);
        }

        var asObject = token as Newtonsoft.Json.Linq.JObject;

        if (asObject != null)
        {
          return ToDynValue(asObject);
        }

        switch (token.Type)
        {
          case Newtonsoft.Json.Linq.JTokenType.Boolean:
            return DynValue.NewBoolean((bool)token);

          case Newtonsoft.Json.Linq.JTokenType.Float:
          // Integers and floats both become doubles, because MoonSharp numbers are double-based.
          case Newtonsoft.Json.Linq.JTokenType.Integer:
            return DynValue.NewNumber((double)token);

          // Any other token type is converted through its string cast.
          default:
            return DynValue.NewString((string)token);
        }
      }

      private DynValue ToDynValue(Newtonsoft.Json.Linq.JArray jArray)
      {
        if (jArray == null)
        {
          return DynValue.Nil;
        }

        var items = new Table(Script);
        for (var i = 0; i < jArray.Count; i++)
        {
          // Lua sequences start at 1, so JSON index i is stored at key i + 1: ["a","b"] becomes
          // {[1]="a", [2]="b"}.
          items[i + 1] = ToDynValue(jArray[i]);
        }

        return DynValue.NewTable(items);
      }

      private DynValue ToDynValue(Newtonsoft.Json.Linq.JObject jObject)
      {
        if (jObject == null)
        {
          return DynValue.Nil;
        }

        var items = new Table(Script);

        foreach (var property in jObject)
        {
          // Each property value is converted recursively, so nested objects and arrays become
          // nested tables.
          items[property.Key] = ToDynValue(property.Value);
        }

        return DynValue.NewTable(items);
      }

      private Newtonsoft.Json.Linq.JToken ToJson(DynValue value)
      {
        switch (value.Type)
        {
          case DataType.Nil:
            return Newtonsoft.Json.Linq.JValue.CreateNull();

          // Void is MoonSharp's "no value" result, which is written as an undefined token rather
          // than null.
          case DataType.Void:
            return Newtonsoft.Json.Linq.JValue.CreateUndefined();

          case DataType.Boolean:
            return new Newtonsoft.Json.Linq.JValue(value.CastToBool());

          case DataType.Number:
            return new Newtonsoft.Json.Linq.JValue(value.CastToNumber());

          case DataType.String:
            return new Newtonsoft.Json.Linq.JValue(value.CastToString());

          case DataType.Table:
            // A table is tried as an array only when its Length is positive. A table with only
            // string keys has Length 0 and becomes an object.
            var asArray = value.Table.Length > 0;

            if (asArray)
            {
              // Checks every index from 1 to Length. Any entry that Get returns as null switches
              // the table to object output.
              for (var i = 1; i <= value.Table.Length; i++)
              {
                if (value.Table.Get(i) == null)
                {
                  asArray = false;
                  break;
                }
              }
            }

            if (asArray)
            {
              var jArray = new Newtonsoft.Json.Linq.JArray();

              for (var i = 0; i < value.Table.Length; i++)
              {
                // Table entries 1..Length are written to JSON positions 0..Length-1, so {10, 20}
                // becomes [10,20].
                jArray.Add(ToJson(value.Table.Get(i + 1)));
              }

              return jArray;
            }
            else
            {
              var jObject = new Newtonsoft.Json.Linq.JObject();

              foreach (var pair in value.Table.Pairs)
              {
                // Keys are turned into strings, with any surrounding quotes trimmed off, so a
                // numeric key 2 becomes the property name "2".
                jObject[pair.Key.CastToString().Trim('"')] = ToJson(pair.Value);
              }

              return jObject;
            }


          // Reached for functions, userdata, coroutines and any other type that has no JSON form.
          default:
            throw new NotSupportedException($"LUA type {value.Type} is not supported.");
        }
      }
    }

    #endregion
  }
}
