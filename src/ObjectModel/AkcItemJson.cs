/*
 * Wraps an item's JSON object and maps the shared item properties onto its fields. Category codes
 * and lowercase type names are translated through a fixed table. Getters return defaults (0,
 * false, null) for absent fields. The FavoriteIndex and IsTrashed setters delete the field instead
 * of writing a default value.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
    internal sealed class AkcItemJson : ItemJson
    {
        /// <summary>
        /// Several type names share one code, so the mapping from code to name is one-to-many.
        /// Reading any of the eleven 001 names gives 001, but writing 001 back stores logins, the
        /// first matching row.
        /// </summary>
        private static Tuple<string, string>[] CodeToNameMapping =
        {
            new Tuple<string, string>("001", "logins"),
            new Tuple<string, string>("001", "webforms.webform"),
            new Tuple<string, string>("001", "wallet.onlineservices.amazons3"),
            new Tuple<string, string>("001", "wallet.onlineservices.itunes"),
            new Tuple<string, string>("001", "wallet.onlineservices.dotmac"),
            new Tuple<string, string>("001", "wallet.onlineservices.genericaccount"),
            new Tuple<string, string>("001", "wallet.onlineservices.email"),
            new Tuple<string, string>("001", "wallet.onlineservices.ftp"),
            new Tuple<string, string>("001", "wallet.onlineservices.instantmessenger"),
            new Tuple<string, string>("001", "wallet.onlineservices.isp"),
            new Tuple<string, string>("001", "wallet.computer.webserver"),
            new Tuple<string, string>("002", "wallet.financial.creditcard"),
            new Tuple<string, string>("003", "securenotes.securenote"),
            new Tuple<string, string>("004", "identities.identity"),
            new Tuple<string, string>("005", "passwords.password"),
            new Tuple<string, string>("100", "wallet.computer.license"),
            new Tuple<string, string>("101", "wallet.financial.bankaccountus"),
            new Tuple<string, string>("101", "wallet.financial.bankaccountau"),
            new Tuple<string, string>("101", "wallet.financial.bankaccountca"),
            new Tuple<string, string>("101", "wallet.financial.bankaccountch"),
            new Tuple<string, string>("101", "wallet.financial.bankaccountde"),
            new Tuple<string, string>("101", "wallet.financial.bankaccountuk"),
            new Tuple<string, string>("102", "wallet.computer.database"),
            new Tuple<string, string>("102", "wallet.computer.mysqlconnection"),
            new Tuple<string, string>("103", "wallet.government.driverslicense"),
            new Tuple<string, string>("104", "wallet.government.huntinglicense"),
            new Tuple<string, string>("105", "wallet.membership.membership"),
            new Tuple<string, string>("106", "wallet.government.passport"),
            new Tuple<string, string>("107", "wallet.membership.rewardprogram"),
            new Tuple<string, string>("108", "wallet.government.ssnus"),
            new Tuple<string, string>("109", "wallet.computer.router"),
            new Tuple<string, string>("110", "wallet.computer.unixserver"),
            new Tuple<string, string>("111", "wallet.onlineservices.email.v2"),
        };

        public override string Uuid
        {
            get => (string)Json["uuid"];
            set => Json["uuid"] = value;
        }

        public override string TemplateUuid
        {
            // The type name is lowercased before lookup, so matching ignores case; an unknown or
            // missing type gives null.
            get => GetCategoryUuidFromTypeName(TalroNix.OnePassword.Json.GetString(Json, "typeName"));
            // The first row whose code matches is used. For example, setting 101 stores
            // wallet.financial.bankaccountus, the first of the six 101 names. An unknown code
            // stores a null typeName rather than keeping the old one.
            set => Json["typeName"] = CodeToNameMapping.FirstOrDefault(x => x.Item1 == value)?.Item2;
        }

        public override long FavoriteIndex
        {
            // A nested openContents.faveIndex takes precedence over the top-level value. The
            // setter drops any nested value and writes only the top level.
            get => (long?)Json.SelectToken("openContents.faveIndex") ?? (long?)Json["faveIndex"] ?? 0;
            set
            {
                // The nested value is removed first so that the getter, which prefers it, reads
                // back the new top-level value.
                Json.SelectToken("openContents.faveIndex")?.Parent?.Remove();
                if (value == 0)
                {
                    // Zero is the getter's default for a missing field, so it is stored by
                    // removing faveIndex.
                    Json.Remove("faveIndex");
                }
                else
                {
                    Json["faveIndex"] = value;
                }
            }
        }

        public override long UpdatedAt
        {
            get => (long?)Json["updatedAt"] ?? 0;
            set => Json["updatedAt"] = value;
        }

        public override long CreatedAt
        {
            get => (long?)Json["createdAt"] ?? 0;
            set => Json["createdAt"] = value;
        }

        public override bool IsTrashed
        {
            // A missing field is passed to IsTrue as null.
            get => IsTrue((string)Json["trashed"]);
            set
            {
                // Trash is stored as the string Y and is cleared by removing the field rather than
                // writing a false value.
                if (value) Json["trashed"] = "Y"; else Json.Remove("trashed");
            }
        }

        public AkcItemJson(JObject json)
            : base(json)
        {
        }

        public static bool IsKnownItemType(string itemType)
        {
            // Matches the exact name with no lowercasing, unlike GetCategoryUuidFromTypeName. A
            // mixed-case name is unknown here but can still resolve to a code there.
            return CodeToNameMapping.Any(x => x.Item2 == itemType);
        }

        public static string GetCategoryUuidFromTypeName(string typeName)
        {
            // A null name stays null and then matches no row. For example,
            // Wallet.Financial.CreditCard becomes lowercase and resolves to 002.
            typeName = typeName?.ToLowerInvariant();

            return CodeToNameMapping.FirstOrDefault(x => x.Item2 == typeName)?.Item1;
        }
    }
}
