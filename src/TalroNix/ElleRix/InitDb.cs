/*
 * Defines the first schema for the Db context as an Entity Framework Core migration: Up creates
 * eight tables and then five indexes, and Down drops those eight tables again. The tables
 * reference each other. Items points at Tags by Name and at Tokens and Vaults by UUID, Sections
 * points at Tokens and Items, and ItemFTS keys its rows by an Items UUID. Up creates every
 * referenced table before any table whose foreign keys point at it, and Down drops each dependent
 * table before the tables it refers to. EF Core runs Up when it applies this migration and Down
 * when it reverts it, and it records which one has run under the migration ID in the attribute.
 */
namespace TalroNix.ElleRix
{
    using System;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Metadata;
    using Microsoft.EntityFrameworkCore.Migrations;

    [DbContext(typeof(Db))]
    [Migration("20160823111605_Init")]
    public partial class InitDb : Migration
    {
        #region Methods

        /// <summary>
        /// Creates the tables in dependency order. Tags, Tokens and Vaults have no foreign keys and
        /// come first. Items follows because it references all three, and Sections and ItemFTS
        /// follow Items because they reference it. The indexes come last because each needs its
        /// table to exist already. Moving a CreateTable ahead of a table it references would make
        /// the foreign key point at a table that does not exist yet.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Tags are referenced by Name, not by Id or UUID. That is why Name carries a unique
            // constraint below, and why Items.ParentName is a string that must match an existing
            // tag name.
            migrationBuilder.CreateTable(
                name: "Tags",
                columns: table => new
                {
                    Id = table.Column<string>(
                        nullable: true
                    ),
                    Color = table.Column<string>(
                        nullable: true
                    ),
                    CreatedAt = table.Column<double>(
                        nullable: false
                    ),
                    KeyUUID = table.Column<string>(
                        nullable: true
                    ),
                    Master = table.Column<int>(
                        nullable: false
                    ),
                    Name = table.Column<string>(
                        nullable: true
                    ),
                    ParentName = table.Column<string>(
                        nullable: true
                    ),
                    ParentUUID = table.Column<string>(
                        nullable: true
                    ),
                    Protected = table.Column<bool>(
                        nullable: false
                    ),
                    SortOrder = table.Column<uint>(
                        nullable: false
                    ),
                    State = table.Column<int>(
                        nullable: false
                    ),
                    TxTimestamp = table.Column<int>(
                        nullable: false
                    ),
                    UpdateAt = table.Column<double>(
                        nullable: false
                    ),
                    UUID = table.Column<string>(
                        nullable: true
                    ),
                    Version = table.Column<uint>(
                        nullable: false
                    )
                },
                constraints: table =>
                {
                    // The primary key is the string Id column, not an integer row id like the one
                    // Items and URLs use.
                    table.PrimaryKey("PK_Tags", x => x.Id);
                    // Creates an alternate key on Name. It makes tag names unique, and it is what
                    // allows FK_Items_Tags_ParentName to use Name as its principal column.
                    // Dropping this constraint would break that foreign key.
                    table.UniqueConstraint("AK_Tags_Name", x => x.Name);
                });

            // Tokens is referenced by UUID from both Items.KeyUUID and Sections.KeyUUID. It also
            // holds several base64-suffixed and user-related string columns, all of them nullable.
            migrationBuilder.CreateTable(
                name: "Tokens",
                columns: table => new
                {
                    Id = table.Column<string>(
                        nullable: true
                    ),
                    ADataB64 = table.Column<string>(
                        nullable: true
                    ),
                    CreatedAt = table.Column<double>(
                        nullable: false
                    ),
                    DeviceName = table.Column<string>(
                        nullable: true
                    ),
                    DeviceUUID = table.Column<string>(
                        nullable: true
                    ),
                    KeyId = table.Column<string>(
                        nullable: true
                    ),
                    KeyUUID = table.Column<string>(
                        nullable: true
                    ),
                    Master = table.Column<int>(
                        nullable: false
                    ),
                    Name = table.Column<string>(
                        nullable: true
                    ),
                    OS = table.Column<string>(
                        nullable: true
                    ),
                    ParentName = table.Column<string>(
                        nullable: true
                    ),
                    ParentUUID = table.Column<string>(
                        nullable: true
                    ),
                    State = table.Column<int>(
                        nullable: false
                    ),
                    TxTimestamp = table.Column<int>(
                        nullable: false
                    ),
                    UpdateAt = table.Column<double>(
                        nullable: false
                    ),
                    UpdatedBy = table.Column<string>(
                        nullable: true
                    ),
                    UserAvatar = table.Column<string>(
                        nullable: true
                    ),
                    UserEmail = table.Column<string>(
                        nullable: true
                    ),
                    UserFirstName = table.Column<string>(
                        nullable: true
                    ),
                    UserLastName = table.Column<string>(
                        nullable: true
                    ),
                    UserN = table.Column<string>(
                        nullable: true
                    ),
                    UserName = table.Column<string>(
                        nullable: true
                    ),
                    UserSRPx = table.Column<string>(
                        nullable: true
                    ),
                    UserUUID = table.Column<string>(
                        nullable: true
                    ),
                    Verifier = table.Column<string>(
                        nullable: true
                    ),
                    Version = table.Column<uint>(
                        nullable: false
                    ),
                    VmkB64 = table.Column<string>(
                        nullable: true
                    )
                },
                constraints: table =>
                {
                    // Keys Tokens by Id. Other tables reach a token through UUID, not through this
                    // key.
                    table.PrimaryKey("PK_Tokens", x => x.Id);
                    // Makes Tokens.UUID unique. FK_Items_Tokens_KeyUUID and
                    // FK_Sections_Tokens_KeyUUID both name UUID as their principal column and
                    // depend on this alternate key.
                    table.UniqueConstraint("AK_Tokens_UUID", x => x.UUID);
                });

            // Vaults shares the CreatedAt, Master, State, TxTimestamp, UpdateAt and Version column
            // pattern of Tags and Tokens. Items reach a vault through Items.ParentUUID.
            migrationBuilder.CreateTable(
                name: "Vaults",
                columns: table => new
                {
                    Id = table.Column<string>(
                        nullable: true
                    ),
                    CreatedAt = table.Column<double>(
                        nullable: false
                    ),
                    Master = table.Column<int>(
                        nullable: false
                    ),
                    Name = table.Column<string>(
                        nullable: true
                    ),
                    ParentName = table.Column<string>(
                        nullable: true
                    ),
                    ParentUUID = table.Column<string>(
                        nullable: true
                    ),
                    State = table.Column<int>(
                        nullable: false
                    ),
                    TxTimestamp = table.Column<int>(
                        nullable: false
                    ),
                    UpdateAt = table.Column<double>(
                        nullable: false
                    ),
                    UpdatedBy = table.Column<string>(
                        nullable: true
                    ),
                    UUID = table.Column<string>(
                        nullable: true
                    ),
                    Version = table.Column<uint>(
                        nullable: false
                    )
                },
                constraints: table =>
                {
                    // Keys Vaults by the string Id. As with Tokens, the foreign key from Items
                    // targets UUID, not this column.
                    table.PrimaryKey("PK_Vaults", x => x.Id);
                    // Makes Vaults.UUID unique, which FK_Items_Vaults_ParentUUID needs as its
                    // principal column.
                    table.UniqueConstraint("AK_Vaults_UUID", x => x.UUID);
                });

            // Items uses an integer RID as its primary key. The Sqlite:Autoincrement annotation
            // tells the SQLite provider to generate RID values on insert. Unlike the other
            // versioned tables, Version is nullable here, and Encoding is a nullable int.
            migrationBuilder.CreateTable(
                name: "Items",
                columns: table => new
                {
                    RID = table.Column<int>(
                        nullable: false
                    )
                        .Annotation(
                            "Sqlite:Autoincrement",
                            true
                        ),
                    Encoding = table.Column<int>(
                        nullable: true
                    ),
                    Id = table.Column<string>(
                        nullable: true
                    ),
                    KeyUUID = table.Column<string>(
                        nullable: true
                    ),
                    Overview = table.Column<string>(
                        nullable: true
                    ),
                    OverviewAVA2 = table.Column<string>(
                        nullable: true
                    ),
                    OverviewAVA3 = table.Column<string>(
                        nullable: true
                    ),
                    ParentName = table.Column<string>(
                        nullable: true
                    ),
                    ParentUUID = table.Column<string>(
                        nullable: true
                    ),
                    PrimaryURL = table.Column<string>(
                        nullable: true
                    ),
                    PrimaryURLScheme = table.Column<string>(
                        nullable: true
                    ),
                    ServiceTitle = table.Column<string>(
                        nullable: true
                    ),
                    State = table.Column<int>(
                        nullable: false
                    ),
                    TitleAVA2 = table.Column<string>(
                        nullable: true
                    ),
                    TitleAVA3 = table.Column<string>(
                        nullable: true
                    ),
                    Title = table.Column<string>(
                        nullable: true
                    ),
                    TotalAVA2 = table.Column<int>(
                        nullable: false
                    ),
                    TotalAVA3 = table.Column<int>(
                        nullable: false
                    ),
                    Url = table.Column<string>(
                        nullable: true
                    ),
                    UUID = table.Column<string>(
                        nullable: true
                    ),
                    Version = table.Column<uint>(
                        nullable: true
                    ),
                    VmIdentifier = table.Column<int>(
                        nullable: false
                    )
                },
                constraints: table =>
                {
                    // Keys Items by the generated RID. Sections and ItemFTS still reference items
                    // by UUID, not by RID.
                    table.PrimaryKey("PK_Items", x => x.RID);
                    // Makes Items.UUID unique. This alternate key is the principal column for
                    // FK_Sections_Items_ParentUUID and FK_ItemFTS_Items_ParentUUID, so it must
                    // exist before those tables are created.
                    table.UniqueConstraint("AK_Items_UUID", x => x.UUID);
                    // Links each item to a tag by name. With Restrict, a tag cannot be deleted
                    // while any item's ParentName still equals that tag's Name. A null ParentName
                    // leaves the item with no tag.
                    table.ForeignKey(
                        name: "FK_Items_Tags_ParentName",
                        column: x => x.ParentName,
                        principalTable: "Tags",
                        principalColumn: "Name",
                        onDelete: ReferentialAction.Restrict
                    );
                    // Links an item's KeyUUID to a token's UUID. Restrict blocks deleting a token
                    // that items still reference.
                    table.ForeignKey(
                        name: "FK_Items_Tokens_KeyUUID",
                        column: x => x.KeyUUID,
                        principalTable: "Tokens",
                        principalColumn: "UUID",
                        onDelete: ReferentialAction.Restrict
                    );
                    // Links an item's ParentUUID to a vault's UUID. Restrict blocks deleting a
                    // vault that still has items. Note that ParentUUID here means a vault, while
                    // in Sections and ItemFTS it means an item.
                    table.ForeignKey(
                        name: "FK_Items_Vaults_ParentUUID",
                        column: x => x.ParentUUID,
                        principalTable: "Vaults",
                        principalColumn: "UUID",
                        onDelete: ReferentialAction.Restrict
                    );
                });

            // URLs is created with no foreign keys and no unique constraint. VaultUUID is a plain
            // string column that the database does not tie to Vaults.
            migrationBuilder.CreateTable(
                name: "URLs",
                columns: table => new
                {
                    RID = table.Column<int>(
                        nullable: false
                    )
                        .Annotation(
                            "Sqlite:Autoincrement",
                            true
                        ),
                    HostID = table.Column<string>(
                        nullable: true
                    ),
                    InstallerID = table.Column<string>(
                        nullable: true
                    ),
                    RuleSetID = table.Column<string>(
                        nullable: true
                    ),
                    Scheme = table.Column<string>(
                        nullable: true
                    ),
                    Url = table.Column<string>(
                        nullable: true
                    ),
                    VaultUUID = table.Column<string>(
                        nullable: true
                    )
                },
                constraints: table =>
                {
                    // RID is the only key on URLs, and the Sqlite:Autoincrement annotation above
                    // makes SQLite generate it.
                    table.PrimaryKey("PK_URLs", x => x.RID);
                });

            // Sections depends on both Tokens and Items, so it must be created after both. Its RID
            // is a long with no autoincrement annotation and no constraint, unlike the RID keys of
            // Items and URLs.
            migrationBuilder.CreateTable(
                name: "Sections",
                columns: table => new
                {
                    Id = table.Column<string>(
                        nullable: true
                    ),
                    All = table.Column<bool>(
                        nullable: false
                    ),
                    FieldsTarget = table.Column<string>(
                        nullable: true
                    ),
                    KeyUUID = table.Column<string>(
                        nullable: true
                    ),
                    Master = table.Column<int>(
                        nullable: false
                    ),
                    Name = table.Column<string>(
                        nullable: true
                    ),
                    ParentUUID = table.Column<string>(
                        nullable: true
                    ),
                    Predicate = table.Column<string>(
                        nullable: true
                    ),
                    RID = table.Column<long>(
                        nullable: false
                    ),
                    Target = table.Column<string>(
                        nullable: true
                    ),
                    TargetUUID = table.Column<string>(
                        nullable: true
                    ),
                    Title = table.Column<string>(
                        nullable: true
                    ),
                    UUID = table.Column<string>(
                        nullable: true
                    )
                },
                constraints: table =>
                {
                    // Keys Sections by the string Id. No unique constraint is declared on UUID,
                    // and no foreign key in this migration targets Sections.
                    table.PrimaryKey("PK_Sections", x => x.Id);
                    // Ties a section's KeyUUID to Tokens.UUID. Restrict prevents deleting a token
                    // that sections still use.
                    table.ForeignKey(
                        name: "FK_Sections_Tokens_KeyUUID",
                        column: x => x.KeyUUID,
                        principalTable: "Tokens",
                        principalColumn: "UUID",
                        onDelete: ReferentialAction.Restrict
                    );
                    // Ties a section's ParentUUID to Items.UUID. An item cannot be deleted while
                    // sections reference it.
                    table.ForeignKey(
                        name: "FK_Sections_Items_ParentUUID",
                        column: x => x.ParentUUID,
                        principalTable: "Items",
                        principalColumn: "UUID",
                        onDelete: ReferentialAction.Restrict
                    );
                });

            // ItemFTS must be created after Items because its key column references Items.UUID.
            // Tags and URL are stored as plain strings, not as foreign keys.
            migrationBuilder.CreateTable(
                name: "ItemFTS",
                columns: table => new
                {
                    Tags = table.Column<string>(
                        nullable: true
                    ),
                    ParentUUID = table.Column<string>(
                        nullable: true
                    ),
                    Words = table.Column<string>(
                        nullable: true
                    ),
                    URL = table.Column<string>(
                        nullable: true
                    ),
                    TokenState = table.Column<int>(
                        nullable: false
                    )
                },
                constraints: table =>
                {
                    // ParentUUID is both the primary key and the foreign key to Items. As a
                    // result, each item UUID can have at most one ItemFTS row, and a second row
                    // for the same item fails as a duplicate key.
                    table.PrimaryKey("PK_ItemFTS", x => x.ParentUUID);
                    // Restrict means an item cannot be deleted while its ItemFTS row exists, so
                    // that row has to be removed first.
                    table.ForeignKey(
                        name: "FK_ItemFTS_Items_ParentUUID",
                        column: x => x.ParentUUID,
                        principalTable: "Items",
                        principalColumn: "UUID",
                        onDelete: ReferentialAction.Restrict
                    );
                });

            // SQLiteSequence is an ordinary table created by this migration, keyed by
            // SequenceName. It has no foreign keys, so its position in the creation order does not
            // matter.
            migrationBuilder.CreateTable(
                name: "SQLiteSequence",
                columns: table => new
                {
                    SequenceName = table.Column<string>(
                        nullable: true
                    ),
                    SequenceValue = table.Column<int>(
                        nullable: true
                    )
                },
                constraints: table =>
                {
                    // Makes SequenceName unique, so each name appears at most once, with a
                    // nullable SequenceValue.
                    table.PrimaryKey("PK_SQLiteSequence", x => x.SequenceName);
                });

            // The next five indexes cover the foreign key columns of Items and Sections, so
            // lookups and referential checks on those columns need not scan the table.
            // ItemFTS.ParentUUID gets no extra index because it is already the primary key.
            migrationBuilder.CreateIndex(
                name: "IX_Items_ParentName",
                table: "Items",
                column: "ParentName"
            );

            // Indexes Items.KeyUUID, the column used by FK_Items_Tokens_KeyUUID.
            migrationBuilder.CreateIndex(
                name: "IX_Items_KeyUUID",
                table: "Items",
                column: "KeyUUID"
            );

            // Indexes Items.ParentUUID, the vault reference checked by FK_Items_Vaults_ParentUUID.
            migrationBuilder.CreateIndex(
                name: "IX_Items_ParentUUID",
                table: "Items",
                column: "ParentUUID"
            );

            // Indexes Sections.KeyUUID, which points at Tokens.UUID.
            migrationBuilder.CreateIndex(
                name: "IX_Sections_KeyUUID",
                table: "Sections",
                column: "KeyUUID"
            );

            // Indexes Sections.ParentUUID, which points at Items.UUID. This is the last step of
            // Up.
            migrationBuilder.CreateIndex(
                name: "IX_Sections_ParentUUID",
                table: "Sections",
                column: "ParentUUID"
            );
        }

        /// <summary>
        /// Reverses Up by dropping every table it created. Each table is dropped before the tables
        /// its foreign keys reference. The indexes have no explicit drops because dropping a table
        /// removes its indexes with it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // ItemFTS is dropped first because it references Items, which is dropped later.
            migrationBuilder.DropTable(
                name: "ItemFTS"
            );

            // SQLiteSequence has no foreign keys either way, so dropping it this early has no
            // ordering effect.
            migrationBuilder.DropTable(
                name: "SQLiteSequence"
            );

            // Sections references both Items and Tokens, so it must be gone before either of them
            // is dropped.
            migrationBuilder.DropTable(
                name: "Sections"
            );

            // URLs has no foreign keys, so dropping it here only needs to happen before the method
            // ends.
            migrationBuilder.DropTable(
                name: "URLs"
            );

            // Items is dropped only after ItemFTS and Sections, the two tables that reference it.
            // It in turn references Tags, Tokens and Vaults, so those three are dropped after it.
            migrationBuilder.DropTable(
                name: "Items"
            );

            // Tags can go now because Items, its only dependent, has been dropped.
            migrationBuilder.DropTable(
                name: "Tags"
            );

            // Tokens is safe to drop once both Items and Sections are gone.
            migrationBuilder.DropTable(
                name: "Tokens"
            );

            // Vaults is dropped last. Its only dependent, Items, was removed earlier, which leaves
            // no table from Up in place.
            migrationBuilder.DropTable(
                name: "Vaults"
            );
        }

        #endregion Methods
    }
}
