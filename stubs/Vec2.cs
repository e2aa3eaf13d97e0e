// Stand-in for the game's fixed-point 2D vector (global namespace), built on Fix.
using System;
using BoplFixedMath;

[Serializable]
public struct Vec2 : IEquatable<Vec2>
{
    public Fix x;
    public Fix y;

    public static readonly Vec2 zero = new Vec2(Fix.Zero, Fix.Zero);
    public static readonly Vec2 one = new Vec2(Fix.One, Fix.One);
    public static readonly Vec2 up = new Vec2(Fix.Zero, Fix.One);
    public static readonly Vec2 down = new Vec2(Fix.Zero, -Fix.One);
    public static readonly Vec2 right = new Vec2(Fix.One, Fix.Zero);
    public static readonly Vec2 left = new Vec2(-Fix.One, Fix.Zero);

    public Vec2(Fix x, Fix y) { this.x = x; this.y = y; }
    /// <summary>The unit vector at the given angle in radians.</summary>
    public Vec2(Fix angle) { x = Fix.Cos(angle); y = Fix.Sin(angle); }

    public Vec2 normalized => NormalizedSafe(this);

    public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.x + b.x, a.y + b.y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.x - b.x, a.y - b.y);
    public static Vec2 operator -(Vec2 a) => new Vec2(-a.x, -a.y);
    public static Vec2 operator *(Vec2 a, Fix b) => new Vec2(a.x * b, a.y * b);
    public static Vec2 operator *(Fix b, Vec2 a) => new Vec2(a.x * b, a.y * b);
    public static Vec2 operator /(Vec2 a, Fix b) => new Vec2(a.x / b, a.y / b);
    public static bool operator ==(Vec2 a, Vec2 b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vec2 a, Vec2 b) => !(a == b);

    public static Fix Dot(Vec2 a, Vec2 b) => a.x * b.x + a.y * b.y;
    public static Fix Cross(Vec2 a, Vec2 b) => a.x * b.y - a.y * b.x;
    public static Fix SqrMagnitude(Vec2 a) => Dot(a, a);
    public static Fix Magnitude(Vec2 a) => Fix.Sqrt(Dot(a, a));
    public static Fix Distance(Vec2 a, Vec2 b) => Magnitude(a - b);
    /// <summary>The unit vector along a, or zero for the zero vector.</summary>
    public static Vec2 NormalizedSafe(Vec2 a)
    {
        Fix length = Magnitude(a);
        return length == Fix.Zero ? zero : a / length;
    }
    /// <summary>Complex product: rotates and scales a by b.</summary>
    public static Vec2 ComplexMul(Vec2 a, Vec2 b) => new Vec2(a.x * b.x - a.y * b.y, a.x * b.y + a.y * b.x);
    /// <summary>Multiplies by the imaginary unit: a quarter turn counter-clockwise.</summary>
    public static Vec2 MulByI(Vec2 a) => new Vec2(-a.y, a.x);
    public static Vec2 Lerp(Vec2 a, Vec2 b, Fix t) => a + (b - a) * t;
    /// <summary>Turns the unit vector current toward target by at most maxRadians.</summary>
    public static Vec2 ApproachNormalizedVector(Vec2 current, Vec2 target, Fix maxRadians)
    {
        Fix angle = Fix.Atan2(Cross(current, target), Dot(current, target));
        if (Fix.Abs(angle) <= maxRadians) return target;
        return ComplexMul(current, new Vec2(angle > Fix.Zero ? maxRadians : -maxRadians));
    }

    public static implicit operator UnityEngine.Vector3(Vec2 v) => new UnityEngine.Vector3((float)v.x, (float)v.y, 0);
    public static explicit operator UnityEngine.Vector2(Vec2 v) => new UnityEngine.Vector2((float)v.x, (float)v.y);

    public bool Equals(Vec2 other) => this == other;
    public override bool Equals(object obj) => obj is Vec2 other && this == other;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => "(" + x + ", " + y + ")";
}
