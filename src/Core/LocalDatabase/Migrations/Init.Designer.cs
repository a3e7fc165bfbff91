using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TalroNix.OnePassword.Core.LocalDatabase.Migrations {
    public partial class Init : Migration {
        /// <summary>
        /// Rebuilds the entity model this migration targets, so that later migrations can diff
        /// against it. It describes the schema as of this migration, not the live entity classes.
        /// Any edit here changes what the next generated migration thinks already exists.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder) {
            modelBuilder
                .HasAnnotation("ProductVersion", "1.1.0-alpha1-21858");

            // Billing rows belong to an account and are removed with it through the cascade
            // declared further down.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.AccountBilling", b => {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnName("id");

                b.Property<long>("AccountId")
                    .HasColumnName("account_id");

                // Null means no freeze time is set for the account.
                b.Property<long?>("AccountWillFreezeAt")
                    .HasColumnName("account_will_freeze_at");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnName("status");

                b.Property<long>("StorageCapacity")
                    .HasColumnName("storage_capacity");

                b.Property<long>("StorageUsed")
                    .HasColumnName("storage_used");

                b.HasKey("Id");

                // This index is not unique, so the schema allows several billing rows for one
                // account, which matches the WithMany relationship below.
                b.HasIndex("AccountId")
                    .HasName("idx_account_billing_account_id");

                b.ToTable("account_billing");
            });

            // Root of the ownership tree. Billing, categories, keysets, user overview, personal
            // keys, vault access and vaults all cascade from an account row.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.Accounts", b => {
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

                // Null until the account has authenticated at least once.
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

                // user_uuid is the one text column in accounts without IsRequired, so it may be
                // null, unlike the other identity strings.
                b.Property<string>("UserUuid")
                    .HasColumnName("user_uuid");

                b.Property<long>("UserVersion")
                    .HasColumnName("user_version");

                b.HasKey("Id");

                // account_uuid is unique across the whole table. Adding an account whose uuid is
                // already stored fails rather than creating a second row.
                b.HasIndex("AccountUuid")
                    .IsUnique()
                    .HasName("sqlite_autoindex_accounts_1");

                b.ToTable("accounts");
            });

            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.Categories", b => {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnName("id");

                b.Property<long>("AccountId")
                    .HasColumnName("account_id");

                b.Property<long>("CreatedAt")
                    .HasColumnName("created_at");

                // Nullable blob. A category may be stored without its JSON payload.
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

                // A category uuid is unique only within one account. The same uuid may appear
                // under two accounts, so a lookup by uuid also needs the account_id.
                b.HasIndex("AccountId", "Uuid")
                    .IsUnique()
                    .HasName("sqlite_autoindex_categories_1");

                b.ToTable("categories");
            });

            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.Config", b => {
                // The key is the text name, not a generated integer. Each setting name can hold
                // only one row, and writing an existing name must update that row rather than
                // insert a new one.
                b.Property<string>("Name")
                    .ValueGeneratedOnAdd()
                    .HasColumnName("name");

                b.Property<string>("Value")
                    .HasColumnName("value");

                // The key name matches SQLite's own automatic index for a text primary key, so the
                // model lines up with a schema SQLite created itself.
                b.HasKey("Name")
                    .HasName("sqlite_autoindex_config_1");

                b.ToTable("config");
            });

            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.Items", b => {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnName("id");

                // Items refer to their category by uuid text, and there is no foreign key to
                // categories. Deleting a category neither removes nor blocks the items that name
                // it.
                b.Property<string>("CategoryUuid")
                    .IsRequired()
                    .HasColumnName("category_uuid");

                // Nullable: an item need not record who changed it.
                b.Property<string>("ChangerUuid")
                    .HasColumnName("changer_uuid");

                b.Property<long>("CreatedAt")
                    .HasColumnName("created_at");

                // Details and overview are nullable blobs, so an item row can exist before either
                // payload is written.
                b.Property<byte[]>("Details")
                    .HasColumnName("details");

                b.Property<long>("FaveIndex")
                    .HasColumnName("fave_index");

                b.Property<long>("LocalEditCount")
                    .HasColumnName("local_edit_count");

                b.Property<byte[]>("Overview")
                    .HasColumnName("overview");

                // Both rejection columns are nullable. An item that was never rejected keeps null
                // in each of them.
                b.Property<long?>("RejectedBuildVersion")
                    .HasColumnName("rejected_build_version");

                b.Property<string>("RejectionReason")
                    .HasColumnName("rejection_reason");

                b.Property<string>("Scope")
                    .HasColumnName("scope");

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

                // Trashed is a long column with its own index, so queries can filter trashed items
                // without scanning the table.
                b.HasIndex("Trashed")
                    .HasName("idx_items_trashed");

                b.HasIndex("VaultId")
                    .HasName("idx_items_vault_id");

                // An item uuid is unique only within its vault, so one uuid may exist in two
                // vaults. Match on (vault_id, uuid) when syncing, not on uuid alone.
                b.HasIndex("VaultId", "Uuid")
                    .IsUnique()
                    .HasName("sqlite_autoindex_items_1");

                b.ToTable("items");
            });

            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.ItemTags", b => {
                b.Property<long>("TagId")
                    .HasColumnName("tag_id");

                b.Property<long>("ItemId")
                    .HasColumnName("item_id");

                // The composite key (tag_id, item_id) keeps each tag from being attached to the
                // same item twice. tag_id leads, so lookups by item rely on idx_item_tags_item_id
                // instead.
                b.HasKey("TagId", "ItemId")
                    .HasName("sqlite_autoindex_item_tags_1");

                b.HasIndex("ItemId")
                    .HasName("idx_item_tags_item_id");

                b.HasIndex("TagId")
                    .HasName("idx_item_tags_tag_id");

                b.ToTable("item_tags");
            });

            // URL rows cascade from their item. display_order is a plain column with no unique
            // index, so the schema does not stop two URLs of one item sharing a position.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.ItemUrls", b => {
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

                // Nullable, so rows may exist without a hash version. Code that compares hashes
                // must allow for null here.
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

            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.ItemUsage", b => {
                b.Property<long>("ItemId")
                    .HasColumnName("item_id");

                b.Property<long>("LastUsedAt")
                    .HasColumnName("last_used_at");

                b.Property<long>("UsageCounter")
                    .HasColumnName("usage_counter");

                // The key is item_id alone, not a generated id. Inserting a second usage row for
                // the same item fails instead of adding a duplicate.
                b.HasKey("ItemId")
                    .HasName("PK_item_usage");

                b.ToTable("item_usage");
            });

            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.Keysets", b => {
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

                // sn is neither unique nor indexed, and neither is uuid. Two keysets for one
                // account may share either value unless code elsewhere prevents it.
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

            // Tags belong to a vault, not to an account, and are deleted with that vault.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.Tags", b => {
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

            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.UserOverview", b => {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnName("id");

                b.Property<long>("AccountId")
                    .HasColumnName("account_id");

                // The value is filled by the database default of 0 when an insert omits it.
                // ValueGeneratedOnAdd makes EF leave a CLR default of 0 out of the INSERT and read
                // back the stored value.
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

            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.UserPersonalKeys", b => {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnName("id");

                b.Property<long>("AccountId")
                    .HasColumnName("account_id");

                b.Property<long>("CreatedAt")
                    .HasColumnName("created_at");

                // The key blob is required, so a row cannot be stored with a null key.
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

            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.VaultAccess", b => {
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

                // Stored as a long like the other time columns. No default is set, so every insert
                // must supply it.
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

            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.Vaults", b => {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnName("id");

                b.Property<long>("AccountId")
                    .HasColumnName("account_id");

                b.Property<long>("ContentVersion")
                    .HasColumnName("content_version");

                b.Property<long>("CreatedAt")
                    .HasColumnName("created_at");

                // Unlike the enc_attrs blobs on tags and item_urls, a vault's enc_attrs is
                // required text.
                b.Property<string>("EncAttrs")
                    .IsRequired()
                    .HasColumnName("enc_attrs");

                // key_sn is a plain long with no foreign key to keysets, so nothing here ties it
                // to an existing keyset.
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

                // A vault uuid is unique per account, not globally, just as categories are.
                b.HasIndex("AccountId", "Uuid")
                    .IsUnique()
                    .HasName("sqlite_autoindex_vaults_1");

                b.ToTable("vaults");
            });

            // Relationships are declared after every entity's columns and keys. Each foreign key
            // column below must already be a property declared above under the same name.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.AccountBilling", b => {
                b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.Accounts", "Account")
                    .WithMany("AccountBilling")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.Categories", b => {
                b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.Accounts", "Account")
                    .WithMany("Categories")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.Items", b => {
                b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.Vaults", "Vault")
                    .WithMany("Items")
                    .HasForeignKey("VaultId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // A tag link is removed when either its item or its tag is deleted. Deleting a vault
            // therefore clears links through both paths, first via its items and then via its
            // tags.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.ItemTags", b => {
                b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.Items", "Item")
                    .WithMany("ItemTags")
                    .HasForeignKey("ItemId")
                    .OnDelete(DeleteBehavior.Cascade);

                b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.Tags", "Tag")
                    .WithMany("ItemTags")
                    .HasForeignKey("TagId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.ItemUrls", b => {
                b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.Items", "Item")
                    .WithMany("ItemUrls")
                    .HasForeignKey("ItemId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // ItemUsage shares its primary key with Items: item_id is both the key and the foreign
            // key. So an item has at most one usage row, and deleting the item deletes it. Because
            // the key is not generated, a usage row must be inserted with the owning item's id.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.ItemUsage", b => {
                b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.Items", "Item")
                    .WithOne("ItemUsage")
                    .HasForeignKey("TalroNix.OnePassword.Core.LocalDatabase.ItemUsage", "ItemId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.Keysets", b => {
                b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.Accounts", "Account")
                    .WithMany("Keysets")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.Tags", b => {
                b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.Vaults", "Vault")
                    .WithMany("Tags")
                    .HasForeignKey("VaultId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.UserOverview", b => {
                b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.Accounts", "Account")
                    .WithMany("UserOverview")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.UserPersonalKeys", b => {
                b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.Accounts", "Account")
                    .WithMany("UserPersonalKeys")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // An access row hangs off both an account and a vault, with cascade on each. This
            // gives two delete paths, account to vault_access and account to vaults to
            // vault_access. Both end in the same rows, so removing an account clears them either
            // way.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.VaultAccess", b => {
                b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.Accounts", "Account")
                    .WithMany("VaultAccess")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade);

                b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.Vaults", "Vault")
                    .WithMany("VaultAccess")
                    .HasForeignKey("VaultId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // Vaults cascade from accounts, and items and tags cascade from vaults. Deleting one
            // account row therefore removes every vault, item, tag, URL, usage row and tag link
            // beneath it.
            modelBuilder.Entity("TalroNix.OnePassword.Core.LocalDatabase.Vaults", b => {
                b.HasOne("TalroNix.OnePassword.Core.LocalDatabase.Accounts", "Account")
                    .WithMany("Vaults")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade);
            });
        }
    }
}
