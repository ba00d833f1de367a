/*
 * An immutable 2D value in feet, used both as a position and as a direction, with addition,
 * subtraction, scaling and length.
 */
namespace Headend.Core.Plans;

/// <summary>A point on the sheet, in feet.</summary>
public readonly record struct Pt(double X, double Y)
{
    public static Pt operator +(Pt a, Pt b) => new(a.X + b.X, a.Y + b.Y);
    public static Pt operator -(Pt a, Pt b) => new(a.X - b.X, a.Y - b.Y);
    public static Pt operator *(Pt a, double k) => new(a.X * k, a.Y * k);
    public double Length => Math.Sqrt((X * X) + (Y * Y));
    public static double Distance(Pt a, Pt b) => (a - b).Length;
}
