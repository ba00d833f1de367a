/*
 * Writes small CSV files with CRLF line ends and checks three readers: a general contractor's
 * schedule, a Q360 parts list and Q360 job items. The tests assert the records read and how rows
 * are grouped, flagged or skipped. They also check the message given when required key columns are
 * missing.
 */
using Headend.Integrations.Q360;
using Headend.Integrations.Schedule;
using Xunit;

namespace Headend.Tests.Integrations;

public sealed class FileImportTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("headend-files-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Joins the lines with CRLF, adds one after the last, writes them into the test's folder and
    /// returns the path.
    /// </summary>
    private string Write(string name, params string[] lines)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n");
        return path;
    }

    [Fact]
    public void Gc_schedule_csv_gives_activities_grouped_under_section_rows()
    {
        // A row with no activity ID and only a name acts as a section heading, so both activities
        // under it get that group. Dates are month/day/year.
        var path = Write("schedule.csv",
            "Activity ID,Activity Name,Start,Finish,Duration",
            ",Level 2 Fit-out,,,",
            "A100,Rough-in low voltage,3/2/2026,3/13/2026,10d",
            "A110,Ceiling close-in,3/20/2026,3/20/2026,0d");

        var acts = GcScheduleReader.Read(path);

        Assert.Equal(2, acts.Count);
        Assert.Equal(new DateOnly(2026, 3, 2), acts[0].Start);
        Assert.Equal(new DateOnly(2026, 3, 13), acts[0].Finish);
        Assert.False(acts[0].Milestone);
        Assert.All(acts, a => Assert.Equal("Level 2 Fit-out", a.Group));
        Assert.Equal("A110", acts[1].Id);
        // A zero duration ("0d") with start equal to finish reads as a milestone.
        Assert.True(acts[1].Milestone);
    }

    [Fact]
    public void Q360_parts_csv_reads_one_record_per_row()
    {
        var path = Write("parts.csv",
            "Master No.,T,Part No.,Description,Manufacturer,Master Group,Class,Inactive",
            "HID-20,P,920NTNNEK00000,Signo 20 reader,HID,Access Control,Readers,",
            "OLD-1,P,X-1,Old reader,Acme,Access Control,Readers,Y");

        var parts = Q360PartsCsvReader.Read(path);

        Assert.Equal(2, parts.Count);
        Assert.Equal("HID-20", parts[0].ItemCode);
        Assert.Equal("920NTNNEK00000", parts[0].RawPartNumber);
        Assert.Equal("Access Control", parts[0].Category);
        Assert.Equal("Readers", parts[0].SubCategory);
        Assert.Equal(2, parts[0].SourceLine);
        Assert.False(parts[0].IsInactive);
        // An empty Inactive field leaves a part active, while "Y" marks it inactive.
        Assert.True(parts[1].IsInactive);
    }

    [Fact]
    public void Q360_job_items_csv_skips_labor_and_keys_lines_by_con_item()
    {
        var path = Write("job.csv",
            "Project No.,Title,Customer No.,Branch,Order No.,Con Item No.,Con Type,T,Master No.,Vend. PrtNo.,Manufacturer,Description,Qty",
            "P-1042,Main St Clinic,C77,North,1042,1042-1,SALE,P,HID-20,920NTNNEK00000,HID,Signo 20 reader,12",
            "P-1042,Main St Clinic,C77,North,1042,1042-2,SALE,L,LAB-INST,,,Install labor,16",
            "P-1042,Main St Clinic,C77,North,1043,1043-1,CHANGE,P,PS-4,,Altronix,Power supply,1");

        var job = Q360JobItemsCsvReader.Read(path);

        Assert.Equal("P-1042", job.ProjectNo);
        Assert.Equal("Main St Clinic", job.Title);
        // The T = L row is labor: it is counted and left out. The lines kept are keyed by Con Item
        // No., including the row from another order number.
        Assert.Equal(1, job.SkippedLabor);
        Assert.Equal(["1042-1", "1043-1"], job.Lines.Select(l => l.LineKey));
        Assert.Equal(12m, job.Lines[0].Quantity);
        Assert.Equal("920NTNNEK00000", job.Lines[0].PartNumber);
        Assert.Equal("PS-4", job.Lines[1].PartNumber);   // no vendor part number: the master number stands in
    }

    [Fact]
    public void Q360_job_items_csv_without_its_key_columns_says_what_to_show()
    {
        var path = Write("job.csv", "Project No.,Master No.,Qty,Description", "P-1,X,1,Thing");
        var ex = Assert.Throws<InvalidDataException>(() => Q360JobItemsCsvReader.Read(path));
        // The header has neither Con Item No. nor Order No. and Line No., and the message names
        // those columns.
        Assert.Contains("Con Item No. (or Order No. and Line No.)", ex.Message);
    }
}
