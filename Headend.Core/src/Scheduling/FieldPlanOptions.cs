/*
 * Carries the inputs of one field plan as a single positional record.
 */
using System.Collections.Generic;

namespace Headend.Core.Scheduling;

public sealed record FieldPlanOptions(
    List<FieldStop> Stops,
    List<string> Steps,
    FieldOrder Order,
    int DoorsPerTask,
    DateOnly Start,
    string Crew);
