using Headend.Core.Drawing;

namespace Headend.Core.Jobs;

/// <summary>
/// The knobs you turn when building the design, plus the headend components you picked
/// (different parts for this job, pulled off the part list at the bottom).
/// Stored as JSON on the job, so a new knob here doesn't need a database change.
/// </summary>
public sealed class DesignSettings : IHeadendParts
{
    // --------- Parts for this job (nothing checked off = use your normal parts) ----------

    /// <summary>Part used for the main controller.</summary>
    public Guid? ControllerPartId   { get; set; }

    /// <summary>Part used for the main board that reads the readers.</summary>
    public Guid? ReaderBoardPartId  { get; set; }

    /// <summary>Part used for the boards that read the door (request to exit, door position).</summary>
    public Guid? InputBoardPartId   { get; set; }

    /// <summary>Part used for the boards that switch strikes, locks and sirens.</summary>
    public Guid? OutputBoardPartId  { get; set; }

    /// <summary>Part used for the power supply.</summary>
    public Guid? PowerSupplyPartId  { get; set; }

    /// <summary>Part used for the closet enclosure.</summary>
    public Guid? EnclosurePartId    { get; set; }

    /// <summary>Part used for battery backup.</summary>
    public Guid? BatteryPartId      { get; set; }

    /// <summary>Part used for the power panel.</summary>
    public Guid? PowerDistributionPartId { get; set; }

    /// <summary>Part used for the network switch.</summary>
    public Guid? SwitchPartId { get; set; }

    /// <summary>Minutes per hour the system can be in alarm and still be within NFPA 72</summary>
    public double AlarmMinutes { get; set; }

    /// <summary>
    /// Every cable you use on these jobs, with the color, STC and FT4 ratings. Shown and
    /// edited under the part list. Empty means use the built-in list.
    /// </summary>
    public List<CableType>? CableTypes { get; set; }

    /// <summary>
    /// Sheet size in inches for the PDF: enter whatever paper you use to get what will print.
    /// </summary>
    public double? SheetWidth { get; set; }
    /// <summary>
    /// Same units as SheetWidth. Either one left null means the value was never entered, so nothing
    /// here fills in a default sheet size.
    /// </summary>
    public double? SheetHeight { get; set; }

    /// <summary>
    /// Start of the sheet number on the drawings.
    /// </summary>
    public string? SheetNumberPrefix { get; set; }

    // The part list for this job. IHeadendParts puts the part fields the drawings use in at
    // the same names they already have, so every drawing keeps what it does now.
    public string MainSetupName { get; set; } = "Setup 1";

    /// <summary>
    /// Parts for the job's own setup that the drawing doesn't draw. Each HeadendSetup keeps its own
    /// list, and ForCloset replaces this one with the setup's copy.
    /// </summary>
    public List<SetupPart> ExtraParts { get; set; } = new();

    /// <summary>
    /// On a job with more than one headend: one list per headend, with that headend's own closets
    /// and drawings. Empty means every closet uses the job's own parts.
    /// </summary>
    public List<HeadendSetup> Setups { get; set; } = new();

    /// <summary>
    /// Which known headend each closet uses. Keyed by closet id.
    /// </summary>
    public Dictionary<Guid, Guid> ClosetSetups { get; set; } = new();

    /// <summary>Extra cable for each drop once it's through the pull string</summary>
    public double CableSlackFeet      { get; set; } = 10;

    /// <summary>
    /// Extra cable per drop for the run up and down a wall: about 12 feet for a 9 foot wall.
    /// </summary>
    public double CableVerticalFeet   { get; set; } = 12;

    /// <summary>Extra each reel run takes on, so the job doesn't run out short</summary>
    public double CableWastePercent   { get; set; } = 10;

    /// <summary>Longest an RS-485 network run can be before a repeater is needed</summary>
    public double MaxNetworkRunFeet   { get; set; } = 295;

    /// <summary>Longest a run between the boards and a door can be</summary>
    public double MaxDoorRunFeet      { get; set; } = 500;

    /// <summary>How long the door hardware is expected to run on battery alone</summary>
    public double StandbyHours        { get; set; } = 4;

    /// <summary>Multiplier put on the calculated battery capacity</summary>
    public double SpareFactor         { get; set; } = 1.25;

    /// <summary>Written on the drawing title block</summary>
    public string  SpecReference     { get; set; } = "";

    /// <summary>Starting bus address before the panel description gets added</summary>
    public int     FirstBusAddress    { get; set; } = 1;

    /// <summary>Cable used for the door connections</summary>
    public string  DoorCable          { get; set; } = "A";

    /// <summary>Cable used for the network trunk</summary>
    public string  NetworkCable       { get; set; } = "E";

    /// <summary>
    /// Whether the island drawing includes the network switch and the fiber trunk between closets.
    /// </summary>
    public bool ShowNetworkOnDrawings { get; set; } = true;

    /// <summary>
    /// Return a copy. Code that compares usually keeps a copy of the settings so it knows
    /// exactly what the drawings were last built with, and a shallow copy leaves both
    /// copies pointing at the same cable list. Changing the cables then also changes the very
    /// thing it was comparing against, and the comparison finds nothing wrong.
    /// </summary>
    public DesignSettings Clone()
    {
        // MemberwiseClone copies every scalar and string, and it shares every list and dictionary.
        // Each collection below gets replaced so that editing the copy never reaches back into
        // this instance.
        var c = (DesignSettings)MemberwiseClone();
        // The "with { }" expression makes a new record for each cable type. A null list stays
        // null, so "use the built-in list" keeps its meaning.
        c.CableTypes = CableTypes?.Select(t => t with { }).ToList();
        c.ExtraParts = ExtraParts.Select(x => x.Clone()).ToList();
        // Each setup gets cloned along with its own ExtraParts. A stored snapshot then stays fixed
        // while the live setups are edited.
        c.Setups = Setups.Select(x => x.Clone()).ToList();
        // This is a new dictionary with the same closet-to-setup pairs. The keys and values are
        // Guids, so they are copied by value.
        c.ClosetSetups = new(ClosetSetups);
        return c;
    }

    // ----------------------------------------------------------------------------------
    // Which headend a closet gets built with
    // ----------------------------------------------------------------------------------

    /// The part list for the closet with this id, or the job's own left alone. Other
    /// settings Setup 2 can't change: the cable runs, power, drive times.
    public IHeadendParts SetupFor(Guid closetId)
    {
        // A closet only gets a setup when its mapping exists and the id still matches a setup in
        // Setups. If the setup was deleted, or the mapping points at nothing, the closet quietly
        // falls back to the job's own parts.
        if (ClosetSetups.TryGetValue(closetId, out Guid id)
            && Setups.FirstOrDefault(x => x.Id == id) is { } headend)
            return headend;
        // This also covers a closet id that isn't in the map at all, and a job with no Setups.
        return this;
    }
    /// <summary>
    /// A closet on the job's own parts shows MainSetupName. A closet on a setup shows that setup's
    /// Name, even when that name is blank.
    /// </summary>
    public string SetupNameFor(Guid closetId)
        => (SetupFor(closetId) as HeadendSetup)?.Name ?? MainSetupName;
    /// This job's settings, with that closet's own part list set onto it: what the closet
    /// drawing and the equipment list are built from.
    public DesignSettings ForCloset(Guid closetId)
    {
        // The check below tests reference equality against this. Only the fallback path in
        // SetupFor returns this instance.
        IHeadendParts use = SetupFor(closetId);
        // The caller receives the live settings, not a copy. Changing the result here changes the
        // job.
        if (use == (IHeadendParts)this) return this;        // the job's own list. No copy needed
        // The clone has to come before the Copy call. Otherwise the setup's parts would be written
        // onto the job's own settings.
        DesignSettings s = Clone();
        // Only the part ids and ExtraParts come from the setup. Cable, power, run-length and sheet
        // settings stay as the job has them.
        IHeadendParts.Copy(use, s);
        return s;
    }
}

/// <summary>
/// Every head end setup on a job gets the same parts fields, so a drawing and the
/// equipment list work the same for any setup as they do on the job itself.
/// </summary>
public interface IHeadendParts
{
    /// <summary>
    /// Every member here has to be set in Copy. A field added to this interface but left out of
    /// Copy would silently keep the job's value on a setup closet.
    /// </summary>
    Guid? ControllerPartId { get; set; }
    Guid? ReaderBoardPartId { get; set; }
    Guid? InputBoardPartId { get; set; }
    Guid? OutputBoardPartId { get; set; }
    Guid? PowerSupplyPartId { get; set; }
    Guid? EnclosurePartId { get; set; }
    Guid? BatteryPartId { get; set; }
    Guid? PowerDistributionPartId { get; set; }
    Guid? SwitchPartId { get; set; }
    List<SetupPart> ExtraParts { get; set; }

    /// <summary>Set one headend's parts onto another's settings. This is how a closet's drawing and equipment list are made for its headend.</summary>
    static void Copy(IHeadendParts from, IHeadendParts to)
    {
        to.ControllerPartId = from.ControllerPartId;
        to.ReaderBoardPartId = from.ReaderBoardPartId;
        to.InputBoardPartId = from.InputBoardPartId;
        to.OutputBoardPartId = from.OutputBoardPartId;
        to.PowerSupplyPartId = from.PowerSupplyPartId;
        to.EnclosurePartId = from.EnclosurePartId;
        to.BatteryPartId = from.BatteryPartId;
        to.PowerDistributionPartId = from.PowerDistributionPartId;
        to.SwitchPartId = from.SwitchPartId;
        // The ExtraParts list is deep-copied so that editing the target's extra parts can't change
        // the source setup or job.
        to.ExtraParts = from.ExtraParts.Select(x => x.Clone()).ToList();
    }
}

/// <summary>
/// One head end setup: a name, and the same parts fields the job itself has. On a job
/// with more than one setup (Setup 1, Setup 2), a closet can be built with one of these.
/// </summary>
public sealed class HeadendSetup : IHeadendParts
{
    /// <summary>
    /// A new id is made on every construction. A JSON reader overwrites it when it loads a stored
    /// setup, so ClosetSetups keys stay valid across saves.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    // Same names as the job's part fields, so every drawing and the equipment list
    // work out the same for a setup as they do for the job's own ones.
    public Guid? ControllerPartId { get; set; }
    public Guid? ReaderBoardPartId { get; set; }
    public Guid? InputBoardPartId { get; set; }
    public Guid? OutputBoardPartId { get; set; }
    public Guid? PowerSupplyPartId { get; set; }
    public Guid? EnclosurePartId { get; set; }
    public Guid? BatteryPartId { get; set; }
    public Guid? PowerDistributionPartId { get; set; }
    public Guid? SwitchPartId { get; set; }
    public List<SetupPart> ExtraParts { get; set; } = new();
    /// <summary>
    /// MemberwiseClone keeps the same Id, so a cloned setup still matches the closets mapped to it.
    /// </summary>
    public HeadendSetup Clone() { var c = (HeadendSetup)MemberwiseClone(); c.ExtraParts = ExtraParts.Select(x => x.Clone()).ToList(); return c; }
}

/// <summary>
/// An extra part the job needs but the drawing doesn't draw (fuses, LEDs, a local
/// DPST switch). How many are counted depends on Per.
/// </summary>
public sealed class SetupPart
{
    public Guid PartId { get; set; }

    /// <summary>How many of the part.</summary>
    public int Quantity { get; set; } = 1;

    /// <summary>
    /// This defaults to the enum's zero value when it isn't set.
    /// </summary>
    public SetupPer Per { get; set; }

    /// <summary>With Per = CableReel, how many drops come off one reel before another is needed.</summary>
    public int Every { get; set; } = 8;

    /// <summary>
    /// Every field here is a value type, so a shallow copy is a full copy.
    /// </summary>
    public SetupPart Clone() => (SetupPart)MemberwiseClone();
}
