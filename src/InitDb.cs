/*
 * Defines the SQLite schema of a local database as an Entity Framework Core migration whose Up
 * creates sixteen tables and their indexes, and whose Down drops them again. The accounts table is
 * the root: most tables point at accounts.id with cascading foreign keys, vaults add a second
 * level, and items and tags hang under vaults. Up creates each referenced table before any table
 * that points at it, and Down drops in the reverse direction, dependents first. The config,
 * browsers and item_usage tables carry no foreign keys, so cascading deletes never reach them.
 */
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
        /// Creates every table of the local database; item_urls has no row class and is made so
        /// that Down finds every table it drops.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The accounts table is created first because account_billing, categories, files,
            // keysets, user_overview, user_personal_keys, vaults and vault_access all declare
            // foreign keys to its id. The Sqlite:Autoincrement annotation makes the id column
            // AUTOINCREMENT, so SQLite never reuses the id of a deleted account for a new row.
            migrationBuilder.CreateTable(
                name: "accounts",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    account_state = table.Column<string>(type: "TEXT", nullable: true),
                    account_template_version = table.Column<long>(type: "INTEGER", nullable: false),
                    account_type = table.Column<string>(type: "TEXT", nullable: true),
                    account_uuid = table.Column<string>(type: "TEXT", nullable: true),
                    account_version = table.Column<long>(type: "INTEGER", nullable: false),
                    base_attachment_url = table.Column<string>(type: "TEXT", nullable: true),
                    base_avatar_url = table.Column<string>(type: "TEXT", nullable: true),
                    created_at = table.Column<long>(type: "INTEGER", nullable: false),
                    device_uuid = table.Column<string>(type: "TEXT", nullable: true),
                    enc_login = table.Column<string>(type: "TEXT", nullable: true),
                    last_auth_at = table.Column<long>(type: "INTEGER", nullable: true),
                    server = table.Column<string>(type: "TEXT", nullable: true),
                    team_avatar = table.Column<string>(type: "TEXT", nullable: true),
                    team_name = table.Column<string>(type: "TEXT", nullable: true),
                    updated_at = table.Column<long>(type: "INTEGER", nullable: false),
                    user_avatar = table.Column<string>(type: "TEXT", nullable: true),
                    user_email = table.Column<string>(type: "TEXT", nullable: true),
                    user_first_name = table.Column<string>(type: "TEXT", nullable: true),
                    user_keyset_version = table.Column<long>(type: "INTEGER", nullable: false),
                    user_last_name = table.Column<string>(type: "TEXT", nullable: true),
                    user_uuid = table.Column<string>(type: "TEXT", nullable: true),
                    user_version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // accounts.id is the principal column for every account_id foreign key in this
                    // migration, so deleting one accounts row cascades through all of those
                    // tables.
                    table.PrimaryKey("PK_accounts", x => x.id);
                });

            // The browsers table has no foreign key and nothing references it, so its rows are
            // independent of accounts and survive account deletion. Its icon and pairing values
            // are stored as raw BLOBs.
            migrationBuilder.CreateTable(
                name: "browsers",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ext_uuid = table.Column<string>(type: "TEXT", nullable: true),
                    file_name = table.Column<string>(type: "TEXT", nullable: true),
                    icon = table.Column<byte[]>(type: "BLOB", nullable: true),
                    name = table.Column<string>(type: "TEXT", nullable: true),
                    pairing = table.Column<byte[]>(type: "BLOB", nullable: true),
                    publisher = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_browsers", x => x.id);
                });

            // The config table is a plain name/value store with no surrogate id. The primary key
            // is the non-null name, so each name holds at most one value, and a second insert with
            // the same name fails rather than adding a row.
            migrationBuilder.CreateTable(
                name: "config",
                columns: table => new
                {
                    name = table.Column<string>(type: "TEXT", nullable: false),
                    value = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_config", x => x.name);
                });

            // The item_usage table identifies an item by account_id plus vault and item uuid text
            // rather than by row ids, and it declares no foreign keys. Its rows are therefore not
            // removed when the matching accounts, vaults or items rows are deleted.
            migrationBuilder.CreateTable(
                name: "item_usage",
                columns: table => new
                {
                    account_id = table.Column<long>(type: "INTEGER", nullable: false),
                    item_uuid = table.Column<string>(type: "TEXT", nullable: false),
                    vault_uuid = table.Column<string>(type: "TEXT", nullable: false),
                    last_used_at = table.Column<long>(type: "INTEGER", nullable: false),
                    last_version = table.Column<long>(type: "INTEGER", nullable: false),
                    local_edit_count = table.Column<long>(type: "INTEGER", nullable: false),
                    usage_counter = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows one row per (account_id, vault_uuid, item_uuid)
                    // triple. For example, (1, "v", "i") and (2, "v", "i") can coexist, but a
                    // second (1, "v", "i") insert is rejected. Because account_id leads the key,
                    // lookups by account alone can use the key's index.
                    table.PrimaryKey("PK_item_usage", x => new { x.account_id, x.vault_uuid, x.item_uuid });
                });

            // The account_billing table is the first dependent table, created only after accounts
            // exists. Its account_id is not unique, so an account can hold several billing rows.
            // account_will_freeze_at is nullable and may be absent.
            migrationBuilder.CreateTable(
                name: "account_billing",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    account_id = table.Column<long>(type: "INTEGER", nullable: false),
                    account_will_freeze_at = table.Column<long>(type: "INTEGER", nullable: true),
                    status = table.Column<string>(type: "TEXT", nullable: true),
                    storage_capacity = table.Column<long>(type: "INTEGER", nullable: false),
                    storage_used = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_account_billing", x => x.id);
                    // With the cascade rule, deleting an accounts row deletes all of its
                    // account_billing rows in the same statement.
                    table.ForeignKey(
                        name: "FK_account_billing_accounts_account_id",
                        column: x => x.account_id,
                        principalTable: "accounts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // In the categories table, is_hidden is a bool that the SQLite provider stores as
            // INTEGER 0 or 1. The json payload is kept as a BLOB.
            migrationBuilder.CreateTable(
                name: "categories",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    account_id = table.Column<long>(type: "INTEGER", nullable: false),
                    created_at = table.Column<long>(type: "INTEGER", nullable: false),
                    is_hidden = table.Column<bool>(type: "INTEGER", nullable: false),
                    json = table.Column<byte[]>(type: "BLOB", nullable: true),
                    plural_name = table.Column<string>(type: "TEXT", nullable: true),
                    singular_name = table.Column<string>(type: "TEXT", nullable: true),
                    updated_at = table.Column<long>(type: "INTEGER", nullable: false),
                    uuid = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_categories", x => x.id);
                    // Deleting an account removes its categories. Items refer to categories only
                    // through the category_uuid text and have no foreign key, so they are not
                    // affected.
                    table.ForeignKey(
                        name: "FK_categories_accounts_account_id",
                        column: x => x.account_id,
                        principalTable: "accounts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The files table links to accounts only. Its vault_id and item_uuid are plain columns
            // with no foreign key, so deleting a vault or an item leaves its files rows in place.
            // Those rows go away only when the owning account is deleted.
            migrationBuilder.CreateTable(
                name: "files",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    account_id = table.Column<long>(type: "INTEGER", nullable: false),
                    content = table.Column<byte[]>(type: "BLOB", nullable: true),
                    content_type = table.Column<string>(type: "TEXT", nullable: true),
                    file_uuid = table.Column<string>(type: "TEXT", nullable: true),
                    item_uuid = table.Column<string>(type: "TEXT", nullable: true),
                    updated_at = table.Column<long>(type: "INTEGER", nullable: false),
                    vault_id = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_files", x => x.id);
                    // This cascade is the only rule that removes files rows.
                    table.ForeignKey(
                        name: "FK_files_accounts_account_id",
                        column: x => x.account_id,
                        principalTable: "accounts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each keysets row belongs to one account and is deleted with it. The sn column is a
            // required integer, and the key material columns are nullable text.
            migrationBuilder.CreateTable(
                name: "keysets",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    account_id = table.Column<long>(type: "INTEGER", nullable: false),
                    created_at = table.Column<long>(type: "INTEGER", nullable: false),
                    enc_pri_key = table.Column<string>(type: "TEXT", nullable: true),
                    enc_sym_key = table.Column<string>(type: "TEXT", nullable: true),
                    encrypted_by = table.Column<string>(type: "TEXT", nullable: true),
                    pub_key = table.Column<string>(type: "TEXT", nullable: true),
                    sn = table.Column<long>(type: "INTEGER", nullable: false),
                    updated_at = table.Column<long>(type: "INTEGER", nullable: false),
                    uuid = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_keysets", x => x.id);
                    table.ForeignKey(
                        name: "FK_keysets_accounts_account_id",
                        column: x => x.account_id,
                        principalTable: "accounts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The user_overview table stores a single integer permissions value per row against an
            // account. account_id is not unique, so the table does not limit an account to one
            // row.
            migrationBuilder.CreateTable(
                name: "user_overview",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    account_id = table.Column<long>(type: "INTEGER", nullable: false),
                    account_permissions = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_user_overview", x => x.id);
                    table.ForeignKey(
                        name: "FK_user_overview_accounts_account_id",
                        column: x => x.account_id,
                        principalTable: "accounts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // In the user_personal_keys table, the key column holds raw bytes as a BLOB. Rows are
            // removed together with their account.
            migrationBuilder.CreateTable(
                name: "user_personal_keys",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    account_id = table.Column<long>(type: "INTEGER", nullable: false),
                    created_at = table.Column<long>(type: "INTEGER", nullable: false),
                    key = table.Column<byte[]>(type: "BLOB", nullable: true),
                    updated_at = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_user_personal_keys", x => x.id);
                    table.ForeignKey(
                        name: "FK_user_personal_keys_accounts_account_id",
                        column: x => x.account_id,
                        principalTable: "accounts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The vaults table is the second level of the hierarchy. It must exist before items,
            // tags and vault_access, which all reference vaults.id. show_in_all_vaults is a bool
            // stored as INTEGER 0 or 1.
            migrationBuilder.CreateTable(
                name: "vaults",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    account_id = table.Column<long>(type: "INTEGER", nullable: false),
                    content_version = table.Column<long>(type: "INTEGER", nullable: false),
                    content_version_pull = table.Column<long>(type: "INTEGER", nullable: false),
                    content_version_push = table.Column<long>(type: "INTEGER", nullable: false),
                    created_at = table.Column<long>(type: "INTEGER", nullable: false),
                    enc_attrs = table.Column<string>(type: "TEXT", nullable: true),
                    key_sn = table.Column<long>(type: "INTEGER", nullable: false),
                    metadata_version = table.Column<long>(type: "INTEGER", nullable: false),
                    show_in_all_vaults = table.Column<bool>(type: "INTEGER", nullable: false),
                    type = table.Column<string>(type: "TEXT", nullable: true),
                    updated_at = table.Column<long>(type: "INTEGER", nullable: false),
                    uuid = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_vaults", x => x.id);
                    // The cascade chains. For example, deleting accounts row 5 deletes its vaults,
                    // and that in turn deletes those vaults' items, tags and vault_access rows,
                    // then the item_tags and item_urls rows of the deleted items.
                    table.ForeignKey(
                        name: "FK_vaults_accounts_account_id",
                        column: x => x.account_id,
                        principalTable: "accounts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The items table references its vault by row id but its category only by
            // category_uuid text. version and local_edit_count are required integers.
            // rejected_build_version and rejection_reason are nullable and empty for items with no
            // rejection recorded.
            migrationBuilder.CreateTable(
                name: "items",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    category_uuid = table.Column<string>(type: "TEXT", nullable: true),
                    changer_uuid = table.Column<string>(type: "TEXT", nullable: true),
                    created_at = table.Column<long>(type: "INTEGER", nullable: false),
                    details = table.Column<byte[]>(type: "BLOB", nullable: true),
                    fave_index = table.Column<long>(type: "INTEGER", nullable: false),
                    local_edit_count = table.Column<long>(type: "INTEGER", nullable: false),
                    overview = table.Column<byte[]>(type: "BLOB", nullable: true),
                    rejected_build_version = table.Column<long>(type: "INTEGER", nullable: true),
                    rejection_reason = table.Column<string>(type: "TEXT", nullable: true),
                    scope = table.Column<string>(type: "TEXT", nullable: true),
                    trashed = table.Column<long>(type: "INTEGER", nullable: false),
                    updated_at = table.Column<long>(type: "INTEGER", nullable: false),
                    uuid = table.Column<string>(type: "TEXT", nullable: true),
                    vault_id = table.Column<long>(type: "INTEGER", nullable: false),
                    version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_items", x => x.id);
                    // Items are tied to the vault row, not the account, so they disappear whenever
                    // their vault is deleted, including through an account cascade.
                    table.ForeignKey(
                        name: "FK_items_vaults_vault_id",
                        column: x => x.vault_id,
                        principalTable: "vaults",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The tags table belongs to a vault and stores its attributes as a BLOB in enc_attrs.
            // Items link to tags only through item_tags.
            migrationBuilder.CreateTable(
                name: "tags",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    enc_attrs = table.Column<byte[]>(type: "BLOB", nullable: true),
                    vault_id = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tags", x => x.id);
                    table.ForeignKey(
                        name: "FK_tags_vaults_vault_id",
                        column: x => x.vault_id,
                        principalTable: "vaults",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each vault_access row ties one account to one vault. acl, lease_timeout and version
            // are required integers.
            migrationBuilder.CreateTable(
                name: "vault_access",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    account_id = table.Column<long>(type: "INTEGER", nullable: false),
                    acl = table.Column<long>(type: "INTEGER", nullable: false),
                    created_at = table.Column<long>(type: "INTEGER", nullable: false),
                    enc_vault_key = table.Column<string>(type: "TEXT", nullable: true),
                    lease_timeout = table.Column<long>(type: "INTEGER", nullable: false),
                    updated_at = table.Column<long>(type: "INTEGER", nullable: false),
                    vault_id = table.Column<long>(type: "INTEGER", nullable: false),
                    version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_vault_access", x => x.id);
                    // The row is deleted when its account is deleted.
                    table.ForeignKey(
                        name: "FK_vault_access_accounts_account_id",
                        column: x => x.account_id,
                        principalTable: "accounts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    // The row is also deleted when its vault is deleted, so either parent's
                    // removal is enough to remove it.
                    table.ForeignKey(
                        name: "FK_vault_access_vaults_vault_id",
                        column: x => x.vault_id,
                        principalTable: "vaults",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The item_tags join table is created after both items and tags because it holds
            // foreign keys to each.
            migrationBuilder.CreateTable(
                name: "item_tags",
                columns: table => new
                {
                    tag_id = table.Column<long>(type: "INTEGER", nullable: false),
                    item_id = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key makes each (tag_id, item_id) pair unique, so an item
                    // cannot be tagged twice with the same tag. Since tag_id leads, the key serves
                    // lookups by tag, and lookups by item rely on IX_item_tags_item_id.
                    table.PrimaryKey("PK_item_tags", x => new { x.tag_id, x.item_id });
                    table.ForeignKey(
                        name: "FK_item_tags_items_item_id",
                        column: x => x.item_id,
                        principalTable: "items",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting either the tag or the item removes the link row. The other side
                    // stays.
                    table.ForeignKey(
                        name: "FK_item_tags_tags_tag_id",
                        column: x => x.tag_id,
                        principalTable: "tags",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The item_urls table is created after items because of its foreign key. display_order
            // is a required integer. hash_version is nullable, and the hash and token columns are
            // optional text.
            migrationBuilder.CreateTable(
                name: "item_urls",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    autosave_token = table.Column<string>(type: "TEXT", nullable: true),
                    derived_hash = table.Column<string>(type: "TEXT", nullable: true),
                    display_order = table.Column<long>(type: "INTEGER", nullable: false),
                    enc_attrs = table.Column<byte[]>(type: "BLOB", nullable: true),
                    hash_version = table.Column<long>(type: "INTEGER", nullable: true),
                    item_id = table.Column<long>(type: "INTEGER", nullable: false),
                    naked_hash = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_item_urls", x => x.id);
                    // URLs are removed together with their item, which also happens when the
                    // item's vault or account is deleted.
                    table.ForeignKey(
                        name: "FK_item_urls_items_item_id",
                        column: x => x.item_id,
                        principalTable: "items",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The index section starts here. These non-unique indexes on foreign key columns speed
            // up lookups of children by parent and the child searches that cascading deletes
            // perform.
            migrationBuilder.CreateIndex(
                name: "IX_account_billing_account_id",
                table: "account_billing",
                column: "account_id");

            // The unique index allows only one account per account_uuid. Since the column is
            // nullable and SQLite treats NULLs as distinct in a unique index, several rows with a
            // null account_uuid can coexist.
            migrationBuilder.CreateIndex(
                name: "IX_accounts_account_uuid",
                table: "accounts",
                column: "account_uuid",
                unique: true);

            // The unique index on ext_uuid rejects a second browsers row with the same non-null
            // value.
            migrationBuilder.CreateIndex(
                name: "IX_browsers_ext_uuid",
                table: "browsers",
                column: "ext_uuid",
                unique: true);

            // Uniqueness here is per account. Accounts 1 and 2 may each have a category with uuid
            // "c", but account 1 cannot have two. Because account_id leads the index, it also
            // serves lookups by account_id alone.
            migrationBuilder.CreateIndex(
                name: "IX_categories_account_id_uuid",
                table: "categories",
                columns: new[] { "account_id", "uuid" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_files_account_id",
                table: "files",
                column: "account_id");

            // This index covers item-side lookups that the tag-first primary key of item_tags
            // cannot serve.
            migrationBuilder.CreateIndex(
                name: "IX_item_tags_item_id",
                table: "item_tags",
                column: "item_id");

            // Item uuids are unique within a vault but may repeat across vaults. The leading
            // vault_id also serves lookups of all items in a vault.
            migrationBuilder.CreateIndex(
                name: "IX_items_vault_id_uuid",
                table: "items",
                columns: new[] { "vault_id", "uuid" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_keysets_account_id",
                table: "keysets",
                column: "account_id");

            migrationBuilder.CreateIndex(
                name: "IX_tags_vault_id",
                table: "tags",
                column: "vault_id");

            migrationBuilder.CreateIndex(
                name: "IX_user_overview_account_id",
                table: "user_overview",
                column: "account_id");

            migrationBuilder.CreateIndex(
                name: "IX_user_personal_keys_account_id",
                table: "user_personal_keys",
                column: "account_id");

            // vault_access needs two separate indexes because each of its foreign keys is searched
            // independently, by account or by vault.
            migrationBuilder.CreateIndex(
                name: "IX_vault_access_account_id",
                table: "vault_access",
                column: "account_id");

            migrationBuilder.CreateIndex(
                name: "IX_vault_access_vault_id",
                table: "vault_access",
                column: "vault_id");

            // Vault uuids are unique per account. The leading account_id covers the lookups that
            // the vaults foreign key needs, so no separate account_id index exists for this table.
            migrationBuilder.CreateIndex(
                name: "IX_vaults_account_id_uuid",
                table: "vaults",
                columns: new[] { "account_id", "uuid" },
                unique: true);
        }

        /// <summary>
        /// Down undoes Up by dropping every table it created, and the order keeps each dependent
        /// table dropped before the table it references.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables that reference only accounts, or nothing at all, can be dropped in any order
            // relative to each other, as long as each goes before accounts.
            migrationBuilder.DropTable(
                name: "account_billing");

            migrationBuilder.DropTable(
                name: "browsers");

            migrationBuilder.DropTable(
                name: "categories");

            migrationBuilder.DropTable(
                name: "config");

            migrationBuilder.DropTable(
                name: "files");

            // item_tags is dropped while both items and tags still exist, since it references
            // both.
            migrationBuilder.DropTable(
                name: "item_tags");

            // item_urls must go before items because of its item_id foreign key.
            migrationBuilder.DropTable(
                name: "item_urls");

            // item_usage has no foreign keys, so its place in the order does not matter.
            migrationBuilder.DropTable(
                name: "item_usage");

            migrationBuilder.DropTable(
                name: "keysets");

            migrationBuilder.DropTable(
                name: "user_overview");

            migrationBuilder.DropTable(
                name: "user_personal_keys");

            // vault_access references both accounts and vaults, so it is dropped before either of
            // them.
            migrationBuilder.DropTable(
                name: "vault_access");

            // tags can be dropped only after item_tags, which referenced it, is gone.
            migrationBuilder.DropTable(
                name: "tags");

            // items follows the removal of item_tags and item_urls, its only dependents.
            migrationBuilder.DropTable(
                name: "items");

            // vaults is dropped after items, tags and vault_access, all of which referenced it.
            migrationBuilder.DropTable(
                name: "vaults");

            // accounts is last because every other foreign key in the schema ultimately led to it.
            migrationBuilder.DropTable(
                name: "accounts");
        }
    }
}
