/*
 * Describes the local database schema as Entity Framework Core models it: fifteen row types mapped
 * to snake_case tables, with their columns, nullability, keys, indexes and foreign-key
 * relationships. BuildModel makes two passes over the same ModelBuilder. The first pass declares
 * each entity's properties, primary key, indexes and table name. The second pass revisits entities
 * to add navigations and cascading foreign keys, once both ends of each relationship have been
 * declared. Entities are named by full type-name strings rather than CLR types, and EF Core's
 * migration tooling compares this model with LocalContext's current model to work out the schema
 * changes for the next migration.
 */
using System;
using TalroNix.ElleRix.Core.LocalDatabase;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TalroNix.ElleRix.Core.LocalDatabase.Migrations {
  /// <summary>
  /// Binds this snapshot to LocalContext, so migration commands run against that context load this
  /// model and no other.
  /// </summary>
  [DbContext(typeof(LocalContext))]
  class LocalContextModelSnapshot : ModelSnapshot {

    /// <summary>
    /// Entity declarations and relationship declarations are kept in separate blocks, so a new
    /// entity needs both its column block above and, if it has foreign keys, a block in the
    /// relationship section below.
    /// </summary>
    protected override void BuildModel(ModelBuilder modelBuilder) {
      // Records the EF Core product version the snapshot was built with, as model metadata rather
      // than schema.
      modelBuilder.HasAnnotation("ProductVersion", "1.1.0-alpha1-21858");

      // Billing rows point to an account through AccountId. The index on AccountId is not unique,
      // so the schema allows several billing rows per account.
      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.AccountBillingRow", b => {
          // ValueGeneratedOnAdd on a long key means a new row can be inserted with Id left at 0
          // and receives the database-assigned id after SaveChanges.
          b.Property<long>("Id")
            .ValueGeneratedOnAdd()
            .HasColumnName("id");

          b.Property<long>("AccountId")
            .HasColumnName("account_id");

          // A nullable long, so the column accepts NULL, unlike the other long columns, which are
          // non-nullable by type.
          b.Property<long?>("AccountWillFreezeAt")
            .HasColumnName("account_will_freeze_at");

          // IsRequired makes this string column NOT NULL. String columns without it, across all
          // tables here, accept NULL.
          b.Property<string>("Status")
            .IsRequired()
            .HasColumnName("status");

          b.Property<long>("StorageCapacity")
            .HasColumnName("storage_capacity");

          b.Property<long>("StorageUsed")
            .HasColumnName("storage_used");

          b.HasKey("Id");

          b.HasIndex("AccountId")
            .HasName("idx_account_billing_account_id");

          b.ToTable("account_billing");

        });

      // The accounts table is the parent of billing, categories, keysets, user overview, personal
      // keys, vault access and vaults, all of which reference it by AccountId with cascading
      // delete.
      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.AccountRow", b => {
          b.Property<long>("Id")
            .ValueGeneratedOnAdd()
            .HasColumnName("id");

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

          // UserUuid is the only string column in accounts without IsRequired, so code reading it
          // must handle null even though every other user field is NOT NULL.
          b.Property<string>("UserUuid")
            .HasColumnName("user_uuid");

          b.Property<long>("UserVersion")
            .HasColumnName("user_version");

          b.HasKey("Id");

          // AccountUuid is unique, so saving a second account with an existing uuid fails with a
          // constraint error rather than creating a duplicate.
          b.HasIndex("AccountUuid")
            .IsUnique()
            .HasName("sqlite_autoindex_accounts_1");

          b.ToTable("accounts");

        });

      // Browsers stand alone with no foreign keys. Only ExtUuid is required, and it is unique,
      // while the name, file, publisher and the Icon and Pairing blobs may all be NULL.
      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.BrowserRow", b => {
          b.Property<long>("Id")
            .ValueGeneratedOnAdd()
            .HasColumnName("id");

          b.Property<string>("ExtUuid")
            .IsRequired()
            .HasColumnName("ext_uuid");

          b.Property<string>("FileName")
            .HasColumnName("file_name");

          b.Property<byte[]>("Icon")
            .HasColumnName("icon");

          b.Property<string>("Name")
            .HasColumnName("name");

          b.Property<string>("Publisher")
            .HasColumnName("publisher");

          b.Property<byte[]>("Pairing")
            .HasColumnName("pairing");

          b.HasKey("Id");

          b.HasIndex("ExtUuid")
            .IsUnique()
            .HasName("sqlite_autoindex_browsers_1");

          b.ToTable("browsers");

        });

      // Category uuids are unique per account, not globally. For example, (AccountId 1, "x") and
      // (2, "x") can coexist, but a second (1, "x") is rejected.
      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.CategoryRow", b => {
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

          // A plain AccountId index sits alongside the composite unique index, which also leads
          // with AccountId.
          b.HasIndex("AccountId")
            .HasName("idx_categories_account_id");

          b.HasIndex("AccountId", "Uuid")
            .IsUnique()
            .HasName("sqlite_autoindex_categories_1");

          b.ToTable("categories");

        });

      // Config is a name/value table keyed by the string Name, with no numeric id. Value may be
      // NULL.
      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.ConfigRow", b => {
          b.Property<string>("Name")
            .ValueGeneratedOnAdd()
            .HasColumnName("name");

          b.Property<string>("Value")
            .HasColumnName("value");

          // The key constraint name matches the index name SQLite gives its own primary-key and
          // unique constraints, the same pattern as the other sqlite_autoindex names here.
          b.HasKey("Name")
            .HasName("sqlite_autoindex_config_1");

          b.ToTable("config");

        });

      // Items belong to a vault through VaultId. CategoryUuid holds a category's uuid as text and
      // has no relationship configured, so no foreign key ties it to the categories table.
      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.ItemRow", b => {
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

          // Both rejection columns are nullable, so an item with no rejection recorded has NULL in
          // each.
          b.Property<long?>("RejectedBuildVersion")
            .HasColumnName("rejected_build_version");

          b.Property<string>("RejectionReason")
            .HasColumnName("rejection_reason");

          b.Property<string>("Scope")
            .HasColumnName("scope");

          // Trashed is stored as a long rather than a bool and has its own index for queries that
          // filter on it.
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

          // Item uuids are unique within a vault. The same uuid may appear in different vaults,
          // and VaultId alone is also indexed.
          b.HasIndex("VaultId", "Uuid")
            .IsUnique()
            .HasName("sqlite_autoindex_items_1");

          b.ToTable("items");

        });

      // Item tags form the join table between items and tags, keyed on the (TagId, ItemId) pair
      // with no surrogate id, so tagging the same item twice with one tag is rejected.
      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.ItemTagRow", b => {
          b.Property<long>("TagId")
            .HasColumnName("tag_id");

          b.Property<long>("ItemId")
            .HasColumnName("item_id");

          b.HasKey("TagId", "ItemId")
            .HasName("sqlite_autoindex_item_tags_1");

          // Because the composite key leads with TagId, ItemId gets its own index for lookups by
          // item. TagId is indexed separately too.
          b.HasIndex("ItemId")
            .HasName("idx_item_tags_item_id");

          b.HasIndex("TagId")
            .HasName("idx_item_tags_tag_id");

          b.ToTable("item_tags");

        });

      // An item can have many URL rows, with DisplayOrder available for sorting them. Nothing here
      // is unique beyond Id, so duplicate URLs per item are allowed by the schema.
      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.ItemUrlRow", b => {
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

          // HashVersion is nullable, as are both hash strings, so a URL row may carry no hash data
          // at all.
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

      // Usage is one-to-one with an item: ItemId is both the primary key and the foreign key. It
      // has no ValueGeneratedOnAdd, so the caller must set it to an existing item's id.
      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.ItemUsageRow", b => {
          b.Property<long>("ItemId")
            .HasColumnName("item_id");

          b.Property<long>("LastUsedAt")
            .HasColumnName("last_used_at");

          b.Property<long>("UsageCounter")
            .HasColumnName("usage_counter");

          // This key is named in the PK_ convention rather than with a sqlite_autoindex name.
          b.HasKey("ItemId")
            .HasName("PK_item_usage");

          b.ToTable("item_usage");

        });

      // Keysets belong to an account. All four key and encryption strings are NOT NULL, and Sn and
      // AccountId carry no uniqueness, so several keysets per account are allowed.
      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.KeysetRow", b => {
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

      // Tags belong to a vault. Their only data column is the nullable EncAttrs blob.
      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.TagRow", b => {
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

      // User overview rows belong to an account. AccountId is indexed but not unique.
      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.UserOverviewRow", b => {
          b.Property<long>("Id")
            .ValueGeneratedOnAdd()
            .HasColumnName("id");

          b.Property<long>("AccountId")
            .HasColumnName("account_id");

          // With a database default of 0 and ValueGeneratedOnAdd, EF omits this column from an
          // INSERT when the property holds the CLR default 0, letting the database default apply.
          // A value of 5 is sent as written, and a value of 0 ends up as 0 either way.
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

      // Key is the only byte-array column in the schema marked required, so inserting a personal
      // key row with a null Key fails.
      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.UserPersonalKeyRow", b => {
          b.Property<long>("Id")
            .ValueGeneratedOnAdd()
            .HasColumnName("id");

          b.Property<long>("AccountId")
            .HasColumnName("account_id");

          b.Property<long>("CreatedAt")
            .HasColumnName("created_at");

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

      // Vault access rows link an account to a vault through two cascading foreign keys. No unique
      // index covers (AccountId, VaultId), so the schema permits repeated pairs.
      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.VaultAccessRow", b => {
          b.Property<long>("Id")
            .ValueGeneratedOnAdd()
            .HasColumnName("id");

          b.Property<long>("AccountId")
            .HasColumnName("account_id");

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

      // Vaults belong to an account. Here EncAttrs is a required string, whereas the EncAttrs
      // columns on tags and item URLs are nullable byte arrays, so code handling them needs
      // different types.
      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.VaultRow", b => {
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

          // Vault uuids are unique per account, in the same pattern as categories.
          b.HasIndex("AccountId", "Uuid")
            .IsUnique()
            .HasName("sqlite_autoindex_vaults_1");

          b.ToTable("vaults");

        });

      // Relationships begin here. Each HasOne/WithMany pair names the navigation on both the
      // dependent and principal row types, and every foreign key in the model uses cascading
      // delete.
      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.AccountBillingRow", b => {
          b.HasOne("TalroNix.ElleRix.Core.LocalDatabase.AccountRow", "Account")
            .WithMany("AccountBilling")
            .HasForeignKey("AccountId")
            .OnDelete(DeleteBehavior.Cascade);
        });

      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.CategoryRow", b => {
          b.HasOne("TalroNix.ElleRix.Core.LocalDatabase.AccountRow", "Account")
            .WithMany("Categories")
            .HasForeignKey("AccountId")
            .OnDelete(DeleteBehavior.Cascade);
        });

      // Deleting a vault cascades to its items, and from each item on to its tags, URLs and usage
      // row. Deleting an account therefore reaches everything below its vaults.
      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.ItemRow", b => {
          b.HasOne("TalroNix.ElleRix.Core.LocalDatabase.VaultRow", "Vault")
            .WithMany("Items")
            .HasForeignKey("VaultId")
            .OnDelete(DeleteBehavior.Cascade);
        });

      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.ItemTagRow", b => {
          b.HasOne("TalroNix.ElleRix.Core.LocalDatabase.ItemRow", "Item")
            .WithMany("ItemTags")
            .HasForeignKey("ItemId")
            .OnDelete(DeleteBehavior.Cascade);

          // An item_tags row is removed when either its item or its tag is deleted, whichever
          // happens first.
          b.HasOne("TalroNix.ElleRix.Core.LocalDatabase.TagRow", "Tag")
            .WithMany("ItemTags")
            .HasForeignKey("TagId")
            .OnDelete(DeleteBehavior.Cascade);
        });

      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.ItemUrlRow", b => {
          b.HasOne("TalroNix.ElleRix.Core.LocalDatabase.ItemRow", "Item")
            .WithMany("ItemUrls")
            .HasForeignKey("ItemId")
            .OnDelete(DeleteBehavior.Cascade);
        });

      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.ItemUsageRow", b => {
          // For a one-to-one relationship, the dependent type is passed explicitly to
          // HasForeignKey, which fixes item_usage as the side holding the foreign key.
          b.HasOne("TalroNix.ElleRix.Core.LocalDatabase.ItemRow", "Item")
            .WithOne("ItemUsage")
            .HasForeignKey("TalroNix.ElleRix.Core.LocalDatabase.ItemUsageRow", "ItemId")
            .OnDelete(DeleteBehavior.Cascade);
        });

      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.KeysetRow", b => {
          b.HasOne("TalroNix.ElleRix.Core.LocalDatabase.AccountRow", "Account")
            .WithMany("Keysets")
            .HasForeignKey("AccountId")
            .OnDelete(DeleteBehavior.Cascade);
        });

      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.TagRow", b => {
          b.HasOne("TalroNix.ElleRix.Core.LocalDatabase.VaultRow", "Vault")
            .WithMany("Tags")
            .HasForeignKey("VaultId")
            .OnDelete(DeleteBehavior.Cascade);
        });

      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.UserOverviewRow", b => {
          b.HasOne("TalroNix.ElleRix.Core.LocalDatabase.AccountRow", "Account")
            .WithMany("UserOverview")
            .HasForeignKey("AccountId")
            .OnDelete(DeleteBehavior.Cascade);
        });

      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.UserPersonalKeyRow", b => {
          b.HasOne("TalroNix.ElleRix.Core.LocalDatabase.AccountRow", "Account")
            .WithMany("UserPersonalKeys")
            .HasForeignKey("AccountId")
            .OnDelete(DeleteBehavior.Cascade);
        });

      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.VaultAccessRow", b => {
          // A vault access row has two cascade paths: deleting its account removes it directly,
          // and deleting the account's vaults would reach the same row through VaultId.
          b.HasOne("TalroNix.ElleRix.Core.LocalDatabase.AccountRow", "Account")
            .WithMany("VaultAccess")
            .HasForeignKey("AccountId")
            .OnDelete(DeleteBehavior.Cascade);

          b.HasOne("TalroNix.ElleRix.Core.LocalDatabase.VaultRow", "Vault")
            .WithMany("VaultAccess")
            .HasForeignKey("VaultId")
            .OnDelete(DeleteBehavior.Cascade);
        });

      // Vaults cascade from their account, which starts the chain through items, tags and vault
      // access when an account row is deleted.
      modelBuilder.Entity("TalroNix.ElleRix.Core.LocalDatabase.VaultRow", b => {
          b.HasOne("TalroNix.ElleRix.Core.LocalDatabase.AccountRow", "Account")
            .WithMany("Vaults")
            .HasForeignKey("AccountId")
            .OnDelete(DeleteBehavior.Cascade);
        });
    }
  }
}
