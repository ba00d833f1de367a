using Headend.Core.Common;
using Headend.Core.Plans;
using Headend.Core.Scheduling;

namespace Headend.Core.Jobs;

/// <summary>
/// The in-memory graph of one job: its records as loaded, read through the queries in
/// JobDesign.Queries.cs and changed through the edits in JobDesign.Edits.cs. A record taken out
/// goes into <see cref="Removed"/> until the session saves; a plan whose shapes or pins changed
/// goes into <see cref="TouchedPlans"/>.
/// </summary>
public sealed partial class JobDesign
{
    public JobDesign(Job job, List<Location> locations, List<Door> doors, List<Device> devices,
        List<PortAssignment>? assignments = null, List<Plan>? plans = null, List<PlanPlacement>? placements = null,
        List<SoldItem>? soldItems = null, List<JobTask>? tasks = null, List<FieldChange>? fieldChanges = null)
    {
        Job = job;
        Locations = locations;
        Doors = doors;
        Devices = devices;
        Assignments = assignments ?? new();
        Plans = plans ?? new();
        Placements = placements ?? new();
        SoldItems = soldItems ?? new();
        Tasks = tasks ?? new();
        FieldChanges = fieldChanges ?? new();
    }

    public Job Job { get; }
    public List<Location> Locations { get; }
    public List<Door> Doors { get; }
    public List<Device> Devices { get; }
    public List<PortAssignment> Assignments { get; }
    public List<Plan> Plans { get; }
    public List<PlanPlacement> Placements { get; }
    public List<SoldItem> SoldItems { get; }
    public List<JobTask> Tasks { get; }
    public List<FieldChange> FieldChanges { get; }

    /// <summary>Records taken out of the design since the last save; the session deletes them.</summary>
    public List<Entity> Removed { get; } = new();

    /// <summary>
    /// Plans whose shapes or placements changed since the last save. Guid.Empty stands for every
    /// plan.
    /// </summary>
    public HashSet<Guid> TouchedPlans { get; } = new();
}
