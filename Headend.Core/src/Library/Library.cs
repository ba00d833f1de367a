/*
 * Declares part library enums for alias kinds, document kinds, part kinds, part source and port
 * direction.
 */
namespace Headend.Core.Library;
public enum PartAliasKind { Q360ItemCode, ManufacturerPartNumber, VendorCode, Other }
public enum PartDocumentKind { DataSheet, InstallManual, CadBlock, Other }
public enum PartKind
{
    /// <summary>
    /// Unknown is first, so an unset PartKind reads as Unknown.
    /// </summary>
    Unknown,
    FieldDevice,
    Controller,
    InterfaceBoard,
    PowerSupply,
    PowerDistribution,
    Battery,
    Enclosure,
    NetworkSwitch,
    MediaConverter,
    ServerRecorder,
    Accessory,
    Cable,
    License,
    Other,
}
public enum PartSource { Manual, Q360 }
public enum PortDirection { Provides, Uses }
