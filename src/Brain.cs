/*
 * Runs bundled Lua scripts in a MoonSharp interpreter to turn collected page data and an item into
 * a JSON plan. The constructor builds a script with a fixed set of globals and helper callbacks,
 * and GetPlanJson feeds it input through globals before running the main chunk. Lua code reaches
 * further modules and data through require, loadClues and loadRecipes, all decoded by
 * Resources.Load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Platforms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    internal partial class Brain
    {
        public const string Version = "25";
        private readonly BrainActivity Activity;
        private readonly Script Script;
        private readonly DynValue MainModule;

        /// <summary>
        /// Shared by every Brain and by the nested LuaLogger; when null, all debug and print output
        /// is dropped.
        /// </summary>
        public static Action<string> DebugOutput { get; set; }

        public Brain(BrainActivity activity)
        {
            Activity = activity;
            // Only these core modules are loaded, so the IO and OS modules are not available to
            // the scripts.
            Script = new Script(CoreModules.GlobalConsts | CoreModules.TableIterators | CoreModules.Metatables
                | CoreModules.String | CoreModules.LoadMethods | CoreModules.Table | CoreModules.Basic
                | CoreModules.ErrorHandling | CoreModules.Math | CoreModules.Coroutine);
            Script.Globals["BRAIN_VERSION"] = "1.0";
            Script.Globals["BRAIN_BUILD_NUMBER"] = 1;
            Script.Globals["require"] = new Func<string, DynValue>(Require);
            Script.Globals["Logger"] = new LuaLogger();
            Script.Globals["cjson"] = new Cjson(Script);
            Script.Globals["__user_ptr"] = null;
            Script.Globals["allow_autosubmit"] = 1;

            // Session Type Constants.
            Script.Globals["SESSION_TYPE_FILL_LOGIN"] = 1;
            Script.Globals["SESSION_TYPE_FILL_IDENTITY"] = 2;
            Script.Globals["SESSION_TYPE_FILL_CREDIT_CARD"] = 3;
            Script.Globals["SESSION_TYPE_FILL_GEN_PASSWD"] = 4;
            Script.Globals["SESSION_TYPE_SAVE_LOGIN"] = 5;
            // Exposes the numeric value of the activity so the script can compare it with the
            // session constants above.
            Script.Globals["session_type"] = (int)activity;

            Script.Globals["loadRecipes"] = new Func<DynValue>(LoadRecipes);
            Script.Globals["loadClues"] = new Func<DynValue>(LoadClues);
            Script.Globals["resetRecipes"] = new Func<DynValue>(ResetRecipes);
            Script.Globals["resetClues"] = new Func<DynValue>(ResetClues);
            Script.Options.DebugPrint = (string s) => { DebugOutput?.Invoke("BRAIN PRINT: " + s); };
            // The Lua modules are absent from the tree (README): then there is no main module and no plan.
            MainModule = Resources.Lua == null ? null : Script.LoadString(Resources.Load("main"));
        }

        /// <summary>
        /// Runs before any instance constructor, so the LuaLogger and Cjson instances stored in
        /// globals are already registered as user data.
        /// </summary>
        static Brain()
        {
            UserData.RegisterType<LuaLogger>(InteropAccessMode.Default);
            UserData.RegisterType<Cjson>(InteropAccessMode.Default);

            // This setting is global, so it applies to every MoonSharp script in the process.
            Script.GlobalOptions.Platform = new LimitedPlatformAccessor();
        }

        public string GetPlanJson(string collectedJson, string itemJson)
        {
            if (MainModule == null)
                return null;
            try
            {
                // These globals are overwritten on each call, so calls on the same Brain must not
                // overlap.
                Script.Globals["item_json"] = itemJson;
                Script.Globals["collected_json"] = collectedJson;

                DynValue res = Script.Call(MainModule);
                // Trims surrounding double quotes from the string form of the result before
                // parsing.
                string json = res?.ToString().Trim('"');

                JObject plan = Json.TryParse(json);
                // The collected JSON is merged into the plan, so both sets of keys appear in the
                // returned string.
                plan.Merge(Json.TryParse(collectedJson));
                return plan.ToString(Formatting.None);
            }
            catch (InterpreterException exception)
            {
                The.Console.Error($"LUA error {exception.DecoratedMessage}");
                return null;
            }
        }

        private DynValue Require(string moduleName)
        {
            // Each require loads and runs the module again; there is no cache of earlier results.
            DynValue loadedModule = Script.LoadString(Resources.Load(moduleName), null, moduleName);

            DynValue result = loadedModule.Function.Call();
            return result;
        }

        private DynValue LoadClues() => DynValue.NewString(Resources.Load(Resources.Clues, "clues"));
        private DynValue LoadRecipes() => DynValue.NewString(Resources.Load(Resources.Recipes, "recipes"));
        private DynValue ResetClues() => LoadClues();
        private DynValue ResetRecipes() => LoadRecipes();

        private static partial class Resources
        {
            public static readonly Dictionary<string, byte[]> Lua;

            /// <summary>
            /// XORs each byte with a key built from the module name's characters, and the key goes
            /// down by one per byte. For key k, byte 0 uses k and byte 1 uses k-1, keeping only the
            /// low eight bits.
            /// </summary>
            public static string Load(byte[] obfuscatedBytes, string moduleName)
            {
                // Works on a copy so the stored array stays unchanged for later loads.
                byte[] clone = (byte[])obfuscatedBytes.Clone();

                int xorKey = moduleName.Aggregate(0, (total, next) => total ^ next.GetHashCode());
                for (int i = 0; i < clone.Length; i++)
                {
                    clone[i] = (byte)((clone[i] ^ xorKey--));
                }
                return System.Text.Encoding.UTF8.GetString(clone);
            }

            public static string Load(string moduleName) => Load(Lua[moduleName], moduleName);
        }
    }
}
