namespace Headend.Core.Design;

using Headend.Core.Drawing;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Core.Plans;

/// <summary>
/// Projects 600-0002's wire schedule out of the model. Every run is measured the same way the schedule
/// measures it: along the job's CAD pathways from the device to the closet, plus the drop in the wall,
/// plus the project standard's slack and waste. Network cable feeds the PoE devices; door cable feeds
/// the door hardware.
/// <para>
/// The pathway layer is drawn by hand, so a run the drawing doesn't connect falls back to the
/// crow-flies distance rather than showing nothing - and says it did.
/// </para>
/// </summary>
/// <remarks>
/// Two pathway layers aren't measured along. Cross-plan cable - the fibre from the device closet down
/// to the MDF, the tie between two floors - runs between plans that don't share a page: the model has
/// no line joining them. And where a detail sheet has its own pathway layer, that layout isn't the
/// building, so it isn't followed. A run whose closet isn't marked on the device's own plan isn't
/// answered at all: <c>FollowsPathway</c> is false, the run carries no length, and its note says why.
/// </remarks>
public static class CableRuns
{
    public sealed record Run(
        Guid TargetId,
        bool IsDoor,
        string Name,
        Guid ClosetId,
        string Closet,                 // resolved name, "" if the device hasn't been homed
        string Cable,                  // the settings' cable letter
        bool Network,                  // true = network cable, false = door cable
        string Plan,                   // the drawing the device is placed on
        double? Horizontal,            // device → closet, along the pathway, feet
        double? Length,                // horizontal + vertical + both slacks, × waste, feet
        bool FollowsPathway,           // false = crow-flies fallback (not drawn yet)
        string Note);                  // why it isn't answered, when it isn't

    public sealed record Total(string Cable, string Description, int Runs, double Feet, int Missing)
    {
        /// <summary>600-0002 sells cable in 1000-foot boxes.</summary>
        public int Boxes => (int)Math.Ceiling(Feet / 1000.0);
    }

    public static List<Run> All(JobDesign job, PartIndex parts)
    {
        Dictionary<Guid, Router> routers = [];
        DesignSettings s = job.Job.Settings;
        Dictionary<Guid, Plan> plans = job.Plans.ToDictionary(p => p.Id);

        List<Run> runs = [];

        foreach (Door door in job.Doors.OrderBy(d => d.SortOrder))
        {
            PlanPlacement? pin = job.PlacementOf(door.Id);
            List<Device> on = [.. job.DevicesOn(door)];
            // A door gets one door-cable run if any of its devices does not need PoE; each device
            // that does need PoE gets its own network run, all homed to the door's closet and
            // measured from the door's placement.
            if (on.Any(d => PoeDesigner.NeedsPoe(d, parts) is false))
                runs.Add(Run(door.Id, true, "Door " + door.Tag, door.ClosetId, pin, false));
            foreach (Device d in on.Where(d => PoeDesigner.NeedsPoe(d, parts)))
                runs.Add(Run(d.Id, false, DesignCheck.Name(job, d), door.ClosetId, pin, true) with { IsDoor = false });
        }
        foreach (Device device in job.StandaloneDevices)
            runs.Add(Run(device.Id, false, DesignCheck.Name(job, device),
                device.ClosetId, job.PlacementOf(device.Id), PoeDesigner.NeedsPoe(device, parts)));

        return runs;

        // One router per plan, built lazily and cached, because building one is quadratic in
        // segments and in nodes.
        Router RouterFor(Plan p) => routers.TryGetValue(p.Id, out Router? r) ? r : routers[p.Id] = new Router(p);

        Run Run(Guid targetId, bool isDoor, string name, Guid? closetId, PlanPlacement? pin, bool network)
        {
            string cable = network ? s.NetworkCable : s.DoorCable;
            Location? closet = job.FindLocation(closetId);
            string closetName = closet?.Label ?? "";

            // Unhomed runs carry an empty closet id and name and no length, and Totals counts them
            // as missing.
            if (closetId is null || closet is null)
                return new Run(targetId, isDoor, name, Guid.Empty, "", cable, network, "", null, null, false,
                    "Doesn't home to a closet");
            if (pin is null || !plans.TryGetValue(pin.PlanId, out Plan? plan))
                return new Run(targetId, isDoor, name, closet.Id, closetName, cable, network, "", null, null, false,
                    "Not placed on a plan");

            // the closet that serves it: the one marked on the *device's* plan. A cross-plan run
            // (checkpoint → MDF is the usual case) has no common page to measure on
            CadEntity? there = plan.Entities.FirstOrDefault(e =>
                e.LocationId == closet.Id && e.Points.Count > 0);
            // Only a closet marked on the device's own plan, with at least one point, can be
            // measured to; its first point is taken as the closet's position.
            if (there is null)
            {
                // say which case it is, because they read opposite ways: a closet marked on another
                // page wants one more riser between the pages, while a closet marked on *no* page
                // has nothing to measure against
                string why = job.Plans.Any(p => p.Entities.Any(e => e.LocationId == closet.Id))
                    ? "Closet is on another plan (add the riser by hand)"
                    : "Closet not marked on this plan";
                return new Run(targetId, isDoor, name, closet.Id, closetName, cable, network, plan.Name,
                    null, null, false, why);
            }

            (double horizontal, bool followed) = RouterFor(plan).Distance(pin.Position, there.Points[0]);
            // Vertical and both slacks are added before waste is applied, so waste applies to them
            // too. With 80 feet horizontal, 10 vertical, 5 slack and 10% waste: (80 + 10 + 10) ×
            // 1.1 = 110, and the ceiling rounds up to whole feet.
            double length = (horizontal + s.CableVerticalFeet + 2 * s.CableSlackFeet)
                            * (1 + s.CableWastePercent / 100);
            return new Run(targetId, isDoor, name, closet.Id, closetName, cable, network,
                plan.Name, horizontal, Math.Ceiling(length), followed, "");
        }
    }

    /// <summary>
    /// Distances along a drawing's pathway lines. Built once per plan (extracting the pathway of a
    /// hundred devices would otherwise rebuild it a hundred times); nodes are points rounded to the
    /// hundredth of a foot, which is well inside a drawing that was clicked together by hand.
    /// </summary>
    /// <remarks>
    /// Some plans have no pathway drawn at all, so "not followed" is a common case there ("falls back
    /// to crow-flies"), not an exception - and on a floor plan the pathway is *sparse* (a few lines
    /// serving dozens of devices), so the verdict that matters is the run's, not whether some line
    /// connects near its endpoints.
    /// </remarks>
    public sealed class Router
    {
        private const double Join = 1.0; // feet: strapping ends meeting is the same run

        // pathway edges with endpoints, and an adjacency list keyed by rounded point
        private readonly List<(int A, int B, double Length, Pt P1, Pt P2)> _edges = [];
        private readonly List<List<(int Node, double Length)>> _links = [];
        private readonly Dictionary<(long, long), int> _nodes = [];

        public Router(Plan plan)
        {
            // joining the straps at their ENDPOINTS (below) doesn't reproduce 600-0002's model vertices -
            // those are *split at every crossing*, so a strap running through a tie point connects
            // there too. Split each segment where it crosses another, and every intersection becomes a vertex.
            List<(Pt P1, Pt P2)> segments = [.. plan.Entities
                .Where(e => e.Layer == "E-SEC-PATH" && e.Kind is CadKind.Line or CadKind.Polyline)
                .SelectMany(PlanOps.Segments)
                .Where(s => Pt.Distance(s.Item1, s.Item2) > 1e-6)];
            // a detail sheet's own pathway layer isn't the building, so it isn't followed
            if (plan.IsDetailSheet)
                segments.Clear();
            // Every segment starts cut at its own two ends (0 and 1), so a segment that crosses
            // nothing still yields one whole edge.
            List<List<double>> cuts = [.. segments.Select(_ => new List<double> { 0.0, 1.0 })];
            for (int i = 0; i < segments.Count; i++)
                for (int j = i + 1; j < segments.Count; j++)
                    if (Cross(segments[i], segments[j]) is (double a, double b))
                    {
                        cuts[i].Add(a);
                        cuts[j].Add(b);
                    }

            for (int k = 0; k < segments.Count; k++)
            {
                (Pt p1, Pt p2) = segments[k];
                // Distinct drops exact duplicate positions only; near-equal cuts produce tiny
                // pieces, which the length check below drops.
                List<double> ts = [.. cuts[k].Distinct().OrderBy(t => t)];
                for (int i = 0; i + 1 < ts.Count; i++)
                {
                    Pt a = p1 + (p2 - p1) * ts[i];
                    Pt b = p1 + (p2 - p1) * ts[i + 1];
                    double length = Pt.Distance(a, b);
                    if (length < 1e-6) continue;

                    // Nodes are keyed by position rounded to hundredths of a foot, so two pieces
                    // meeting at a crossing share a node and the graph connects there.
                    int na = Node(a), nb = Node(b);
                    _edges.Add((na, nb, length, a, b));
                    Link(na, nb, length);
                }
            }

            // join strap ends that meet within Join but were drawn as separate lines: link every pair
            // of nodes that close together (quadratic, but a plan has tens of nodes, not thousands)
            List<(int Node, Pt P)> nodes = [.. _nodes.Select(kv =>
                (kv.Value, new Pt(kv.Key.Item1 / 100.0, kv.Key.Item2 / 100.0)))];
            // Ends up to Join apart are linked with a short edge of their actual gap, so a
            // hand-drawn gap costs its real distance.
            for (int i = 0; i < nodes.Count; i++)
                for (int j = i + 1; j < nodes.Count; j++)
                {
                    double d = Pt.Distance(nodes[i].P, nodes[j].P);
                    if (d <= Join)
                        Link(nodes[i].Node, nodes[j].Node, d);
                }
        }

        public bool HasPathways => _edges.Count > 0;

        private int Node(Pt p)
        {
            var key = ((long)Math.Round(p.X * 100), (long)Math.Round(p.Y * 100));
            if (_nodes.TryGetValue(key, out int id))
                return id;
            id = _links.Count;
            _links.Add([]);
            _nodes[key] = id;
            return id;
        }

        private void Link(int a, int b, double len)
        {
            // A self-link is skipped, since rounding or joining can map both ends to the same
            // node.
            if (a == b) return;
            _links[a].Add((b, len));
            _links[b].Add((a, len));
        }

        /// <summary>
        /// Where two segments cross, as positions along each (0..1) - or null for parallel or
        /// disjoint lines. A strap that ends in the middle of another then has a vertex at the
        /// crossing, and distances through it are exact rather than routed along the lines' own
        /// endpoints.
        /// </summary>
        private static (double T1, double T2)? Cross((Pt P1, Pt P2) s1, (Pt P1, Pt P2) s2)
        {
            Pt d1 = s1.P2 - s1.P1, d2 = s2.P2 - s2.P1;
            double denom = d1.X * d2.Y - d1.Y * d2.X;
            // Parallel, collinear or zero-length segments are treated as not crossing; overlapping
            // collinear straps meet only through the endpoint joining below.
            if (Math.Abs(denom) < 1e-12) return null;                   // parallel (or a point)
            Pt w = s2.P1 - s1.P1;
            double t1 = (w.X * d2.Y - w.Y * d2.X) / denom;
            double t2 = (w.X * d1.Y - w.Y * d1.X) / denom;
            const double eps = 1e-9;
            // The small tolerance lets a strap that ends exactly on another count as crossing; the
            // clamp keeps the cut inside the segment.
            return (t1 >= -eps && t1 <= 1 + eps && t2 >= -eps && t2 <= 1 + eps)
                ? (Math.Clamp(t1, 0, 1), Math.Clamp(t2, 0, 1))
                : null;
        }

        /// <summary>
        /// Shortest path from a point on the pathway to a point on the pathway: step out across the
        /// page to the nearest strap each end, then along the straps. Falls back to crow-flies (and
        /// says so) when the drawing's pathway doesn't actually reach both ends - several plans have
        /// none drawn at all.
        /// </summary>
        public (double Feet, bool FollowedPathway) Distance(Pt from, Pt to)
        {
            // The fallback distance is right-angle (sum of the X and Y offsets), not the straight
            // line: from (0,0) to (30,40) it is 70 feet, not 50.
            double crow = Math.Abs(to.X - from.X) + Math.Abs(to.Y - from.Y);
            if (_edges.Count == 0)
                return (crow, false);

            var (aEdge, aPt) = Nearest(from);
            var (bEdge, bPt) = Nearest(to);

            double access = Pt.Distance(from, aPt), egress = Pt.Distance(to, bPt);
            double along;
            // When both ends fall on the same edge the distance along it is straight, with no
            // search.
            if (aEdge == bEdge)
                along = Pt.Distance(aPt, bPt);
            else
            {
                // straps don't have to meet on the drawing - different floors' pathways never do,
                // and hand-drawn plans often have the odd gap. Ends within Join are linked; where the
                // pathway still doesn't connect the two ends, the run goes crow-flies.
                (int A, int B, double Length, Pt P1, Pt P2) edgeA = _edges[aEdge],
                    edgeB = _edges[bEdge];
                // The search starts from both ends of the device's edge, each seeded with its
                // distance from the entry point, so the path can leave the edge either way.
                double[] reach = Dijkstra([(edgeA.A, Pt.Distance(aPt, edgeA.P1)), (edgeA.B, Pt.Distance(aPt, edgeA.P2))]);
                // An end the search never reached stays infinite, and the smaller of the two ends
                // is taken; it is infinite only when neither end of the closet's edge connects.
                along = Math.Min(reach[edgeB.A] + Pt.Distance(edgeB.P1, bPt),
                                 reach[edgeB.B] + Pt.Distance(edgeB.P2, bPt));
                if (double.IsPositiveInfinity(along))
                    return (crow, false);
            }

            double total = access + along + egress;
            // A pathway total over one and a half times the fallback is refused: with a fallback
            // of 70 feet, anything past 105 is reported as not followed. When the two points
            // coincide the fallback is zero, so the check is skipped and the pathway total stands.
            if (total > crow * 1.5 && crow >= 1e-9)       // a pathway more than half again as long means
                return (crow, false);                     // it's only a pathway around the corner
            return (total, true);
        }

        private (int Edge, Pt P) Nearest(Pt p)
        {
            // Only called when there is at least one edge, so edge 0 always exists as a starting
            // guess.
            var best = (Edge: 0, P: _edges[0].P1);
            double bestD = double.MaxValue;
            for (int i = 0; i < _edges.Count; i++)
            {
                Pt c = PlanOps.NearestOnSegment(p, _edges[i].P1, _edges[i].P2);
                double d = Pt.Distance(p, c);
                if (d < bestD) { bestD = d; best = (i, c); }
            }
            return best;
        }

        private double[] Dijkstra(List<(int Node, double Length)> sources)
        {
            var dist = Enumerable.Repeat(double.PositiveInfinity, _links.Count).ToArray();
            var pq = new PriorityQueue<int, double>();
            foreach ((int n, double d) in sources)
            {
                if (d >= dist[n]) continue;
                dist[n] = d;
                pq.Enqueue(n, d);
            }
            while (pq.TryDequeue(out int at, out double d))
            {
                // A node can sit in the queue more than once; entries longer than the best
                // distance already settled are stale and skipped.
                if (d > dist[at] + 1e-12) continue;
                foreach ((int next, double len) in _links[at])
                {
                    double nd = d + len;
                    if (nd < dist[next] - 1e-12)
                    {
                        dist[next] = nd;
                        pq.Enqueue(next, nd);
                    }
                }
            }
            return dist;
        }
    }

    public static List<Total> Totals(IEnumerable<Run> runs, IReadOnlyList<CableType> types) =>
    [
        .. runs.GroupBy(r => r.Cable, StringComparer.OrdinalIgnoreCase)
               .OrderBy(g => g.Key)
               .Select(g => new Total(
                    g.Key,
                    types.FirstOrDefault(t => t.Letter.Equals(g.Key, StringComparison.OrdinalIgnoreCase))?.Description ?? "",
                    g.Count(),
                    g.Sum(r => r.Length ?? 0),
                    g.Count(r => r.Length is null))),
    ];
}
