/*
 * Declares problem target and severity enums; severity runs Error, Warning, Info.
 */
namespace Headend.Core.Design;
public enum ProblemTarget { None, Door, Device, Closet, Part }
public enum Severity { Error, Warning, Info }
