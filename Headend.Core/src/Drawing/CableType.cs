/*
 * Holds a cable type as a letter plus description, compared by value.
 */
namespace Headend.Core.Drawing;

public sealed record CableType(string Letter, string Description);
