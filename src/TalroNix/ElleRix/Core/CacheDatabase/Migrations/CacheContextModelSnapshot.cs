/*
 * Describes, for Entity Framework Core's migration tooling, the cache database model: a "files"
 * table and a "folders" table, each with a generated long key. Each file row points to one folder
 * row through FolderId, and deleting a folder removes its files. The unique indexes stop duplicate
 * paths within a folder and duplicate folders within an account and vault.
 */
using TalroNix.ElleRix.Core.CacheDatabase;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TalroNix.ElleRix.Core.CacheDatabase.Migrations
{
    /// <summary>
    /// Binds this snapshot to CacheContext, so new migrations for that context are compared against
    /// this model.
    /// </summary>
    [DbContext(typeof(CacheContext))]
    internal class CacheContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "1.1.0-alpha1-21858");

            modelBuilder.Entity("TalroNix.ElleRix.Core.CacheDatabase.Files", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id");

                    // Bytes and RelativePath are required, while Ctag may be null.
                    b.Property<byte[]>("Bytes")
                        .IsRequired()
                        .HasColumnName("bytes");

                    b.Property<string>("Ctag")
                        .HasColumnName("ctag");

                    b.Property<long>("FolderId")
                        .HasColumnName("folder_id");

                    b.Property<string>("RelativePath")
                        .IsRequired()
                        .HasColumnName("relative_path");

                    b.Property<long>("UpdatedAt")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    // The composite unique index lets a relative path appear only once per folder,
                    // so a second row with FolderId 3 and path "a/b" would fail.
                    b.HasIndex("FolderId");

                    b.HasIndex("FolderId", "RelativePath")
                        .IsUnique()
                        .HasName("sqlite_autoindex_files_1");

                    b.ToTable("files");
                });

            modelBuilder.Entity("TalroNix.ElleRix.Core.CacheDatabase.Folders", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id");

                    // AccountId and VaultId carry an explicit "integer" column type, unlike the
                    // other long columns.
                    b.Property<long>("AccountId")
                        .HasColumnName("account_id")
                        .HasColumnType("integer");

                    b.Property<string>("FolderUuid")
                        .IsRequired()
                        .HasColumnName("folder_uuid");

                    b.Property<long>("UpdatedAt")
                        .HasColumnName("updated_at");

                    b.Property<long>("VaultId")
                        .HasColumnName("vault_id")
                        .HasColumnType("integer");

                    b.HasKey("Id");

                    // A folder UUID may repeat across accounts or vaults, but not within the same
                    // pair.
                    b.HasIndex("AccountId", "VaultId", "FolderUuid")
                        .IsUnique()
                        .HasName("sqlite_autoindex_folders_1");

                    b.ToTable("folders");
                });

            modelBuilder.Entity("TalroNix.ElleRix.Core.CacheDatabase.Files", b =>
                {
                    // Cascade delete means removing a folder row also deletes every file row whose
                    // FolderId matches it.
                    b.HasOne("TalroNix.ElleRix.Core.CacheDatabase.Folders", "Folder")
                        .WithMany("Files")
                        .HasForeignKey("FolderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
