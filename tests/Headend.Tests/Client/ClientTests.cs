/*
 * Tests client-side behaviour without a real server: plan snapshot diffs and how they apply back,
 * copying a plan onto an existing object graph, certificate pinning, and what RemoteJobSession
 * posts when it saves. The save test routes ServerConnection through an in-memory
 * HttpMessageHandler, so sign-in, the posted change set and the follow-up update poll never leave
 * the process. Each test builds its own plans, doors and certificates, so no state is shared
 * between tests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Headend.Client;
using Headend.Core.Accounts;
using Headend.Core.Jobs;
using Headend.Core.Plans;
using Headend.Data.Api;
using Xunit;

namespace Headend.Tests.Client;

public class PlanSnapTests
{
    /// <summary>
    /// A two-point horizontal line from x to x + 1, so Line(0), Line(1) and Line(2) differ only in
    /// their points.
    /// </summary>
    private static CadEntity Line(double x) => new() { Kind = CadKind.Line, Points = [new Pt(x, 0), new Pt(x + 1, 0)] };

    [Fact]
    public void DiffOfEditedPlanAppliesBackToTheEdit()
    {
        var plan = new Plan { Name = "Level 1", Entities = [Line(0), Line(1), Line(2)] };
        var before = PlanSnap.Of(plan);
        // Comparing a snapshot with one taken from the unchanged plan gives null, meaning there is
        // nothing to send.
        Assert.Null(PlanSnap.Diff(before, PlanSnap.Of(plan)));

        // Four edits: the name, a point inside the first shape, removal of the third shape and a
        // new shape appended at the end.
        plan.Name = "Level 2";
        plan.Entities[0].Points[1] = new Pt(9, 9);
        plan.Entities.RemoveAt(2);
        plan.Entities.Add(Line(5));
        var after = PlanSnap.Of(plan);
        var patch = PlanSnap.Diff(before, after)!;

        // The item ops come out in exactly this order: "set" for the edited first shape, "add" for
        // Line(5), then "del" for the removed Line(2).
        var ops = patch["entities"]!["$items"]!.AsArray().Select(i => (string)i!["op"]!).ToList();
        Assert.Equal(["set", "add", "del"], ops);
        // Applying the patch to the old snapshot must rebuild the new one field for field, and
        // touched holds one entry for each of the three shapes the ops name.
        var (applied, touched) = before.Apply(patch, new());
        Assert.Equal(after.Rest, applied.Rest);
        Assert.Equal(after.Order, applied.Order);
        Assert.Equal(after.Shapes, applied.Shapes);
        Assert.Equal(3, touched.Count);
    }

    [Fact]
    public void OnlyAReorderOfKeptShapesSaysOrder()
    {
        var (a, b, c) = (Line(0), Line(1), Line(2));
        var plan = new Plan { Entities = [a, b, c] };
        var before = PlanSnap.Of(plan);
        // Dropping b leaves a before c, so only a deletion is recorded; putting b ahead of a
        // changes the order of shapes on both sides, and only that case adds "$order".
        plan.Entities = [a, c];
        var dropped = PlanSnap.Diff(before, PlanSnap.Of(plan));
        plan.Entities = [b, a, c];
        var swapped = PlanSnap.Diff(before, PlanSnap.Of(plan));
        Assert.False(dropped!["entities"]!.AsObject().ContainsKey("$order"));
        Assert.True(swapped!["entities"]!.AsObject().ContainsKey("$order"));
    }

    [Fact]
    public void MatchesTreatsNullHashAsMustNotExist()
    {
        var e = Line(0);
        var snap = PlanSnap.Of(new Plan { Entities = [e] });
        // The hash is computed the same way Matches compares it: JsonMerge.Fingerprint over the
        // shape's stored JSON.
        var hash = JsonMerge.Fingerprint(JsonNode.Parse(snap.Shapes[e.Id]));
        // A null hash means "must not exist": it passes for an id the snapshot lacks and fails for
        // one it holds.
        Assert.True(snap.Matches("", new() { [e.Id] = hash, [Guid.NewGuid()] = null! }));
        Assert.False(snap.Matches("", new() { [e.Id] = null! }));
        // A wrong first argument fails even when no shape hashes are given.
        Assert.False(snap.Matches("not-the-hash", new()));
    }
}

public class InPlaceTests
{
    [Fact]
    public void CopyKeepsChildObjectsByIdAndTakesSourceOrder()
    {
        var kept = new CadEntity { Text = "old" };
        var target = new Plan { Name = "A", Entities = [kept, new CadEntity()] };
        // Clone keeps the Id, so newer is matched to kept while carrying different text.
        var newer = kept.Clone(); newer.Text = "new";
        var added = new CadEntity();
        // The source shares the target's Id and lists the entities in the opposite order, with a
        // new entity in place of the target's second one.
        var source = new Plan { Id = target.Id, Name = "B", Entities = [added, newer] };

        var list = target.Entities;
        InPlace.Copy(target, source, skip: nameof(Plan.Name));

        // The skipped Name is left alone, and the same list instance and the same kept object are
        // reused. kept takes the source's text, the entities follow the source order, and the
        // target's unmatched entity is gone.
        Assert.Equal("A", target.Name);
        Assert.Same(list, target.Entities);
        Assert.Equal([added.Id, kept.Id], target.Entities.Select(e => e.Id));
        Assert.Same(kept, target.Entities[1]);
        Assert.Equal("new", kept.Text);
    }
}

public class ServerConnectionCertificateTests
{
    private static X509Certificate2 SelfSigned()
    {
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=headend-test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    [Fact]
    public void UntrustedCertificatePassesOnlyWithItsPinnedFingerprint()
    {
        using var cert = SelfSigned();
        // The fingerprint in the pinned form: uppercase hex pairs of the SHA-256 hash, joined by
        // colons.
        var fingerprint = string.Join(":", cert.GetCertHash(HashAlgorithmName.SHA256).Select(b => b.ToString("X2")));
        // Only ValidateCertificate is called, so the address is never contacted.
        using var conn = new ServerConnection("https://127.0.0.1:1", Path.GetTempPath());

        // Without policy errors the check passes even with no certificate at all.
        Assert.True(conn.ValidateCertificate(null, SslPolicyErrors.None));
        // A chain error with no pin fails and leaves the certificate's fingerprint in
        // LastUntrustedFingerprint.
        Assert.False(conn.ValidateCertificate(cert, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.Equal(fingerprint, conn.LastUntrustedFingerprint);

        // A lowercase pin still matches, so the comparison ignores case.
        conn.PinnedFingerprint = fingerprint.ToLowerInvariant();
        Assert.True(conn.ValidateCertificate(cert, SslPolicyErrors.RemoteCertificateChainErrors));
        // fingerprint[3..] drops the first "XX:" pair, so this pin differs in its first byte
        // alone, and the check fails.
        conn.PinnedFingerprint = "00:" + fingerprint[3..];
        Assert.False(conn.ValidateCertificate(cert, SslPolicyErrors.RemoteCertificateChainErrors));
    }
}

public class RemoteJobSessionChangeSetTests
{
    /// <summary>Answers sign-in, keeps the change set posted, and reports nothing new since.</summary>
    private sealed class Recorder : HttpMessageHandler
    {
        /// <summary>
        /// The last change set posted to a /changes route, for the test to inspect.
        /// </summary>
        public ChangeSet? Sent;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            var path = req.RequestUri!.AbsolutePath;
            object body;
            if (path.EndsWith("/auth/signin"))
                body = new SignInResult("access", "refresh", DateTimeOffset.UtcNow.AddHours(1),
                    new UserInfo(Guid.NewGuid(), "ann@example.com", "Ann", "AA", Role.Admin, false, false, null), false, false);
            else if (req.Method == HttpMethod.Post && path.EndsWith("/changes"))
            {
                Sent = await req.Content!.ReadFromJsonAsync<ChangeSet>(ApiJson.Options, ct);
                // Each upsert is answered with its base revision plus one, as though the server
                // accepted every item.
                body = new ChangeResult(Sent!.Upserts.ToDictionary(u => u.Id, u => u.BaseRevision + 1), 7);
            }
            else body = new JobUpdates(7, false, [], [], []);
            // The body is serialized with its runtime type, so each answer's own fields are
            // written even though it is held as object.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(body, body.GetType(), options: ApiJson.Options) };
        }
    }

    [Fact]
    public async Task SaveSendsOnlyWhatChanged()
    {
        var job = new Job();
        var door = new Door { JobId = job.Id, Tag = "101", Description = "Front" };
        var untouched = new Door { JobId = job.Id, Tag = "102" };
        var plan = new Plan { JobId = job.Id, Name = "Level 1", Entities = [new CadEntity { Kind = CadKind.Line, Points = [new Pt(0, 0), new Pt(1, 0)] }] };
        var payload = new JobPayload(job, [], [door, untouched], [], [], [plan], [], 3);
        var recorder = new Recorder();
        // Each run gets a fresh folder under the temp path, and all HTTP traffic goes through the
        // recorder.
        using var conn = new ServerConnection("https://headend.test", Path.Combine(Path.GetTempPath(), "headend-client-" + Guid.NewGuid().ToString("N")), recorder);
        await conn.SignInAsync("ann@example.com", "pw", "");
        var session = new RemoteJobSession(conn, payload);

        // Three pending changes: the edited door, the plan whose point moved (listed in
        // TouchedPlans by hand) and the new door. The untouched door is not counted.
        door.Description = "Front entrance";
        plan.Entities[0].Points[1] = new Pt(2, 0);
        session.Design.TouchedPlans.Add(plan.Id);
        var fresh = new Door { JobId = job.Id, Tag = "103" };
        session.Design.Doors.Add(fresh);
        Assert.Equal(3, session.Waiting());

        await session.SaveAsync();

        var sent = recorder.Sent!;
        Assert.Empty(sent.Deletes);
        // The upserts arrive in this order: edited door, new door, plan.
        Assert.Equal([door.Id, fresh.Id, plan.Id], sent.Upserts.Select(u => u.Id));
        var edit = sent.Upserts.Single(u => u.Id == door.Id);
        // An existing door is sent as a patch with null Data, and the patch holds only the changed
        // "description".
        Assert.Equal(JsonValueKind.Null, edit.Data.ValueKind);
        Assert.Equal(["description"], JsonNode.Parse(edit.Patch!.Value.GetRawText())!.AsObject().Select(p => p.Key));
        var made = sent.Upserts.Single(u => u.Id == fresh.Id);
        // A new door goes with base revision 0 and its full data.
        Assert.Equal(0, made.BaseRevision);
        Assert.Equal("103", made.Data.GetProperty("tag").GetString());
        // The moved point shows up as a "set" op on the plan's only entity.
        Assert.Equal("set", JsonNode.Parse(sent.Upserts.Single(u => u.Id == plan.Id).Patch!.Value.GetRawText())!["entities"]!["$items"]![0]!["op"]!.GetValue<string>());
    }
}
