using TalroNix.OnePassword;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TalroNix.OnePassword
{
    public partial class InitDb : Migration
    {
        /// <summary>
        /// Reverses the initial schema. Tables are dropped children first and parents last, so no
        /// table is removed while another still holds a foreign key to it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "account_billing");

            migrationBuilder.DropTable(
                name: "categories");

            migrationBuilder.DropTable(
                name: "config");

            migrationBuilder.DropTable(
                name: "item_tags");

            migrationBuilder.DropTable(
                name: "item_urls");

            migrationBuilder.DropTable(
                name: "item_usage");

            migrationBuilder.DropTable(
                name: "keysets");

            migrationBuilder.DropTable(
                name: "user_overview");

            migrationBuilder.DropTable(
                name: "user_personal_keys");

            migrationBuilder.DropTable(
                name: "vault_access");

            // tags is dropped only after item_tags, and items only after item_urls, item_usage and
            // item_tags.
            migrationBuilder.DropTable(
                name: "tags");

            migrationBuilder.DropTable(
                name: "items");

            // vaults goes after vault_access and items; accounts is dropped last because
            // account_billing depends on it.
            migrationBuilder.DropTable(
                name: "vaults");

            migrationBuilder.DropTable(
                name: "accounts");
        }
    }
}
