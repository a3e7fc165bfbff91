/*
 * Applies the migration by creating the vaults table. It has an id primary key, a uniqueness rule
 * over account_id and uuid, and a reference to accounts.id, so deleting an account row deletes its
 * vaults too.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TalroNix.OnePassword.Core.LocalDatabase.Migrations
{
    public partial class Init : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "vaults",
                columns: table => new
                {
                    id = table.Column<int>(nullable: false),
                    account_id = table.Column<int>(nullable: false),
                    uuid = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_vaults", x => x.id);
                    // Two vaults may share a uuid only under different account_id values, so
                    // inserting a second identical (account_id, uuid) pair fails.
                    table.UniqueConstraint("sqlite_autoindex_vaults_1", x => new { x.account_id, x.uuid });
                    table.ForeignKey(
                        name: "FK_vaults_accounts_account_id",
                        column: x => x.account_id,
                        principalTable: "accounts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
