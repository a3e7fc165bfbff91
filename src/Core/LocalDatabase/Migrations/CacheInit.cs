/*
 * Builds the first SQLite schema of the local database as an EF Core migration on LocalContext. Up
 * creates thirteen tables. Each has an auto-incrementing integer ID primary key. Up also adds
 * three foreign keys and an index on each foreign-key column. Down drops the same thirteen tables,
 * putting each referencing table before the table it points at. EF Core runs Up when this
 * migration is pending and Down when it is rolled back, so the two lists must keep naming the same
 * tables.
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
    /// The DbContext attribute ties this migration to LocalContext. EF Core stores the Migration id
    /// in its history table, and that record is how it decides whether Up still has to run.
    /// </summary>
    [DbContext(typeof(LocalContext))]
    [Migration("20160823111605_Init")]
    public class Init : Migration
    {
        /// <summary>
        /// Each table is created in turn on the same builder. Columns with nullable: false and no
        /// default must be given a value on every insert. Through EF Core that is the CLR default,
        /// for example 0 for an unset int.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Flags such as IsHidden are int columns rather than bool, and Created/Updated are
            // decimal. Code that reads these rows must use those types. VaultID is a plain
            // nullable int with no foreign key, so a category can name a vault that does not
            // exist.
            migrationBuilder.CreateTable(
                "Categories",
              ab => new
              {
                  ID = ab.Column < int >(nullable: false)
                      .Annotation("Sqlite:Autoincrement", true),
                  AgileID = ab.Column < string >(nullable: true),
                  Created = ab.Column < decimal >(nullable: false),
                  IconName = ab.Column < string >(nullable: true),
                  IconNameSmall = ab.Column < string >(nullable: true),
                  IsHidden = ab.Column < int >(nullable: false),
                  Name = ab.Column < string >(nullable: true),
                  Rowid = ab.Column < int >(nullable: false),
                  SRecordID = ab.Column < int >(nullable: false),
                  Updated = ab.Column < decimal >(nullable: false),
                  VaultID = ab.Column < int >(nullable: true)
              },
              constraints: table =>
              {
                  // The Sqlite:Autoincrement annotation on ID makes SQLite emit INTEGER PRIMARY
                  // KEY AUTOINCREMENT. Deleted IDs are then not reused, and every table here
                  // follows this pattern.
                  table.PrimaryKey("PK_Categories", x => x.ID);
              });

            // DataBaseVersions holds only an ID and a Version int. Nothing makes Version unique,
            // so the table can hold several rows with the same number.
            migrationBuilder.CreateTable(
                "DataBaseVersions",
              ab => new
              {
                  ID = ab.Column < int >(nullable: false)
                      .Annotation("Sqlite:Autoincrement", true),
                  Version = ab.Column < int >(nullable: false)
              },
              constraints: table =>
              {
                  table.PrimaryKey("PK_DataBaseVersions", x => x.ID);
              });

            // Folders point at their vault through the string VaultAgileID, not an integer key,
            // and no foreign key backs that link.
            migrationBuilder.CreateTable(
                "Folders",
              ab => new
              {
                  ID = ab.Column < int >(nullable: false)
                      .Annotation("Sqlite:Autoincrement", true),
                  AgileID = ab.Column < string >(nullable: true),
                  Created = ab.Column < decimal >(nullable: false),
                  Name = ab.Column < string >(nullable: true),
                  Rowid = ab.Column < int >(nullable: false),
                  SRecordID = ab.Column < int >(nullable: false),
                  Updated = ab.Column < decimal >(nullable: false),
                  VaultAgileID = ab.Column < string >(nullable: true)
              },
              constraints: table =>
              {
                  table.PrimaryKey("PK_Folders", x => x.ID);
              });

            // SecureRecords is the widest table, and three other tables point at its ID. Its links
            // to folders and vaults are string AgileID columns without constraints. CreatedAt is
            // an int while UpdatedAt and LastLocalEditTimestamp are decimal, so values must be
            // converted to match each column.
            migrationBuilder.CreateTable(
                "SecureRecords",
              ab => new
              {
                  ID = ab.Column < int >(nullable: false)
                      .Annotation("Sqlite:Autoincrement", true),
                  AccountId = ab.Column < string >(nullable: true),
                  AgileID = ab.Column < string >(nullable: true),
                  CachedTitle = ab.Column < string >(nullable: true),
                  CachedURLsIds = ab.Column < string >(nullable: true),
                  Category = ab.Column < string >(nullable: true),
                  CreatedAt = ab.Column < int >(nullable: false),
                  DataType = ab.Column < int >(nullable: false),
                  Details = ab.Column < string >(nullable: true),
                  DetailsTemplate = ab.Column < string >(nullable: true),
                  DetailsURLNames = ab.Column < string >(nullable: true),
                  DetailsURLs = ab.Column < string >(nullable: true),
                  Favorite = ab.Column < int >(nullable: false),
                  FolderAgileID = ab.Column < string >(nullable: true),
                  IconName = ab.Column < string >(nullable: true),
                  IsDirty = ab.Column < int >(nullable: false),
                  IsOnline = ab.Column < int >(nullable: false),
                  LastLocalEditTimestamp = ab.Column < decimal >(nullable: false),
                  LocalFullOrOverview = ab.Column < int >(nullable: false),
                  LocationKey = ab.Column < string >(nullable: true),
                  Notes = ab.Column < string >(nullable: true),
                  NotesPlain = ab.Column < string >(nullable: true),
                  Password = ab.Column < string >(nullable: true),
                  PasswordChangedAt = ab.Column < decimal >(nullable: false),
                  Rowid = ab.Column < int >(nullable: false),
                  SecurityLevel = ab.Column < string >(nullable: true),
                  SortField = ab.Column < string >(nullable: true),
                  Title = ab.Column < string >(nullable: true),
                  TitleNormalized = ab.Column < string >(nullable: true),
                  UpdatedAt = ab.Column < decimal >(nullable: false),
                  UpdateFieldStamp = ab.Column < decimal >(nullable: false),
                  Username = ab.Column < string >(nullable: true),
                  VaultAgileID = ab.Column < string >(nullable: true)
              },
              constraints: table =>
              {
                  // Its ID primary key is the column that the attachment and section foreign keys
                  // below reference. Changing this key would break those constraints.
                  table.PrimaryKey("PK_SecureRecords", x => x.ID);
              });

            // Vaults keeps its per-vault settings and sync flags (IsDefaultVault, IsNeedExtraSync,
            // IsRetrievedFromServer) as non-null ints. A row inserted without them gets 0 from EF
            // Core.
            migrationBuilder.CreateTable(
                "Vaults",
              ab => new
              {
                  ID = ab.Column < int >(nullable: false)
                      .Annotation("Sqlite:Autoincrement", true),
                  AccountUuid = ab.Column < string >(nullable: true),
                  AgileID = ab.Column < string >(nullable: true),
                  DashboardSortFieldPriorities = ab.Column < string >(nullable: true),
                  DashboardViewType = ab.Column < string >(nullable: true),
                  DetailedStorageSize = ab.Column < decimal >(nullable: false),
                  EventsInvisible = ab.Column < string >(nullable: true),
                  FolderAgileID = ab.Column < string >(nullable: true),
                  IconName = ab.Column < string >(nullable: true),
                  IsDefaultVault = ab.Column < int >(nullable: false),
                  IsHidden = ab.Column < int >(nullable: false),
                  IsNeedExtraSync = ab.Column < int >(nullable: false),
                  IsRetrievedFromServer = ab.Column < int >(nullable: false),
                  LastChanged = ab.Column < decimal >(nullable: false),
                  LastUpdated = ab.Column < decimal >(nullable: false),
                  Name = ab.Column < string >(nullable: true),
                  Rowid = ab.Column < int >(nullable: false),
                  SRecordID = ab.Column < int >(nullable: false),
                  UpdateFieldStamp = ab.Column < decimal >(nullable: false),
                  VaultType = ab.Column < string >(nullable: true)
              },
              constraints: table =>
              {
                  table.PrimaryKey("PK_Vaults", x => x.ID);
              });

            // Errors is created before User even though it references User. SQLite checks a
            // referenced table when rows are written, not when the table is created.
            migrationBuilder.CreateTable(
                "Errors",
              ab => new
              {
                  ID = ab.Column < int >(nullable: false)
                      .Annotation("Sqlite:Autoincrement", true),
                  Count = ab.Column < int >(nullable: false),
                  Inserted = ab.Column < DateTime >(nullable: false),
                  Message = ab.Column < string >(nullable: true),
                  Title = ab.Column < int >(nullable: false),
                  UserName = ab.Column < string >(nullable: true)
              },
              constraints: table =>
              {
                  table.PrimaryKey("PK_Errors", x => x.ID);
                  // This foreign key targets User.UserName, which is the alternate key declared by
                  // AK_User_UserName, not User's ID. Because UserName is nullable, an error row
                  // with no user passes the check. With Restrict and foreign-key enforcement on, a
                  // User row cannot be deleted while errors still name it.
                  table.ForeignKey(
                      "FK_Errors_User_UserName",
                      x => x.UserName,
                      "User",
                      "UserName",
                      onDelete: ReferentialAction.Restrict);
              });

            // Vault here is a required int while IsTrashed is a nullable string. No foreign key
            // links Vault to the Vaults table.
            migrationBuilder.CreateTable(
                "Items",
              ab => new
              {
                  ID = ab.Column < int >(nullable: false)
                      .Annotation("Sqlite:Autoincrement", true),
                  AgileID = ab.Column < string >(nullable: true),
                  Created = ab.Column < decimal >(nullable: false),
                  HmacMatch = ab.Column < int >(nullable: false),
                  IsTrashed = ab.Column < string >(nullable: true),
                  ItemKey = ab.Column < string >(nullable: true),
                  LocationKey = ab.Column < string >(nullable: true),
                  Rowid = ab.Column < int >(nullable: false),
                  SExternalKey = ab.Column < string >(nullable: true),
                  SKey = ab.Column < string >(nullable: true),
                  Updated = ab.Column < decimal >(nullable: false),
                  Vault = ab.Column < int >(nullable: false)
              },
              constraints: table =>
              {
                  table.PrimaryKey("PK_Items", x => x.ID);
              });

            // LocalUserSettings is a key/value store whose key column is spelled in lower case.
            // Queries must use that exact name, and nothing prevents two rows with the same key.
            migrationBuilder.CreateTable(
                "LocalUserSettings",
              ab => new
              {
                  ID = ab.Column < int >(nullable: false)
                      .Annotation("Sqlite:Autoincrement", true),
                  Value = ab.Column < string >(nullable: true),
                  key = ab.Column < string >(nullable: true)
              },
              constraints: table =>
              {
                  table.PrimaryKey("PK_LocalUserSettings", x => x.ID);
              });

            // Type is declared with the OperationType enum, so its column follows EF Core's
            // mapping for that enum. Renumbering the enum's members would change the meaning of
            // rows already stored.
            migrationBuilder.CreateTable(
                "Operations",
              ab => new
              {
                  ID = ab.Column < int >(nullable: false)
                      .Annotation("Sqlite:Autoincrement", true),
                  AffectedElementUuid = ab.Column < string >(nullable: true),
                  RelatedElementUuid = ab.Column < string >(nullable: true),
                  Type = ab.Column < OperationType >(nullable: false)
              },
              constraints: table =>
              {
                  table.PrimaryKey("PK_Operations", x => x.ID);
            	});

              // SRecordID is nullable, so an attachment can exist without a parent record.
              // SRecordReferenceID is a separate string column that no constraint ties to any
              // other column.
              migrationBuilder.CreateTable(
                  "SecureRecordAttachments",
                ab => new
                {
                    ID = ab.Column < int >(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AgileID = ab.Column < string >(nullable: true),
                    ContentType = ab.Column < string >(nullable: true),
                    DetailsKey = ab.Column < string >(nullable: true),
                    Metadata = ab.Column < string >(nullable: true),
                    SRecordID = ab.Column < int >(nullable: true),
                    SRecordReferenceID = ab.Column < string >(nullable: true),
                    UpdatedAt = ab.Column < int >(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SecureRecordAttachments", x => x.ID);
                    // With Restrict, deleting a SecureRecords row fails while attachments still
                    // point at it. The children must be removed or unlinked first.
                    table.ForeignKey(
                        "FK_SecureRecordAttachments_SecureRecords_SRecordID",
                        x => x.SRecordID,
                        "SecureRecords",
                        "ID",
                        onDelete: ReferentialAction.Restrict);
            	});

              // Kind uses the FieldType enum in the same way Operations.Type uses OperationType.
              // SRecordSectionID looks like a link to SecureRecordSections, but no foreign key is
              // declared, so orphaned or dangling section IDs are accepted.
              migrationBuilder.CreateTable(
                  "SecureRecordSectionFields",
                ab => new
                {
                    ID = ab.Column < int >(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AgileID = ab.Column < string >(nullable: true),
                    Guarded = ab.Column < int >(nullable: false),
                    Info = ab.Column < string >(nullable: true),
                    Kind = ab.Column < FieldType >(nullable: false),
                    Multiline = ab.Column < int >(nullable: false),
                    Name = ab.Column < string >(nullable: true),
                    ReferenceID = ab.Column < string >(nullable: true),
                    SRecordSectionID = ab.Column < int >(nullable: true),
                    SRecordSectionReferenceID = ab.Column < string >(nullable: true),
                    Title = ab.Column < string >(nullable: true),
                    Type = ab.Column < string >(nullable: true),
                    Value = ab.Column < string >(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SecureRecordSectionFields", x => x.ID);
                });

              migrationBuilder.CreateTable(
                  "SecureRecordSections",
                ab => new
                {
                    ID = ab.Column < int >(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AgileID = ab.Column < string >(nullable: true),
                    Name = ab.Column < string >(nullable: true),
                    ReferenceID = ab.Column < string >(nullable: true),
                    SRecordID = ab.Column < int >(nullable: true),
                    SRecordReferenceID = ab.Column < string >(nullable: true),
                    Title = ab.Column < string >(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SecureRecordSections", x => x.ID);
                    // Sections follow the same Restrict rule as attachments: a SecureRecords row
                    // with sections cannot be deleted until those sections are gone.
                    table.ForeignKey(
                        "FK_SecureRecordSections_SecureRecords_SRecordID",
                        x => x.SRecordID,
                        "SecureRecords",
                        "ID",
                        onDelete: ReferentialAction.Restrict);
            	});

              // User is created last but is the target of the Errors foreign key above.
              migrationBuilder.CreateTable(
                  "User",
                ab => new
                {
                    ID = ab.Column < int >(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserName = ab.Column < string >(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_User", x => x.ID);
                    // This unique constraint creates the alternate key that
                    // FK_Errors_User_UserName needs. SQLite still allows several rows whose
                    // UserName is NULL.
                    table.UniqueConstraint("AK_User_UserName", x => x.UserName);
                });

            // Indexing UserName speeds up finding a user's errors and the foreign-key check when a
            // User row is deleted.
            migrationBuilder.CreateIndex(
                "IX_Errors_UserName",
                "Errors",
                "UserName");

            // This index serves lookups of attachments by record and the Restrict check when a
            // SecureRecords row is deleted.
            migrationBuilder.CreateIndex(
                "IX_SecureRecordAttachments_SRecordID",
                "SecureRecordAttachments",
                "SRecordID");

            // This index does the same for sections. SecureRecordSectionFields.SRecordSectionID
            // gets no index because it has no foreign key.
            migrationBuilder.CreateIndex(
                "IX_SecureRecordSections_SRecordID",
                "SecureRecordSections",
                "SRecordID");
        }

        /// <summary>
        /// Tables that are not referenced by another table are dropped in alphabetical order.
        /// SecureRecords and User come last because attachments, sections and errors point at them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                "Categories");

            migrationBuilder.DropTable(
                "DataBaseVersions");

            // Errors references User, so it must be dropped before User at the end of this method.
            migrationBuilder.DropTable(
                "Errors");

            migrationBuilder.DropTable(
                "Folders");

            migrationBuilder.DropTable(
                "Items");

            migrationBuilder.DropTable(
                "LocalUserSettings");

            migrationBuilder.DropTable(
                "Operations");

            // Attachments are dropped before SecureRecords so that no table still references
            // SecureRecords when it goes.
            migrationBuilder.DropTable(
                "SecureRecordAttachments");

            migrationBuilder.DropTable(
                "SecureRecordSectionFields");

            // Sections likewise go before SecureRecords. Their fields table has no constraint and
            // can be dropped in any order.
            migrationBuilder.DropTable(
                "SecureRecordSections");

            migrationBuilder.DropTable(
                "Vaults");

            // SecureRecords is dropped only after both of its child tables are gone.
            migrationBuilder.DropTable(
                "SecureRecords");

            // User is dropped last because Errors, its only referencing table, is already gone.
            migrationBuilder.DropTable(
                "User");
        }
    }
}
