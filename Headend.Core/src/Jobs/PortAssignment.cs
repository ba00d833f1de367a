using System;
using Headend.Core.Common;

namespace Headend.Core.Jobs;

/// <summary>
/// One taken port: a port number on a board of a device, with its port type.
/// (device, board, port, type) is the natural key.
/// </summary>
public sealed class PortAssignment : Entity
{
    /// <summary>
    /// Nothing here rejects a second row with the same device, board, port and type; callers must
    /// check the natural key before adding.
    /// </summary>
    public Guid JobId { get; set; }
    public Guid DeviceId { get; set; }
    public Guid BoardId { get; set; }
    public int PortNumber { get; set; }
    public string PortTypeKey { get; set; } = "";
    public bool Locked { get; set; }
}
