using System;
using System.Collections.Generic;
using Headend.Core.Jobs;
using Headend.Core.Scheduling;

namespace Headend.Data;

/// Server-side value object for a job board: the task rows, plus the names of their places by id.
public sealed record TaskBoard(List<JobTask> Tasks, Dictionary<Guid, string> Places);

/// The twin of <c>TaskBoard</c> for the field-change trail
public sealed record FieldChangeBoard(List<FieldChange> Changes, Dictionary<Guid, string> Names);
