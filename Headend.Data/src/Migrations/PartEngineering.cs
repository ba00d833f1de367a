/*
 * Adds a required Engineering text column to the Parts table and records the whole data model as
 * it stands afterwards, for an Entity Framework Core context whose columns use TEXT and INTEGER
 * store types. Up and Down are the forward and reverse steps the migrator runs. BuildTargetModel
 * changes nothing in the database; it describes every entity, key, index, relationship and seed
 * row as they are once Up has run. The DbContext and Migration attributes bind the class to its
 * context and give the id that orders it among migrations and is recorded in the history table
 * once applied.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Headend.Data;

#nullable disable

namespace Headend.Data.Migrations
{
    [DbContext(typeof(HeadendDbContext))]
    [Migration("20261117184047_PartEngineering")]
    /// <inheritdoc />
    public partial class PartEngineering : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows need a value for the new NOT NULL column, so the empty-string default
            // fills them in; without a default, adding the column would fail on a table that
            // already has rows. New rows still send their own value, since the model below marks
            // the property required but sets no database default.
            migrationBuilder.AddColumn<string>(
                name: "Engineering",
                table: "Parts",
                type: "TEXT",
                nullable: false,
                defaultValue: "");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up by removing the column. Any Engineering text stored since Up ran is
            // lost, and running Up again only refills the empty default.
            migrationBuilder.DropColumn(
                name: "Engineering",
                table: "Parts");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Each fluent call returns a builder that is not needed, so every result is discarded
            // with _ and only the configuration side effect counts. The annotation records the EF
            // Core version the model was built with.
            _ = modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

            // Company carries only a key and a Name. The CompanyId columns on other entities have
            // no relationship to this table in this model, so they are plain values.
            _ = modelBuilder.Entity("Headend.Core.Common.Company", b =>
            {
                // Guid keys marked ValueGeneratedOnAdd are filled in by EF on the client when an
                // entity is added with an empty Guid, so no database default is involved.
                _ = b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.ToTable("Companies");

                // Seed rows are matched by key, so the fixed Id lets a later change to Name show
                // up as an update rather than a delete and insert. This migration's Up inserts
                // nothing, so the row was written by an earlier one.
                _ = b.HasData(
                    new
                    {
                        Id = new Guid("00000000-0000-0000-0000-000000000001"),
                        Name = "Default"
                    });
            });

            // Each device belongs to a Job through the required JobId and can also hold closet,
            // door, room and part ids as nullable Guids. Only JobId is tied to a relationship
            // further down, so the other ids are plain columns in this model.
            _ = modelBuilder.Entity("Headend.Core.Jobs.Device", b =>
            {
                _ = b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid?>("ClosetId")
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("CompanyId")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("CreatedBy")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Description")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid?>("DoorId")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Gateway")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("IpAddress")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("JobId")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("MacAddress")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Notes")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid?>("PartId")
                    .HasColumnType("TEXT");

                // The model sets no range on Quantity or SortOrder, so the database accepts zero
                // or negative values.
                _ = b.Property<int>("Quantity")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Responsibility")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // As a concurrency token, the Revision value read with the entity goes into the
                // WHERE clause of each UPDATE and DELETE. If another writer changed the row first,
                // no row matches and SaveChanges throws DbUpdateConcurrencyException. The value is
                // not store-generated, so the application must change Revision itself for a later
                // writer to see a conflict.
                _ = b.Property<int>("Revision")
                    .IsConcurrencyToken()
                    .HasColumnType("INTEGER");

                _ = b.Property<Guid?>("RoomId")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("SerialNumber")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("SortOrder")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Subnet")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Tag")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("TypeKey")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("UpdatedBy")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                // None of these indexes is unique. They speed lookups by door, job and part but do
                // not block duplicates.
                _ = b.HasIndex("DoorId");

                _ = b.HasIndex("JobId");

                _ = b.HasIndex("PartId");

                _ = b.ToTable("Devices");
            });

            // Door shares Device's job, closet and room ids but has no part or network fields.
            // Devices point to a door through their own DoorId; there is no navigation from the
            // door.
            _ = modelBuilder.Entity("Headend.Core.Jobs.Door", b =>
            {
                _ = b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid?>("ClosetId")
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("CompanyId")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("CreatedBy")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Description")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Detail")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("DoorType")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("JobId")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Notes")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Revision")
                    .IsConcurrencyToken()
                    .HasColumnType("INTEGER");

                _ = b.Property<Guid?>("RoomId")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("SortOrder")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Tag")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("UpdatedBy")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("JobId");

                _ = b.ToTable("Doors");
            });

            // DoorPreset has no JobId, so a preset stands apart from any job. Its line items are
            // DoorPresetItem rows, joined through the Items relationship below.
            _ = modelBuilder.Entity("Headend.Core.Jobs.DoorPreset", b =>
            {
                _ = b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("CompanyId")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("CreatedBy")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("DoorType")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Revision")
                    .IsConcurrencyToken()
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("UpdatedBy")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.ToTable("DoorPresets");
            });

            // A preset item has the TypeKey, Quantity, Responsibility and optional PartId columns
            // a Device also has, but no audit fields and no Revision. Edits to an item therefore
            // get no concurrency check of their own.
            _ = modelBuilder.Entity("Headend.Core.Jobs.DoorPresetItem", b =>
            {
                _ = b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid?>("PartId")
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("PresetId")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Quantity")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Responsibility")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("TypeKey")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("PresetId");

                _ = b.ToTable("DoorPresetItem");
            });

            // Job is the parent of the Device, Door and Location rows through their JobId. Each
            // descriptive field is a required string, so a blank value must be an empty string,
            // not null.
            _ = modelBuilder.Entity("Headend.Core.Jobs.Job", b =>
            {
                _ = b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("AccessPlatform")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("CompanyId")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("CreatedBy")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Customer")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("GeneralContractor")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("JobNumber")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Notes")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("ProjectManager")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Q360ProjectId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Revision")
                    .IsConcurrencyToken()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("SiteCity")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("SiteState")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("SiteStreet")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("SiteZip")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("UpdatedBy")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("VideoPlatform")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                // A composite, non-unique index. It serves filters on CompanyId alone or on
                // CompanyId with JobNumber, but not on JobNumber alone. Two jobs in one company
                // may share a number.
                _ = b.HasIndex("CompanyId", "JobNumber");

                _ = b.ToTable("Jobs");
            });

            // ParentId is a nullable Guid with no relationship or index declared, so the database
            // does not check that it names an existing Location. IsCloset is a bool stored as
            // INTEGER.
            _ = modelBuilder.Entity("Headend.Core.Jobs.Location", b =>
            {
                _ = b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("CompanyId")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("CreatedBy")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<bool>("IsCloset")
                    .HasColumnType("INTEGER");

                _ = b.Property<Guid>("JobId")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Kind")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Number")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid?>("ParentId")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Revision")
                    .IsConcurrencyToken()
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("SortOrder")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("UpdatedBy")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("JobId");

                _ = b.ToTable("Locations");
            });

            // Part is the entity Up changes. Its Parts table also holds the owned Q360 columns
            // configured further down.
            _ = modelBuilder.Entity("Headend.Core.Library.Part", b =>
            {
                _ = b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Category")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("CompanyId")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("CreatedBy")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Description")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // Matches the column added in Up: required TEXT with no model default. A null
                // value is rejected by the NOT NULL column when saved, so code creating a Part
                // must supply a string, even an empty one.
                _ = b.Property<string>("Engineering")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("EngineeringNotes")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Manufacturer")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PartNumber")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Revision")
                    .IsConcurrencyToken()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Source")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("SubCategory")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("UpdatedBy")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                // Both Part indexes lead with CompanyId, so searches by manufacturer or part
                // number are served within one company. Neither index is unique.
                _ = b.HasIndex("CompanyId", "Manufacturer");

                _ = b.HasIndex("CompanyId", "PartNumber");

                _ = b.ToTable("Parts");
            });

            // The non-unique Code index lets a code be looked up without knowing its part, and the
            // same code can lead to more than one Part.
            _ = modelBuilder.Entity("Headend.Core.Library.PartAlias", b =>
            {
                _ = b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Code")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Kind")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("PartId")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("Code");

                _ = b.HasIndex("PartId");

                _ = b.ToTable("PartAlias");
            });

            // A PartDocument row keeps only metadata and a StorageKey for each attached file; the
            // file's content is not a column here.
            _ = modelBuilder.Entity("Headend.Core.Library.PartDocument", b =>
            {
                _ = b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("AddedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("AddedBy")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("FileName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Kind")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("PartId")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("StorageKey")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("PartId");

                _ = b.ToTable("PartDocument");
            });

            // Relationships are set in a second pass over the entities declared above. Repeated
            // Entity calls for one type add to its configuration rather than replacing it. A null
            // navigation name with a bare WithMany() means neither Device nor Job has a navigation
            // property, so the link exists only through JobId. IsRequired keeps JobId mandatory,
            // and deleting a Job deletes its Devices.
            _ = modelBuilder.Entity("Headend.Core.Jobs.Device", b =>
            {
                _ = b.HasOne("Headend.Core.Jobs.Job", null)
                    .WithMany()
                    .HasForeignKey("JobId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            _ = modelBuilder.Entity("Headend.Core.Jobs.Door", b =>
            {
                // Same required cascade from Job as for Devices, so deleting a job also removes
                // its Doors.
                _ = b.HasOne("Headend.Core.Jobs.Job", null)
                    .WithMany()
                    .HasForeignKey("JobId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            _ = modelBuilder.Entity("Headend.Core.Jobs.DoorPresetItem", b =>
            {
                // This link names the Items collection on DoorPreset, so a preset's items can be
                // loaded through that navigation. Deleting the preset deletes its items.
                _ = b.HasOne("Headend.Core.Jobs.DoorPreset", null)
                    .WithMany("Items")
                    .HasForeignKey("PresetId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            _ = modelBuilder.Entity("Headend.Core.Jobs.Location", b =>
            {
                // With this cascade, deleting one Job removes its Devices, Doors and Locations in
                // the same operation.
                _ = b.HasOne("Headend.Core.Jobs.Job", null)
                    .WithMany()
                    .HasForeignKey("JobId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            _ = modelBuilder.Entity("Headend.Core.Library.Part", b =>
            {
                // Q360PartInfo is an owned type split into the Parts table itself. It has no key
                // of its own; its PartId maps onto the owning Part's Id column. By EF's naming
                // convention, its columns appear in Parts with a Q360_ prefix.
                _ = b.OwnsOne("Headend.Core.Library.Q360PartInfo", "Q360", b1 =>
                {
                    _ = b1.Property<Guid>("PartId")
                        .HasColumnType("TEXT");

                    _ = b1.Property<string>("Category")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b1.Property<string>("Comment")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b1.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b1.Property<bool>("IsDiscontinued")
                        .HasColumnType("INTEGER");

                    _ = b1.Property<bool>("IsInactive")
                        .HasColumnType("INTEGER");

                    _ = b1.Property<string>("ItemCode")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b1.Property<string>("ItemType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // LastSeenAt and MissingFromLastSync are plain stored values. Nothing in the
                    // model sets them, so whatever fills the Q360 data must keep them current.
                    _ = b1.Property<DateTimeOffset>("LastSeenAt")
                        .HasColumnType("TEXT");

                    _ = b1.Property<string>("Manufacturer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b1.Property<bool>("MissingFromLastSync")
                        .HasColumnType("INTEGER");

                    _ = b1.Property<string>("Notes")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b1.Property<string>("RawPartNumber")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b1.Property<string>("SubCategory")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b1.HasKey("PartId");

                    // This index is created on the Parts table, so parts can be found by their
                    // Q360 item code. It is not unique.
                    _ = b1.HasIndex("ItemCode");

                    _ = b1.ToTable("Parts");

                    // Ownership through PartId ties the owned data to the Part's lifetime: it is
                    // loaded with the Part by default and goes away when the Part row is deleted.
                    _ = b1.WithOwner()
                        .HasForeignKey("PartId");
                });

                // Registers Q360 as the navigation on Part through which the owned data is
                // reached.
                _ = b.Navigation("Q360");
            });

            _ = modelBuilder.Entity("Headend.Core.Library.PartAlias", b =>
            {
                _ = b.HasOne("Headend.Core.Library.Part", null)
                    .WithMany("Aliases")
                    .HasForeignKey("PartId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            _ = modelBuilder.Entity("Headend.Core.Library.PartDocument", b =>
            {
                // Deleting a Part deletes its PartDocument rows. Any file named by a StorageKey
                // lives outside the database and is not touched by this cascade.
                _ = b.HasOne("Headend.Core.Library.Part", null)
                    .WithMany("Documents")
                    .HasForeignKey("PartId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            // Marks Items, set up by the relationship above, as the collection navigation on
            // DoorPreset.
            _ = modelBuilder.Entity("Headend.Core.Jobs.DoorPreset", b =>
            {
                _ = b.Navigation("Items");
            });

            // Aliases and Documents are the collection navigations named in the PartAlias and
            // PartDocument relationships above. Deleting a Part cascades through both.
            _ = modelBuilder.Entity("Headend.Core.Library.Part", b =>
            {
                _ = b.Navigation("Aliases");

                _ = b.Navigation("Documents");
            });
        }
    }
}
