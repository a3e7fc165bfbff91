/*
 * Adds a `browsers` table to the local SQLite database and records a snapshot of the full entity
 * model as it stands after that change. `Up` creates the table and `Down` drops it.
 * `BuildTargetModel` rebuilds every entity, its key, its indexes and then its relationships in two
 * passes. EF Core's tooling compares against that snapshot when it works out the next schema
 * change. The class and its overrides are only called by the EF Core migrations runner, not by
 * application code.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using TalroNix.OnePassword.Core.LocalDatabase;

namespace TalroNix.OnePassword.Core.LocalDatabase.Migrations
{
    /// <summary>
    /// The attribute binds this migration to LocalContext, so only that context's migrator
    /// discovers and applies it. The migration ID sets its place in the ordered chain of migrations
    /// and is the key written to the migrations history table once `Up` succeeds.
    /// </summary>
    [DbContext(typeof(LocalContext))]
    [Migration("20160918073839_AddBrowsers")]
    public class AddBrowsers : Migration
    {
        /// <summary>
        /// Runs when the database is migrated forward past this ID. It only adds a table, so
        /// existing tables and rows are left untouched.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each property of the anonymous object becomes a column named exactly as written. For
            // example, `ext_uuid` with nullable false becomes a NOT NULL text column, while `icon`
            // and `pairing` are nullable blob columns. The `Autoincrement` annotation asks the
            // provider for an automatically increasing integer key, so inserts can leave `id`
            // unset.
            migrationBuilder.CreateTable(
                name: "browsers",
                columns: table => new
                {
                    id = table.Column<long>(nullable: false)
                        .Annotation("Autoincrement", true),
                    ext_uuid = table.Column<string>(nullable: false),
                    file_name = table.Column<string>(nullable: true),
                    icon = table.Column<byte[]>(nullable: true),
                    name = table.Column<string>(nullable: true),
                    path = table.Column<string>(nullable: true),
                    pairing = table.Column<byte[]>(nullable: true)
                },
                constraints: table =>
                {
                    // The primary key on `id` is the identity the BrowserRow entity uses. It
                    // matches the `HasKey("Id")` in the snapshot below.
                    table.PrimaryKey("PK_browsers", x => x.id);
                    // The unique constraint makes a second row with an ext_uuid already present
                    // fail on insert. So each ext_uuid can be stored at most once. The snapshot
                    // describes the same rule as a unique index under the same name.
                    table.UniqueConstraint("sqlite_autoindex_browsers_1", x => x.ext_uuid);
                });
        }

        /// <summary>
        /// Runs when the database is rolled back to a point before this migration. It reverses `Up`
        /// exactly.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards every stored browser row, including icon and pairing
            // data. Rolling back then re-applying gives an empty table.
            migrationBuilder.DropTable(
                name: "browsers");
        }

        /// <summary>
        /// Describes the whole model after this migration, not just the new table. The tooling
        /// diffs this picture against the current code model when a later migration is generated,
        /// so an entry removed or changed here would show up as a spurious schema change.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // The annotation only records which tooling produced the snapshot. It does not change
            // any table or column.
            modelBuilder
                .HasAnnotation("ProductVersion", "1.1.0-alpha1-21858");

            // Entities are named by string, not by type, so the snapshot still loads if the CLR
            // class is later renamed or removed. Each block maps PascalCase properties to
            // snake_case columns and ends with `ToTable`.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.AccountBillingRow", b =>
                {
                    // `ValueGeneratedOnAdd` tells EF the database supplies the key on insert. EF
                    // reads it back instead of sending it.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id");

                    b.Property<long>("AccountId")
                        .HasColumnName("account_id");

                    // A nullable long lets the column hold no value at all. Plain long properties
                    // such as `StorageUsed` are treated as required because a value type cannot be
                    // null.
                    b.Property<long?>("AccountWillFreezeAt")
                        .HasColumnName("account_will_freeze_at");

                    // For reference types, `IsRequired` is what makes the column NOT NULL. Without
                    // it, a string property like `Status` would be nullable.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnName("status");

                    b.Property<long>("StorageCapacity")
                        .HasColumnName("storage_capacity");

                    b.Property<long>("StorageUsed")
                        .HasColumnName("storage_used");

                    b.HasKey("Id");

                    // A non-unique index on the foreign key speeds lookups of billing rows by
                    // account. `HasName` fixes the index name, so a different name in a future
                    // model reads as a rename.
                    b.HasIndex("AccountId")
                        .HasName("idx_account_billing_account_id");

                    b.ToTable("account_billing");
                });

            // The accounts entity has no foreign keys of its own. It is the principal that most
            // other account-scoped tables point to through `account_id`.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.AccountRow", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id");

                    // Most string properties in this block are required. `UserUuid` is the only
                    // string here without `IsRequired`, so it alone may be null.
                    b.Property<string>("AccountState")
                        .IsRequired()
                        .HasColumnName("account_state");

                    b.Property<long>("AccountTemplateVersion")
                        .HasColumnName("account_template_version");

                    b.Property<string>("AccountType")
                        .IsRequired()
                        .HasColumnName("account_type");

                    b.Property<string>("AccountUuid")
                        .IsRequired()
                        .HasColumnName("account_uuid");

                    b.Property<long>("AccountVersion")
                        .HasColumnName("account_version");

                    b.Property<string>("BaseAttachmentUrl")
                        .IsRequired()
                        .HasColumnName("base_attachment_url");

                    b.Property<string>("BaseAvatarUrl")
                        .IsRequired()
                        .HasColumnName("base_avatar_url");

                    b.Property<long>("CreatedAt")
                        .HasColumnName("created_at");

                    b.Property<string>("EncLogin")
                        .IsRequired()
                        .HasColumnName("enc_login");

                    b.Property<long?>("LastAuthAt")
                        .HasColumnName("last_auth_at");

                    b.Property<string>("Server")
                        .IsRequired()
                        .HasColumnName("server");

                    b.Property<string>("TeamAvatar")
                        .IsRequired()
                        .HasColumnName("team_avatar");

                    b.Property<string>("TeamName")
                        .IsRequired()
                        .HasColumnName("team_name");

                    b.Property<long>("UpdatedAt")
                        .HasColumnName("updated_at");

                    b.Property<string>("UserAvatar")
                        .IsRequired()
                        .HasColumnName("user_avatar");

                    b.Property<string>("UserEmail")
                        .IsRequired()
                        .HasColumnName("user_email");

                    b.Property<string>("UserFirstName")
                        .IsRequired()
                        .HasColumnName("user_first_name");

                    b.Property<long>("UserKeysetVersion")
                        .HasColumnName("user_keyset_version");

                    b.Property<string>("UserLastName")
                        .IsRequired()
                        .HasColumnName("user_last_name");

                    b.Property<string>("UserUuid")
                        .HasColumnName("user_uuid");

                    b.Property<long>("UserVersion")
                        .HasColumnName("user_version");

                    b.HasKey("Id");

                    // The unique index on AccountUuid means two local account rows can never share
                    // the same account UUID. Inserting a duplicate fails.
                    b.HasIndex("AccountUuid")
                        .IsUnique()
                        .HasName("sqlite_autoindex_accounts_1");

                    b.ToTable("accounts");
                });

            // This entry mirrors the table `Up` creates. Every property except `ExtUuid` is left
            // nullable, in line with the nullable columns above.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.BrowserRow", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id");

                    // Required here corresponds to `ext_uuid` being created with nullable false.
                    b.Property<string>("ExtUuid")
                        .IsRequired()
                        .HasColumnName("ext_uuid");

                    b.Property<string>("FileName")
                        .HasColumnName("file_name");

                    b.Property<byte[]>("Icon")
                        .HasColumnName("icon");

                    b.Property<string>("Name")
                        .HasColumnName("name");

                    b.Property<byte[]>("Pairing")
                        .HasColumnName("pairing");

                    b.Property<string>("Path")
                        .HasColumnName("path");

                    b.HasKey("Id");

                    // The unique index matches the unique constraint created in `Up`. Both rely on
                    // the same name, so the snapshot and the actual schema describe one object.
                    b.HasIndex("ExtUuid")
                        .IsUnique()
                        .HasName("sqlite_autoindex_browsers_1");

                    b.ToTable("browsers");
                });

            // Categories are scoped per account. `json` is a nullable blob, while both name
            // columns and the uuid are required.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.CategoryRow", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id");

                    b.Property<long>("AccountId")
                        .HasColumnName("account_id");

                    b.Property<long>("CreatedAt")
                        .HasColumnName("created_at");

                    b.Property<byte[]>("Json")
                        .HasColumnName("json");

                    b.Property<string>("PluralName")
                        .IsRequired()
                        .HasColumnName("plural_name");

                    b.Property<string>("SingularName")
                        .IsRequired()
                        .HasColumnName("singular_name");

                    b.Property<long>("UpdatedAt")
                        .HasColumnName("updated_at");

                    b.Property<string>("Uuid")
                        .IsRequired()
                        .HasColumnName("uuid");

                    b.HasKey("Id");

                    b.HasIndex("AccountId")
                        .HasName("idx_categories_account_id");

                    // The composite unique index allows the same category Uuid under different
                    // accounts but rejects it twice within one account. For example, (1, "x") and
                    // (2, "x") can coexist, but a second (1, "x") cannot. The single-column index
                    // on AccountId alone still exists for account-only lookups.
                    b.HasIndex("AccountId", "Uuid")
                        .IsUnique()
                        .HasName("sqlite_autoindex_categories_1");

                    b.ToTable("categories");
                });

            // Config is a key/value table whose primary key is the string `Name` rather than a
            // numeric id. There is no index beyond the key.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.ConfigRow", b =>
                {
                    b.Property<string>("Name")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("name");

                    b.Property<string>("Value")
                        .HasColumnName("value");

                    // The primary key is named explicitly, so the snapshot refers to this key by
                    // that exact name.
                    b.HasKey("Name")
                        .HasName("sqlite_autoindex_config_1");

                    b.ToTable("config");
                });

            // Items belong to a vault through `vault_id`. They carry nullable blobs for `details`
            // and `overview` plus several required and optional metadata columns.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.ItemRow", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id");

                    b.Property<string>("CategoryUuid")
                        .IsRequired()
                        .HasColumnName("category_uuid");

                    b.Property<string>("ChangerUuid")
                        .HasColumnName("changer_uuid");

                    b.Property<long>("CreatedAt")
                        .HasColumnName("created_at");

                    b.Property<byte[]>("Details")
                        .HasColumnName("details");

                    b.Property<long>("FaveIndex")
                        .HasColumnName("fave_index");

                    b.Property<long>("LocalEditCount")
                        .HasColumnName("local_edit_count");

                    b.Property<byte[]>("Overview")
                        .HasColumnName("overview");

                    // `RejectedBuildVersion` is nullable, so a row may have no recorded value.
                    // `RejectionReason` is also an unrequired string.
                    b.Property<long?>("RejectedBuildVersion")
                        .HasColumnName("rejected_build_version");

                    b.Property<string>("RejectionReason")
                        .HasColumnName("rejection_reason");

                    b.Property<string>("Scope")
                        .HasColumnName("scope");

                    // `Trashed` is stored as a long and has its own index, so queries that filter
                    // on it can use that index.
                    b.Property<long>("Trashed")
                        .HasColumnName("trashed");

                    b.Property<long>("UpdatedAt")
                        .HasColumnName("updated_at");

                    b.Property<string>("Uuid")
                        .IsRequired()
                        .HasColumnName("uuid");

                    b.Property<long>("VaultId")
                        .HasColumnName("vault_id");

                    b.Property<long>("Version")
                        .HasColumnName("version");

                    b.HasKey("Id");

                    b.HasIndex("Trashed")
                        .HasName("idx_items_trashed");

                    b.HasIndex("VaultId")
                        .HasName("idx_items_vault_id");

                    // Like categories, an item Uuid is unique only within its vault. The pair
                    // (VaultId, Uuid) is the uniqueness rule.
                    b.HasIndex("VaultId", "Uuid")
                        .IsUnique()
                        .HasName("sqlite_autoindex_items_1");

                    b.ToTable("items");
                });

            // This join table links items and tags. It has no surrogate id column.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.ItemTagRow", b =>
                {
                    b.Property<long>("TagId")
                        .HasColumnName("tag_id");

                    b.Property<long>("ItemId")
                        .HasColumnName("item_id");

                    // The composite key on (TagId, ItemId) means a given tag can be attached to a
                    // given item at most once.
                    b.HasKey("TagId", "ItemId")
                        .HasName("sqlite_autoindex_item_tags_1");

                    // The key already begins with TagId, so a separate index on ItemId serves
                    // lookups by item. The extra TagId index is declared as well.
                    b.HasIndex("ItemId")
                        .HasName("idx_item_tags_item_id");

                    b.HasIndex("TagId")
                        .HasName("idx_item_tags_tag_id");

                    b.ToTable("item_tags");
                });

            // Holds URLs per item. The `display_order` column keeps an explicit position for each
            // URL, and several hash columns are optional strings.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.ItemUrlRow", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id");

                    b.Property<string>("AutosaveToken")
                        .HasColumnName("autosave_token");

                    b.Property<string>("DerivedHash")
                        .HasColumnName("derived_hash");

                    b.Property<long>("DisplayOrder")
                        .HasColumnName("display_order");

                    b.Property<byte[]>("EncAttrs")
                        .HasColumnName("enc_attrs");

                    // `HashVersion` is nullable, so a row may have no hash version recorded.
                    b.Property<long?>("HashVersion")
                        .HasColumnName("hash_version");

                    b.Property<long>("ItemId")
                        .HasColumnName("item_id");

                    b.Property<string>("NakedHash")
                        .HasColumnName("naked_hash");

                    b.HasKey("Id");

                    b.HasIndex("ItemId")
                        .HasName("idx_item_urls_item_id");

                    b.ToTable("item_urls");
                });

            // The key is `ItemId` itself, which is also the foreign key. This gives at most one
            // usage row per item, matching the one-to-one relationship declared further down.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.ItemUsageRow", b =>
                {
                    b.Property<long>("ItemId")
                        .HasColumnName("item_id");

                    b.Property<long>("LastUsedAt")
                        .HasColumnName("last_used_at");

                    b.Property<long>("UsageCounter")
                        .HasColumnName("usage_counter");

                    // The key is named `PK_item_usage` in the same pattern as `PK_browsers` in
                    // `Up`.
                    b.HasKey("ItemId")
                        .HasName("PK_item_usage");

                    b.ToTable("item_usage");
                });

            // Keysets are account-scoped. Each holds required key-material strings, a required
            // `encrypted_by` string and a numeric `sn`.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.KeysetRow", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id");

                    b.Property<long>("AccountId")
                        .HasColumnName("account_id");

                    b.Property<long>("CreatedAt")
                        .HasColumnName("created_at");

                    b.Property<string>("EncPriKey")
                        .IsRequired()
                        .HasColumnName("enc_pri_key");

                    b.Property<string>("EncSymKey")
                        .IsRequired()
                        .HasColumnName("enc_sym_key");

                    b.Property<string>("EncryptedBy")
                        .IsRequired()
                        .HasColumnName("encrypted_by");

                    b.Property<string>("PubKey")
                        .IsRequired()
                        .HasColumnName("pub_key");

                    // `Sn` is a required long with no index or uniqueness rule. Duplicate values
                    // are allowed by the model.
                    b.Property<long>("Sn")
                        .HasColumnName("sn");

                    b.Property<long>("UpdatedAt")
                        .HasColumnName("updated_at");

                    b.Property<string>("Uuid")
                        .IsRequired()
                        .HasColumnName("uuid");

                    b.HasKey("Id");

                    b.HasIndex("AccountId")
                        .HasName("idx_keysets_account_id");

                    b.ToTable("keysets");
                });

            // Tags are scoped to a vault, not to an account. `EncAttrs` is a nullable blob here,
            // while vaults store theirs as a required string.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.TagRow", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id");

                    b.Property<byte[]>("EncAttrs")
                        .HasColumnName("enc_attrs");

                    b.Property<long>("VaultId")
                        .HasColumnName("vault_id");

                    b.HasKey("Id");

                    b.HasIndex("VaultId")
                        .HasName("idx_tags_vault_id");

                    b.ToTable("tags");
                });

            // There is one overview entity per account row per key. Only the account link and a
            // permissions value are stored.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.UserOverviewRow", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id");

                    b.Property<long>("AccountId")
                        .HasColumnName("account_id");

                    // The database default of 0 plus `ValueGeneratedOnAdd` means EF can leave the
                    // column out of an insert when the property holds its default. The stored
                    // value is then 0, and EF reads back what the database produced.
                    b.Property<long>("AccountPermissions")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("account_permissions")
                        .HasColumnType("BIGINT")
                        .HasDefaultValueSql("0");

                    b.HasKey("Id");

                    b.HasIndex("AccountId")
                        .HasName("idx_user_overview_account_id");

                    b.ToTable("user_overview");
                });

            // Personal keys are account-scoped, with a required binary `key` and creation and
            // update timestamps.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.UserPersonalKeyRow", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id");

                    b.Property<long>("AccountId")
                        .HasColumnName("account_id");

                    b.Property<long>("CreatedAt")
                        .HasColumnName("created_at");

                    // `Key` is a required byte array, so inserting a row with a null key fails.
                    b.Property<byte[]>("Key")
                        .IsRequired()
                        .HasColumnName("key");

                    b.Property<long>("UpdatedAt")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    b.HasIndex("AccountId")
                        .HasName("idx_user_personal_keys_account_id");

                    b.ToTable("user_personal_keys");
                });

            // Each row joins an account to a vault and carries the vault key and access fields for
            // that pairing. Both ends have their own index.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.VaultAccessRow", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id");

                    b.Property<long>("AccountId")
                        .HasColumnName("account_id");

                    // `Acl` is a plain required long. Any interpretation of its bits happens
                    // outside this mapping.
                    b.Property<long>("Acl")
                        .HasColumnName("acl");

                    b.Property<long>("CreatedAt")
                        .HasColumnName("created_at");

                    b.Property<string>("EncVaultKey")
                        .IsRequired()
                        .HasColumnName("enc_vault_key");

                    b.Property<long>("LeaseTimeout")
                        .HasColumnName("lease_timeout");

                    b.Property<long>("UpdatedAt")
                        .HasColumnName("updated_at");

                    b.Property<long>("VaultId")
                        .HasColumnName("vault_id");

                    b.Property<long>("Version")
                        .HasColumnName("version");

                    b.HasKey("Id");

                    b.HasIndex("AccountId")
                        .HasName("idx_vault_access_account_id");

                    b.HasIndex("VaultId")
                        .HasName("idx_vault_access_vault_id");

                    b.ToTable("vault_access");
                });

            // Vaults belong to an account. They are the principal for items, tags and vault access
            // rows.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.VaultRow", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id");

                    b.Property<long>("AccountId")
                        .HasColumnName("account_id");

                    b.Property<long>("ContentVersion")
                        .HasColumnName("content_version");

                    b.Property<long>("CreatedAt")
                        .HasColumnName("created_at");

                    b.Property<string>("EncAttrs")
                        .IsRequired()
                        .HasColumnName("enc_attrs");

                    b.Property<long>("KeySn")
                        .HasColumnName("key_sn");

                    b.Property<long>("MetadataVersion")
                        .HasColumnName("metadata_version");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasColumnName("type");

                    b.Property<long>("UpdatedAt")
                        .HasColumnName("updated_at");

                    b.Property<string>("Uuid")
                        .IsRequired()
                        .HasColumnName("uuid");

                    b.HasKey("Id");

                    b.HasIndex("AccountId")
                        .HasName("idx_vaults_account_id");

                    // The same vault Uuid may appear under different accounts but only once per
                    // account. This mirrors the rule for categories.
                    b.HasIndex("AccountId", "Uuid")
                        .IsUnique()
                        .HasName("sqlite_autoindex_vaults_1");

                    b.ToTable("vaults");
                });

            // From here on, entities are revisited only to add relationships. EF merges these
            // calls with the earlier ones for the same entity, so property and key setup stays in
            // the first block.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.AccountBillingRow", b =>
                {
                    // Each `HasOne(...).WithMany(...)` names the navigation on both sides and the
                    // foreign key property. With cascade delete, deleting an account in a tracked
                    // context also deletes its billing rows.
                    b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.AccountRow", "Account")
                        .WithMany("AccountBilling")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Categories cascade from accounts as well. Removing an account removes its
            // categories.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.CategoryRow", b =>
                {
                    b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.AccountRow", "Account")
                        .WithMany("Categories")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Items cascade from vaults. With vaults cascading from accounts, deleting account A
            // removes A's vaults, then their items, then the items' URLs, tag links and usage
            // rows.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.ItemRow", b =>
                {
                    b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.VaultRow", "Vault")
                        .WithMany("Items")
                        .HasForeignKey("VaultId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Both sides of the join cascade, so a link row disappears when either its item or its
            // tag is deleted.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.ItemTagRow", b =>
                {
                    b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.ItemRow", "Item")
                        .WithMany("ItemTags")
                        .HasForeignKey("ItemId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // The tag side is handled separately from the item side. Deleting a tag
                    // removes only its link rows and never the items themselves.
                    b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.TagRow", "Tag")
                        .WithMany("ItemTags")
                        .HasForeignKey("TagId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // URLs cascade from their item, so there are no orphan URL rows after an item is
            // deleted.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.ItemUrlRow", b =>
                {
                    b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.ItemRow", "Item")
                        .WithMany("ItemUrls")
                        .HasForeignKey("ItemId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // This is the only one-to-one relationship in the model.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.ItemUsageRow", b =>
                {
                    // The one-to-one form needs the dependent type named in `HasForeignKey`,
                    // because on its own EF could not tell which side holds `ItemId`.
                    b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.ItemRow", "Item")
                        .WithOne("ItemUsage")
                        .HasForeignKey("TalroNix.OnePassword.Core.LocalDatabase.ItemUsageRow", "ItemId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Keysets cascade from accounts, so removing an account removes every keyset linked to
            // it.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.KeysetRow", b =>
                {
                    b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.AccountRow", "Account")
                        .WithMany("Keysets")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Tags cascade from vaults, so a vault deletion also clears its tags and, through the
            // join, their item links.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.TagRow", b =>
                {
                    b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.VaultRow", "Vault")
                        .WithMany("Tags")
                        .HasForeignKey("VaultId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // User overview rows cascade from accounts. Each account may have several of them, as
            // `WithMany` allows.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.UserOverviewRow", b =>
                {
                    b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.AccountRow", "Account")
                        .WithMany("UserOverview")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.UserPersonalKeyRow", b =>
                {
                    b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.AccountRow", "Account")
                        .WithMany("UserPersonalKeys")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Vault access has two principals. Deleting either the account or the vault removes
            // the row.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.VaultAccessRow", b =>
                {
                    b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.AccountRow", "Account")
                        .WithMany("VaultAccess")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // A row reached from both an account and its vault can be targeted twice when
                    // an account delete cascades through vaults. Either path removes it.
                    b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.VaultRow", "Vault")
                        .WithMany("VaultAccess")
                        .HasForeignKey("VaultId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // This last relationship links vaults to accounts. It is what makes an account delete
            // reach items, tags and vault access through the vault chain.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.VaultRow", b =>
                {
                    b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.AccountRow", "Account")
                        .WithMany("Vaults")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
