/*
 * Mutable row holding three Guid keys, a double ordering value and string data.
 */
using System;

namespace Headend.Data;

public sealed class PlanShapeRow
{
    public Guid PlanId { get; set; }
    public Guid Id     { get; set; }
    public Guid JobId  { get; set; }
    public double Ord  { get; set; }
    /// <summary>
    /// Starts as an empty string, so Data is not null after construction.
    /// </summary>
    public string Data { get; set; } = "";
}
