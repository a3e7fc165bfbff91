using System.Collections.Generic;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// The categories of the local account. A team account gets its categories, with their
    /// templates, from its server; these have names only, so a new local item starts from the
    /// built-in sample of its category.
    /// </summary>
    internal static class LocalCategories
    {
        public static IEnumerable<CategoryRow> GetCategoryRows()
        {
            yield return Row("001", "Login", "Logins");
            yield return Row("002", "Credit Card", "Credit Cards");
            yield return Row("003", "Secure Note", "Secure Notes");
            yield return Row("004", "Identity", "Identities");
            yield return Row("005", "Password", "Passwords");
            yield return Row("006", "Document", "Documents");
            yield return Row("100", "Software License", "Software Licenses");
            yield return Row("101", "Bank Account", "Bank Accounts");
            yield return Row("102", "Database", "Databases");
            yield return Row("103", "Driver License", "Driver Licenses");
            yield return Row("104", "Outdoor License", "Outdoor Licenses");
            yield return Row("105", "Membership", "Memberships");
            yield return Row("106", "Passport", "Passports");
            yield return Row("107", "Reward Program", "Reward Programs");
            yield return Row("108", "Social Security Number", "Social Security Numbers");
            yield return Row("109", "Wireless Router", "Wireless Routers");
            yield return Row("110", "Server", "Servers");
            yield return Row("111", "Email Account", "Email Accounts");
        }

        private static CategoryRow Row(string uuid, string singularName, string pluralName)
        {
            return new CategoryRow { Uuid = uuid, SingularName = singularName, PluralName = pluralName };
        }
    }
}
