/*
 * Declares enums for sheet kinds and horizontal and vertical text alignment.
 */
namespace Headend.Core.Drawing;
public enum SheetKind { Cover, Plan, AccessRiser, VideoRiser, PanelLayout, PortSchedule, BatteryCalc, Rack, Detail }
public enum HAlign { Left, Center, Right }
public enum VAlign { Bottom, Middle, Top }
