/*
 * Declares job model enums, including job stages from Design to Closed and device status from
 * Designed to Tested. An unset field of any of these enums takes its first member.
 */
namespace Headend.Core.Jobs;
public enum JobStatus { Design, Submittal, Install, Closeout, Closed }
public enum Responsibility { Us, Others, Existing }
public enum DoorType { Single, Double, RollUp, Gate, Turnstile, Elevator, Other }
public enum DeviceStatus { Designed, Installed, Terminated, Tested }
public enum LocationKind { Building, Floor, Area, Room }
public enum CustomWiring { None, Input, Output, ReaderPort }
public enum QrLabelSet { Equipment, Doors, Devices, All }
public enum SetupPer { Closet, PowerSupply, Enclosure, PoweredItems, Doors }
