/*
 * Moves the database from its first schema to one that holds the full job design and the server's
 * account and journal tables, matching the model that HeadendDbContext.OnModelCreating builds. Up
 * adds columns to Locations, Jobs, Devices and Companies, then creates one table per new record
 * type, and finally the secondary indexes. Each job-owned table gets a cascading foreign key to
 * Jobs and an index on JobId, which is what the context's OnJob helper declares. Plans is created
 * before PlanShapes, and Down drops PlanShapes before Plans, because PlanShapes references Plans.
 * Down drops every table Up created and every column it added, losing whatever data they held.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Headend.Data.Migrations
{
    /// <summary>
    /// The records that came after the first schema: the job's JSON columns and the rest of a
    /// device's and location's fields, the company standards, plans with their shape rows and
    /// placements, port assignments, sold items, tasks, field changes, detail templates, and the
    /// server's change journal, audit trail, users and sign-in sessions.
    /// </summary>
    public partial class JobRecords : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing Locations rows need a value for a NOT NULL column, and SQLite only allows
            // adding one with a non-null default, so every current location gets an empty Address.
            migrationBuilder.AddColumn<string>(
                name: "Address",
                table: "Locations",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // Issues is a JSON column in the model (Json(b, x => x.Issues)), but the default fills
            // existing jobs with an empty string, not serialized JSON. What those rows read back
            // as is decided by JsonColumn.Converter.
            migrationBuilder.AddColumn<string>(
                name: "Issues",
                table: "Jobs",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // Same as Issues: Settings is JSON in the model, and jobs that already exist start
            // with an empty string.
            migrationBuilder.AddColumn<string>(
                name: "Settings",
                table: "Jobs",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // Submittals follows the same pattern as Issues and Settings. Existing jobs get an
            // empty string, new jobs get whatever the converter writes.
            migrationBuilder.AddColumn<string>(
                name: "Submittals",
                table: "Jobs",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // Nullable, so no default is needed and every existing device reads back a null
            // BusAddress.
            migrationBuilder.AddColumn<int>(
                name: "BusAddress",
                table: "Devices",
                type: "INTEGER",
                nullable: true);

            // A Guid is kept as TEXT in SQLite. This is a plain column with no foreign key or
            // index declared here, so the database does not check that it names an existing
            // device.
            migrationBuilder.AddColumn<Guid>(
                name: "EnclosureId",
                table: "Devices",
                type: "TEXT",
                nullable: true);

            // Hostname is NOT NULL, so existing devices get an empty string, in the same way as
            // Address on Locations.
            migrationBuilder.AddColumn<string>(
                name: "Hostname",
                table: "Devices",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // ParentId is, like EnclosureId, a nullable Guid stored as text with no foreign key.
            migrationBuilder.AddColumn<Guid>(
                name: "ParentId",
                table: "Devices",
                type: "TEXT",
                nullable: true);

            // RackHeight and RackUnit are nullable integers. Devices that existed before this step
            // carry null for both until someone sets them.
            migrationBuilder.AddColumn<int>(
                name: "RackHeight",
                table: "Devices",
                type: "INTEGER",
                nullable: true);

            // Paired with RackHeight. Both columns stay null on existing rows.
            migrationBuilder.AddColumn<int>(
                name: "RackUnit",
                table: "Devices",
                type: "INTEGER",
                nullable: true);

            // This is the only column added here as nullable TEXT that the model maps through
            // JsonColumn. It matches Json(...).IsRequired(false) on Company, so the seeded company
            // row keeps NULL Standards after migrating.
            migrationBuilder.AddColumn<string>(
                name: "Standards",
                table: "Companies",
                type: "TEXT",
                nullable: true);

            // Audit carries none of the record-header columns (CompanyId, Created/Updated,
            // Revision), so StampChanges and the Revision concurrency check never reach its rows.
            // JobId is nullable and has no foreign key, so deleting a job leaves its audit rows in
            // place.
            migrationBuilder.CreateTable(
                name: "Audit",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    At = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    User = table.Column<string>(type: "TEXT", nullable: false),
                    Action = table.Column<string>(type: "TEXT", nullable: false),
                    Details = table.Column<string>(type: "TEXT", nullable: false),
                    JobId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // A single integer key with the Sqlite:Autoincrement annotation becomes
                    // INTEGER PRIMARY KEY AUTOINCREMENT. SQLite then assigns each Id and never
                    // hands out a used value again, even after the highest row is deleted.
                    table.PrimaryKey("PK_Audit", x => x.Id);
                });

            // DetailTemplates belongs to the company library, not to a job: there is no JobId and
            // no foreign key. PartIds, DoorItems and Entities are JSON text through the context's
            // Json helper. The last six columns are the common record header, and Revision among
            // them is marked as a concurrency token in OnModelCreating.
            migrationBuilder.CreateTable(
                name: "DetailTemplates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    PartIds = table.Column<string>(type: "TEXT", nullable: false),
                    DoorItems = table.Column<string>(type: "TEXT", nullable: false),
                    Width = table.Column<double>(type: "REAL", nullable: false),
                    Height = table.Column<double>(type: "REAL", nullable: false),
                    LockWords = table.Column<string>(type: "TEXT", nullable: false),
                    Entities = table.Column<string>(type: "TEXT", nullable: false),
                    Source = table.Column<string>(type: "TEXT", nullable: false),
                    Category = table.Column<string>(type: "TEXT", nullable: false),
                    ShapesFile = table.Column<string>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Keyed by Id alone. Up creates no secondary index for this table.
                    table.PrimaryKey("PK_DetailTemplates", x => x.Id);
                });

            // Only JobId is tied to another table. DoorId, DeviceId, TaskId and LocationId are
            // nullable plain columns, so the database does not check them. Edits, Photos,
            // VoiceNotes and AppliedLog hold JSON, FoundOn is a DateOnly kept as TEXT, and any
            // enum-typed field is TEXT because OnModelCreating stores enums by name.
            migrationBuilder.CreateTable(
                name: "FieldChanges",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    JobId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Number = table.Column<int>(type: "INTEGER", nullable: false),
                    DoorId = table.Column<Guid>(type: "TEXT", nullable: true),
                    DeviceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TaskId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LocationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    Details = table.Column<string>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    FoundOn = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ReportedBy = table.Column<string>(type: "TEXT", nullable: false),
                    Edits = table.Column<string>(type: "TEXT", nullable: false),
                    Photos = table.Column<string>(type: "TEXT", nullable: false),
                    VoiceNotes = table.Column<string>(type: "TEXT", nullable: false),
                    ReviewedBy = table.Column<string>(type: "TEXT", nullable: false),
                    ReviewedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ReviewNote = table.Column<string>(type: "TEXT", nullable: false),
                    AppliedLog = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Every job-owned table in this migration follows the same constraint pair: a
                    // Guid primary key, then a cascading foreign key to Jobs.
                    table.PrimaryKey("PK_FieldChanges", x => x.Id);
                    // With ON DELETE CASCADE, deleting a Jobs row deletes its field changes. This
                    // is the rule that OnJob configures in the context.
                    table.ForeignKey(
                        name: "FK_FieldChanges_Jobs_JobId",
                        column: x => x.JobId,
                        principalTable: "Jobs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The change journal is keyed by an autoincrement Seq, as HasKey(x => x.Seq) sets in
            // the model. JobId is indexed further down but has no foreign key, so journal rows
            // outlive a deleted job. Items and Patches are JSON, and Records is a plain integer.
            migrationBuilder.CreateTable(
                name: "JobChanges",
                columns: table => new
                {
                    Seq = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    JobId = table.Column<Guid>(type: "TEXT", nullable: false),
                    At = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    By = table.Column<string>(type: "TEXT", nullable: false),
                    Records = table.Column<int>(type: "INTEGER", nullable: false),
                    Items = table.Column<string>(type: "TEXT", nullable: false),
                    Patches = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Because Seq is AUTOINCREMENT, a row inserted later always gets a larger Seq
                    // than any row before it. For example, if rows 1 to 5 exist and row 5 is
                    // deleted, the next insert still gets 6, so Seq can order a job's changes.
                    table.PrimaryKey("PK_JobChanges", x => x.Seq);
                });

            // GcScheduleSync.SetDates writes several of these columns: Milestone and FixedDates
            // (booleans stored as INTEGER 0 or 1), Start and Finish (nullable DateOnly as TEXT),
            // and Duration, which it sets to at least 1 for a dated span. DependsOn and Checklist
            // are JSON. GcActivityId and GeneratedKey are NOT NULL text, so an unset value is an
            // empty string rather than null.
            migrationBuilder.CreateTable(
                name: "JobTasks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    JobId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    Track = table.Column<string>(type: "TEXT", nullable: false),
                    Phase = table.Column<string>(type: "TEXT", nullable: false),
                    LocationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    Trade = table.Column<string>(type: "TEXT", nullable: false),
                    AssignedTo = table.Column<string>(type: "TEXT", nullable: false),
                    Duration = table.Column<int>(type: "INTEGER", nullable: false),
                    DependsOn = table.Column<string>(type: "TEXT", nullable: false),
                    BlockedReason = table.Column<string>(type: "TEXT", nullable: false),
                    Start = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Finish = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    FixedDates = table.Column<bool>(type: "INTEGER", nullable: false),
                    Milestone = table.Column<bool>(type: "INTEGER", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    CompletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CompletedBy = table.Column<string>(type: "TEXT", nullable: false),
                    Checklist = table.Column<string>(type: "TEXT", nullable: false),
                    GcActivityId = table.Column<string>(type: "TEXT", nullable: false),
                    GeneratedKey = table.Column<string>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Primary key on the task's Guid.
                    table.PrimaryKey("PK_JobTasks", x => x.Id);
                    // Deleting a job removes its tasks through this cascade.
                    table.ForeignKey(
                        name: "FK_JobTasks_Jobs_JobId",
                        column: x => x.JobId,
                        principalTable: "Jobs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PlanId is indexed further down but has no foreign key here. Deleting a job cascades
            // to its placements, but deleting a single plan does not reach them at the database
            // level. X, Y, Rotation and IconScale are REAL, and DoorId and DeviceId are nullable
            // and unchecked.
            migrationBuilder.CreateTable(
                name: "PlanPlacements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    JobId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PlanId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DoorId = table.Column<Guid>(type: "TEXT", nullable: true),
                    DeviceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    X = table.Column<double>(type: "REAL", nullable: false),
                    Y = table.Column<double>(type: "REAL", nullable: false),
                    Rotation = table.Column<double>(type: "REAL", nullable: false),
                    Icon = table.Column<string>(type: "TEXT", nullable: false),
                    IconScale = table.Column<double>(type: "REAL", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Primary key on the placement's Guid.
                    table.PrimaryKey("PK_PlanPlacements", x => x.Id);
                    // The only foreign key on PlanPlacements points to Jobs.
                    table.ForeignKey(
                        name: "FK_PlanPlacements_Jobs_JobId",
                        column: x => x.JobId,
                        principalTable: "Jobs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // There is no column for the plan's shapes: the model ignores Plan.Entities, and they
            // are stored as rows of PlanShapes. Underlay is nullable TEXT to match NullableJson,
            // while Layers and Details are NOT NULL JSON. Plans is created before PlanShapes so
            // that PlanShapes can reference it.
            migrationBuilder.CreateTable(
                name: "Plans",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    JobId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LocationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    Underlay = table.Column<string>(type: "TEXT", nullable: true),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Layers = table.Column<string>(type: "TEXT", nullable: false),
                    PrintScale = table.Column<double>(type: "REAL", nullable: false),
                    Details = table.Column<string>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Primary key on the plan's Guid, which PlanShapes' foreign key targets.
                    table.PrimaryKey("PK_Plans", x => x.Id);
                    // A job's plans cascade away with the job, and their PlanShapes rows cascade
                    // from here in turn.
                    table.ForeignKey(
                        name: "FK_Plans_Jobs_JobId",
                        column: x => x.JobId,
                        principalTable: "Jobs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // DeviceId and BoardId are NOT NULL Guids with no foreign key, so the database does
            // not check that they name an existing device or board. PortNumber is a plain integer
            // with no uniqueness rule across rows.
            migrationBuilder.CreateTable(
                name: "PortAssignments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    JobId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BoardId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PortNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    PortTypeKey = table.Column<string>(type: "TEXT", nullable: false),
                    Locked = table.Column<bool>(type: "INTEGER", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Primary key on the assignment's Guid.
                    table.PrimaryKey("PK_PortAssignments", x => x.Id);
                    // Assignments are removed with their job through this cascade.
                    table.ForeignKey(
                        name: "FK_PortAssignments_Jobs_JobId",
                        column: x => x.JobId,
                        principalTable: "Jobs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Sessions has no foreign key to Users. UserId is only indexed, so deleting a user
            // does not remove that user's sessions in the database. RevokedAt is the only nullable
            // time column here.
            migrationBuilder.CreateTable(
                name: "Sessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TokenHash = table.Column<string>(type: "TEXT", nullable: false),
                    DeviceName = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastUsedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    RevokedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Keyed by its own Guid. Lookups by token go through the TokenHash index
                    // created further down.
                    table.PrimaryKey("PK_Sessions", x => x.Id);
                });

            // Quantity is a decimal, which the SQLite provider keeps as TEXT because SQLite has no
            // decimal type. Comparisons or sums done inside SQL therefore do not act on it as a
            // number. PartId is nullable and has no foreign key to Parts.
            migrationBuilder.CreateTable(
                name: "SoldItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    JobId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PartId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LineKey = table.Column<string>(type: "TEXT", nullable: false),
                    OrderNo = table.Column<string>(type: "TEXT", nullable: false),
                    OrderType = table.Column<string>(type: "TEXT", nullable: false),
                    ItemCode = table.Column<string>(type: "TEXT", nullable: false),
                    PartNumber = table.Column<string>(type: "TEXT", nullable: false),
                    Manufacturer = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    System = table.Column<string>(type: "TEXT", nullable: false),
                    Area = table.Column<string>(type: "TEXT", nullable: false),
                    Serial = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Primary key on the sold item's Guid.
                    table.PrimaryKey("PK_SoldItems", x => x.Id);
                    // Sold items cascade with their job, like every table that OnJob configures.
                    table.ForeignKey(
                        name: "FK_SoldItems_Jobs_JobId",
                        column: x => x.JobId,
                        principalTable: "Jobs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Users has no CompanyId and no Revision, so it sits outside the record header that
            // StampChanges handles. Email gets a unique index further down. Disabled,
            // MustChangePassword and TotpEnabled are booleans stored as INTEGER.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Initials = table.Column<string>(type: "TEXT", nullable: false),
                    Role = table.Column<string>(type: "TEXT", nullable: false),
                    Disabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: false),
                    MustChangePassword = table.Column<bool>(type: "INTEGER", nullable: false),
                    TotpSecret = table.Column<string>(type: "TEXT", nullable: false),
                    TotpEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastSignIn = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key on the user's Guid.
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // PlanShapes is created after Plans because its foreign key needs that table. Ord is a
            // REAL order key, and Data holds the shape as text. JobId is indexed but has no
            // foreign key: a shape is removed only through its plan, which in turn is removed with
            // its job.
            migrationBuilder.CreateTable(
                name: "PlanShapes",
                columns: table => new
                {
                    PlanId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    JobId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Ord = table.Column<double>(type: "REAL", nullable: false),
                    Data = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key (PlanId, Id) matches HasKey in the model. The same shape
                    // Id may appear under two different plans but only once within one plan; for
                    // example, (P1, S) and (P2, S) can both exist, but a second (P1, S) is
                    // rejected.
                    table.PrimaryKey("PK_PlanShapes", x => new { x.PlanId, x.Id });
                    // Deleting a plan deletes all of its shape rows.
                    table.ForeignKey(
                        name: "FK_PlanShapes_Plans_PlanId",
                        column: x => x.PlanId,
                        principalTable: "Plans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Up creates the indexes after all tables exist. Their names follow the
            // IX_Table_Column pattern, and each JobId index here matches the HasIndex call in
            // OnJob.
            migrationBuilder.CreateIndex(
                name: "IX_FieldChanges_JobId",
                table: "FieldChanges",
                column: "JobId");

            // This index lets a job's journal be read by JobId without a table scan, even though
            // there is no foreign key on that column.
            migrationBuilder.CreateIndex(
                name: "IX_JobChanges_JobId",
                table: "JobChanges",
                column: "JobId");

            migrationBuilder.CreateIndex(
                name: "IX_JobTasks_JobId",
                table: "JobTasks",
                column: "JobId");

            migrationBuilder.CreateIndex(
                name: "IX_PlanPlacements_JobId",
                table: "PlanPlacements",
                column: "JobId");

            // This index matches HasIndex(x => x.PlanId) on PlanPlacements and serves fetching one
            // plan's placements.
            migrationBuilder.CreateIndex(
                name: "IX_PlanPlacements_PlanId",
                table: "PlanPlacements",
                column: "PlanId");

            migrationBuilder.CreateIndex(
                name: "IX_Plans_JobId",
                table: "Plans",
                column: "JobId");

            // Lets all shapes of a job be selected by JobId directly, without joining through
            // Plans.
            migrationBuilder.CreateIndex(
                name: "IX_PlanShapes_JobId",
                table: "PlanShapes",
                column: "JobId");

            migrationBuilder.CreateIndex(
                name: "IX_PortAssignments_JobId",
                table: "PortAssignments",
                column: "JobId");

            // The TokenHash index is not unique, so the database itself does not prevent two
            // sessions from sharing a hash.
            migrationBuilder.CreateIndex(
                name: "IX_Sessions_TokenHash",
                table: "Sessions",
                column: "TokenHash");

            // The UserId index serves finding all of a user's sessions, for example to list or
            // revoke them.
            migrationBuilder.CreateIndex(
                name: "IX_Sessions_UserId",
                table: "Sessions",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_SoldItems_JobId",
                table: "SoldItems",
                column: "JobId");

            // This is the only unique index in Up. It compares with SQLite's default binary
            // collation, so the check is case-sensitive and two emails that differ only in letter
            // case are both accepted.
            migrationBuilder.CreateIndex(
                name: "IX_Users_Email",
                table: "Users",
                column: "Email",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops the tables Up created, but not Jobs, which belongs to the earlier schema.
            // All rows in these tables are lost.
            migrationBuilder.DropTable(
                name: "Audit");

            migrationBuilder.DropTable(
                name: "DetailTemplates");

            migrationBuilder.DropTable(
                name: "FieldChanges");

            migrationBuilder.DropTable(
                name: "JobChanges");

            migrationBuilder.DropTable(
                name: "JobTasks");

            migrationBuilder.DropTable(
                name: "PlanPlacements");

            // PlanShapes must be dropped before Plans, because its foreign key references Plans.
            migrationBuilder.DropTable(
                name: "PlanShapes");

            migrationBuilder.DropTable(
                name: "PortAssignments");

            migrationBuilder.DropTable(
                name: "Sessions");

            migrationBuilder.DropTable(
                name: "SoldItems");

            migrationBuilder.DropTable(
                name: "Users");

            // Plans is dropped last among the tables, once PlanShapes no longer references it.
            migrationBuilder.DropTable(
                name: "Plans");

            // The columns Up added to older tables are removed after the tables are dropped. Their
            // values are lost, and running Up again brings them back with defaults, not with the
            // old data.
            migrationBuilder.DropColumn(
                name: "Address",
                table: "Locations");

            migrationBuilder.DropColumn(
                name: "Issues",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "Settings",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "Submittals",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "BusAddress",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "EnclosureId",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "Hostname",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "ParentId",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "RackHeight",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "RackUnit",
                table: "Devices");

            // Any company standards saved since Up are lost. Running Up again restores the column
            // as NULL for every company.
            migrationBuilder.DropColumn(
                name: "Standards",
                table: "Companies");
        }
    }
}
