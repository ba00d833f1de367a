#nullable enable

using System;

namespace Headend.Core.Design;

/// <summary>
/// A single validation / simulator diagnostic surfaced to the operator in the Problems panel —
/// e.g. an EMM tier name that doesn't exist in the CAS, a descrambler with no matching CA
/// descriptor, a service whose PID assignments collide, a PMT-version collision.
///
/// <see cref="TargetId"/> identifies the node the problem is about. It is deliberately untyped:
/// it may name a transport, a service, an elementary stream, a CA link, an output route, a
/// session, or (<see cref="Target"/> aside) nothing at all.
/// </summary>
public sealed record DesignProblem(
    Severity Severity,
    string Area,
    string Message,
    Guid? TargetId = null,
    ProblemTarget Target = ProblemTarget.None);
