/*
 * Builds the starting schema and tears it down again. Up creates ten tables in two groups: first
 * the four that reference no other table (Companies, DoorPresets, Jobs, Parts), then six that hang
 * off them by a cascading foreign key. It then seeds one company row and adds the indexes. Jobs
 * own Devices, Doors and Locations; DoorPresets own DoorPresetItem rows; Parts own PartAlias and
 * PartDocument rows, so deleting an owner deletes its children. Down drops the six dependent
 * tables before the four they reference, and no table declares a foreign key from its CompanyId to
 * Companies.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Headend.Data.Migrations
{
    /// <summary>
    /// The first schema: companies, jobs with their locations, doors and devices, door presets and
    /// the parts library. PartEngineering and later steps build on it.
    /// </summary>
    [DbContext(typeof(HeadendDbContext))]
    [Migration("20261020120000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only Id and Name. No table declares a foreign key to this one, so the CompanyId
            // columns elsewhere are plain Guids that the database never checks against these rows.
            migrationBuilder.CreateTable(
                name: "Companies",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                },
                constraints: table =>
                {
                    // Every table keys on a Guid Id stored as TEXT, with no other unique
                    // constraint anywhere in this schema.
                    table.PrimaryKey("PK_Companies", x => x.Id);
                });

            // Named presets per company and door type. Their items live in DoorPresetItem, which
            // is created later because it points back here. Revision, CreatedAt/By and
            // UpdatedAt/By are required here just as in Jobs, Parts, Devices, Doors and Locations.
            migrationBuilder.CreateTable(
                name: "DoorPresets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    DoorType = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedBy = table.Column<string>(type: "TEXT", nullable: false),
                },
                constraints: table =>
                {
                    // This is the principal key that FK_DoorPresetItem_DoorPresets_PresetId
                    // references.
                    table.PrimaryKey("PK_DoorPresets", x => x.Id);
                });

            // Every column is required, so an insert must give each text field a value, though an
            // empty string is accepted. The site address is kept as four separate text columns.
            migrationBuilder.CreateTable(
                name: "Jobs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AccessPlatform = table.Column<string>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    Customer = table.Column<string>(type: "TEXT", nullable: false),
                    GeneralContractor = table.Column<string>(type: "TEXT", nullable: false),
                    JobNumber = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    ProjectManager = table.Column<string>(type: "TEXT", nullable: false),
                    Q360ProjectId = table.Column<string>(type: "TEXT", nullable: false),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false),
                    SiteCity = table.Column<string>(type: "TEXT", nullable: false),
                    SiteState = table.Column<string>(type: "TEXT", nullable: false),
                    SiteStreet = table.Column<string>(type: "TEXT", nullable: false),
                    SiteZip = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    VideoPlatform = table.Column<string>(type: "TEXT", nullable: false),
                },
                constraints: table =>
                {
                    // Devices, Doors and Locations each reference this key through their JobId.
                    table.PrimaryKey("PK_Jobs", x => x.Id);
                });

            // The Q360_ columns are the only nullable ones in Parts: a part without Q360 data
            // leaves them all null. The three Q360_ flags, stored as INTEGER, therefore hold true,
            // false or null.
            migrationBuilder.CreateTable(
                name: "Parts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Category = table.Column<string>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    EngineeringNotes = table.Column<string>(type: "TEXT", nullable: false),
                    Manufacturer = table.Column<string>(type: "TEXT", nullable: false),
                    PartNumber = table.Column<string>(type: "TEXT", nullable: false),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false),
                    Source = table.Column<string>(type: "TEXT", nullable: false),
                    SubCategory = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    Q360_Category = table.Column<string>(type: "TEXT", nullable: true),
                    Q360_Comment = table.Column<string>(type: "TEXT", nullable: true),
                    Q360_Description = table.Column<string>(type: "TEXT", nullable: true),
                    Q360_IsDiscontinued = table.Column<bool>(type: "INTEGER", nullable: true),
                    Q360_IsInactive = table.Column<bool>(type: "INTEGER", nullable: true),
                    Q360_ItemCode = table.Column<string>(type: "TEXT", nullable: true),
                    Q360_ItemType = table.Column<string>(type: "TEXT", nullable: true),
                    Q360_LastSeenAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Q360_Manufacturer = table.Column<string>(type: "TEXT", nullable: true),
                    Q360_MissingFromLastSync = table.Column<bool>(type: "INTEGER", nullable: true),
                    Q360_Notes = table.Column<string>(type: "TEXT", nullable: true),
                    Q360_RawPartNumber = table.Column<string>(type: "TEXT", nullable: true),
                    Q360_SubCategory = table.Column<string>(type: "TEXT", nullable: true),
                },
                constraints: table =>
                {
                    // Principal key for PartAlias and PartDocument. Devices.PartId and
                    // DoorPresetItem.PartId also hold part Ids, but neither has a foreign key in
                    // this migration.
                    table.PrimaryKey("PK_Parts", x => x.Id);
                });

            // Only JobId is constrained. DoorId, PartId, ClosetId and RoomId are nullable Guids:
            // null in any of them is accepted, and a non-null value is not checked against another
            // table.
            migrationBuilder.CreateTable(
                name: "Devices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClosetId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    DoorId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Gateway = table.Column<string>(type: "TEXT", nullable: false),
                    IpAddress = table.Column<string>(type: "TEXT", nullable: false),
                    JobId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MacAddress = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    PartId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Quantity = table.Column<int>(type: "INTEGER", nullable: false),
                    Responsibility = table.Column<string>(type: "TEXT", nullable: false),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false),
                    RoomId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    Subnet = table.Column<string>(type: "TEXT", nullable: false),
                    Tag = table.Column<string>(type: "TEXT", nullable: false),
                    TypeKey = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedBy = table.Column<string>(type: "TEXT", nullable: false),
                },
                constraints: table =>
                {
                    // Id is the only key on Devices; Tag, SerialNumber, MacAddress and IpAddress
                    // have no unique index, so repeated values are accepted.
                    table.PrimaryKey("PK_Devices", x => x.Id);
                    // Cascade: when a job is deleted, the database deletes its devices along with
                    // it. This is the only foreign key on Devices.
                    table.ForeignKey(
                        name: "FK_Devices_Jobs_JobId",
                        column: x => x.JobId,
                        principalTable: "Jobs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One line of a preset: a type key, a quantity and a responsibility, plus an optional
            // PartId that has neither a foreign key nor an index here.
            migrationBuilder.CreateTable(
                name: "DoorPresetItem",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    PartId = table.Column<Guid>(type: "TEXT", nullable: true),
                    PresetId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Quantity = table.Column<int>(type: "INTEGER", nullable: false),
                    Responsibility = table.Column<string>(type: "TEXT", nullable: false),
                    TypeKey = table.Column<string>(type: "TEXT", nullable: false),
                },
                constraints: table =>
                {
                    // Keyed on its own Id only, so one preset may list the same type key or part
                    // more than once.
                    table.PrimaryKey("PK_DoorPresetItem", x => x.Id);
                    // PresetId is required, so every item belongs to a preset, and deleting the
                    // preset deletes its items.
                    table.ForeignKey(
                        name: "FK_DoorPresetItem_DoorPresets_PresetId",
                        column: x => x.PresetId,
                        principalTable: "DoorPresets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // RoomId and ClosetId are nullable with no foreign key or index. SortOrder is a
            // required integer that nothing here keeps unique or gapless.
            migrationBuilder.CreateTable(
                name: "Doors",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClosetId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Detail = table.Column<string>(type: "TEXT", nullable: false),
                    DoorType = table.Column<string>(type: "TEXT", nullable: false),
                    JobId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false),
                    RoomId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    Tag = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedBy = table.Column<string>(type: "TEXT", nullable: false),
                },
                constraints: table =>
                {
                    // Devices.DoorId holds this Id by value only: it has an index on the device
                    // side but no constraint.
                    table.PrimaryKey("PK_Doors", x => x.Id);
                    // Deleting a job removes its doors. The job's devices are removed by their own
                    // cascade on JobId, not through the doors.
                    table.ForeignKey(
                        name: "FK_Doors_Jobs_JobId",
                        column: x => x.JobId,
                        principalTable: "Jobs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ParentId is nullable and has no foreign key or index, so the database does not check
            // that it names another location or that the nesting is free of loops.
            migrationBuilder.CreateTable(
                name: "Locations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    IsCloset = table.Column<bool>(type: "INTEGER", nullable: false),
                    JobId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Number = table.Column<string>(type: "TEXT", nullable: false),
                    ParentId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedBy = table.Column<string>(type: "TEXT", nullable: false),
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Locations", x => x.Id);
                    // Cascade on JobId: deleting a job deletes all of its locations, whatever
                    // their ParentId values, since nesting is not a constraint.
                    table.ForeignKey(
                        name: "FK_Locations_Jobs_JobId",
                        column: x => x.JobId,
                        principalTable: "Jobs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Extra codes for a part, each tagged with a Kind. Code and Kind are required text.
            migrationBuilder.CreateTable(
                name: "PartAlias",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    PartId = table.Column<Guid>(type: "TEXT", nullable: false),
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PartAlias", x => x.Id);
                    // Deleting a part removes its aliases with it.
                    table.ForeignKey(
                        name: "FK_PartAlias_Parts_PartId",
                        column: x => x.PartId,
                        principalTable: "Parts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds only text about each attached file (name, kind, storage key, who added it and
            // when), not the file contents.
            migrationBuilder.CreateTable(
                name: "PartDocument",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AddedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    AddedBy = table.Column<string>(type: "TEXT", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    PartId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StorageKey = table.Column<string>(type: "TEXT", nullable: false),
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PartDocument", x => x.Id);
                    // Deleting a part deletes these rows. Nothing in this schema touches whatever
                    // the StorageKey values point to.
                    table.ForeignKey(
                        name: "FK_PartDocument_Parts_PartId",
                        column: x => x.PartId,
                        principalTable: "Parts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Seeds one company named Default with a fixed Id, so every database built by this
            // migration starts with the same company row. Down's drop of Companies removes it
            // again.
            migrationBuilder.InsertData(
                table: "Companies",
                columns: new[] { "Id", "Name" },
                columnTypes: new[] { "TEXT", "TEXT" },
                values: new object[] { new Guid("00000000-0000-0000-0000-000000000001"), "Default" });

            // Indexes are added after all tables and the seed. This one and IX_Devices_PartId
            // cover columns that have no foreign key, so lookups by door or part still avoid a
            // full scan.
            migrationBuilder.CreateIndex(
                name: "IX_Devices_DoorId",
                table: "Devices",
                column: "DoorId");

            // Index on the foreign key column, used for a job's devices and by the cascade when a
            // job is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Devices_JobId",
                table: "Devices",
                column: "JobId");

            migrationBuilder.CreateIndex(
                name: "IX_Devices_PartId",
                table: "Devices",
                column: "PartId");

            // Serves reading a preset's items and the cascade when a preset is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_DoorPresetItem_PresetId",
                table: "DoorPresetItem",
                column: "PresetId");

            migrationBuilder.CreateIndex(
                name: "IX_Doors_JobId",
                table: "Doors",
                column: "JobId");

            // Not unique: the database accepts two jobs with the same number in one company.
            // Because CompanyId comes first, the index also serves lookups by company alone.
            migrationBuilder.CreateIndex(
                name: "IX_Jobs_CompanyId_JobNumber",
                table: "Jobs",
                columns: new[] { "CompanyId", "JobNumber" });

            migrationBuilder.CreateIndex(
                name: "IX_Locations_JobId",
                table: "Locations",
                column: "JobId");

            // Finds a code across all parts. It is not unique, so one code may belong to several
            // parts or appear twice on the same part.
            migrationBuilder.CreateIndex(
                name: "IX_PartAlias_Code",
                table: "PartAlias",
                column: "Code");

            // Serves reading a part's aliases and the cascade when a part is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_PartAlias_PartId",
                table: "PartAlias",
                column: "PartId");

            migrationBuilder.CreateIndex(
                name: "IX_PartDocument_PartId",
                table: "PartDocument",
                column: "PartId");

            // Company first, then manufacturer, so it serves both a company's whole parts list and
            // its parts from one manufacturer.
            migrationBuilder.CreateIndex(
                name: "IX_Parts_CompanyId_Manufacturer",
                table: "Parts",
                columns: new[] { "CompanyId", "Manufacturer" });

            // Not unique, so the same part number may be stored twice within one company.
            migrationBuilder.CreateIndex(
                name: "IX_Parts_CompanyId_PartNumber",
                table: "Parts",
                columns: new[] { "CompanyId", "PartNumber" });

            // Single-column and not unique; parts with no Q360 data keep null in this column.
            migrationBuilder.CreateIndex(
                name: "IX_Parts_Q360_ItemCode",
                table: "Parts",
                column: "Q360_ItemCode");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the six dependent tables first, then the four they reference, so no table is
            // dropped while a foreign key still points at it.
            migrationBuilder.DropTable(
                name: "Devices");

            migrationBuilder.DropTable(
                name: "DoorPresetItem");

            migrationBuilder.DropTable(
                name: "Doors");

            migrationBuilder.DropTable(
                name: "Locations");

            migrationBuilder.DropTable(
                name: "PartAlias");

            migrationBuilder.DropTable(
                name: "PartDocument");

            // Dropping Companies also discards the seeded Default row. The remaining four
            // principal tables reference none of each other, so their order among themselves does
            // not matter.
            migrationBuilder.DropTable(
                name: "Companies");

            migrationBuilder.DropTable(
                name: "DoorPresets");

            migrationBuilder.DropTable(
                name: "Jobs");

            // After this step, none of the tables this migration created remain.
            migrationBuilder.DropTable(
                name: "Parts");
        }
    }
}
