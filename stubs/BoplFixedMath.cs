// Stand-in for the game's fixed-point math (BoplFixedMath.Fix) and its Vec2: a signed
// fixed-point number in a long with 32 fractional bits, exact and deterministic.
using System;

namespace BoplFixedMath
{
    [Serializable]
    public struct Fix : IEquatable<Fix>, IComparable<Fix>
    {
        public const int FractionalBits = 32;
        const long OneRaw = 1L << FractionalBits;
        public long m_rawValue;

        public static readonly Fix Zero = new Fix(0L, true);
        public static readonly Fix One = new Fix(OneRaw, true);
        public static readonly Fix MaxValue = new Fix(long.MaxValue, true);
        public static readonly Fix MinValue = new Fix(long.MinValue, true);
        public static readonly Fix Pi = (Fix)Math.PI;
        public static readonly Fix PiTimes2 = (Fix)(Math.PI * 2);
        public static readonly Fix PiOver2 = (Fix)(Math.PI / 2);

        Fix(long raw, bool isRaw) { m_rawValue = raw; }
        public Fix(double value) { m_rawValue = FromDouble(value); }

        static long FromDouble(double value) => (long)Math.Round(value * OneRaw);

        public static implicit operator Fix(int value) => new Fix((long)value << FractionalBits, true);
        public static implicit operator Fix(long value) => new Fix(value << FractionalBits, true);
        public static explicit operator Fix(float value) => new Fix(FromDouble(value), true);
        public static explicit operator Fix(double value) => new Fix(FromDouble(value), true);
        public static implicit operator Fix(decimal value) => new Fix((long)decimal.Round(value * OneRaw), true);
        public static explicit operator long(Fix value) => value.m_rawValue >> FractionalBits;
        public static explicit operator int(Fix value) => (int)(value.m_rawValue >> FractionalBits);
        public static explicit operator float(Fix value) => (float)value.m_rawValue / OneRaw;
        public static explicit operator double(Fix value) => (double)value.m_rawValue / OneRaw;
        public static explicit operator decimal(Fix value) => (decimal)value.m_rawValue / OneRaw;

        public static Fix operator +(Fix a, Fix b) => new Fix(a.m_rawValue + b.m_rawValue, true);
        public static Fix operator -(Fix a, Fix b) => new Fix(a.m_rawValue - b.m_rawValue, true);
        public static Fix operator -(Fix a) => new Fix(-a.m_rawValue, true);
        public static Fix operator *(Fix a, Fix b) => new Fix((long)(((Int128)a.m_rawValue * b.m_rawValue) >> FractionalBits), true);
        public static Fix operator /(Fix a, Fix b)
        {
            if (b.m_rawValue == 0) throw new DivideByZeroException();
            return new Fix((long)(((Int128)a.m_rawValue << FractionalBits) / b.m_rawValue), true);
        }
        public static Fix operator %(Fix a, Fix b) => new Fix(a.m_rawValue % b.m_rawValue, true);
        public static bool operator ==(Fix a, Fix b) => a.m_rawValue == b.m_rawValue;
        public static bool operator !=(Fix a, Fix b) => a.m_rawValue != b.m_rawValue;
        public static bool operator <(Fix a, Fix b) => a.m_rawValue < b.m_rawValue;
        public static bool operator >(Fix a, Fix b) => a.m_rawValue > b.m_rawValue;
        public static bool operator <=(Fix a, Fix b) => a.m_rawValue <= b.m_rawValue;
        public static bool operator >=(Fix a, Fix b) => a.m_rawValue >= b.m_rawValue;

        public static Fix Abs(Fix a) => a.m_rawValue < 0 ? -a : a;
        public static Fix Max(Fix a, Fix b) => a > b ? a : b;
        public static Fix Min(Fix a, Fix b) => a < b ? a : b;
        public static Fix Clamp(Fix value, Fix min, Fix max) => value < min ? min : value > max ? max : value;
        public static Fix Clamp01(Fix value) => Clamp(value, Zero, One);
        public static Fix Lerp(Fix a, Fix b, Fix t) => a + (b - a) * t;
        public static Fix Sign(Fix a) => a.m_rawValue > 0 ? One : a.m_rawValue < 0 ? -One : Zero;
        public static Fix Floor(Fix a) => new Fix(a.m_rawValue & ~(OneRaw - 1), true);
        public static Fix Ceiling(Fix a) => -Floor(-a);
        public static Fix Round(Fix a) => Floor(a + new Fix(OneRaw / 2, true));

        /// <summary>Integer square root on the raw value, so the result is exact to the last bit.</summary>
        public static Fix Sqrt(Fix a)
        {
            if (a.m_rawValue < 0) throw new ArgumentOutOfRangeException(nameof(a), "Negative value passed to Sqrt");
            UInt128 n = (UInt128)(ulong)a.m_rawValue << FractionalBits, x = n, y = (x + 1) / 2;
            if (n == 0) return Zero;
            while (y < x) { x = y; y = (x + n / x) / 2; }
            return new Fix((long)x, true);
        }

        // Trigonometry on the raw value through a fixed series, so it is deterministic.
        public static Fix Sin(Fix a)
        {
            Fix x = a % PiTimes2;
            if (x > Pi) x -= PiTimes2; else if (x < -Pi) x += PiTimes2;
            if (x > PiOver2) x = Pi - x; else if (x < -PiOver2) x = -Pi - x;
            Fix term = x, sum = x, square = x * x;
            for (int i = 1; i < 12; i++) { term = -term * square / ((2 * i) * (2 * i + 1)); sum += term; }
            return sum;
        }
        public static Fix Cos(Fix a) => Sin(a + PiOver2);

        public static Fix Atan(Fix z)
        {
            if (z.m_rawValue == 0) return Zero;
            bool invert = Abs(z) > One;
            if (invert) z = One / z;
            // atan(z) = z / (1 + z^2/(3 + 4z^2/(5 + ...))) as a continued fraction, evaluated bottom up.
            Fix square = z * z, tail = Zero;
            for (int n = 24; n >= 1; n--) tail = (n * n) * square / ((2 * n + 1) + tail);
            Fix result = z / (One + tail);
            if (invert) result = (z > Zero ? PiOver2 : -PiOver2) - result;
            return result;
        }
        public static Fix Atan2(Fix y, Fix x)
        {
            if (x.m_rawValue == 0)
                return y > Zero ? PiOver2 : y < Zero ? -PiOver2 : Zero;
            Fix angle = Atan(y / x);
            if (x < Zero) angle += y >= Zero ? Pi : -Pi;
            return angle;
        }

        public bool Equals(Fix other) => m_rawValue == other.m_rawValue;
        public override bool Equals(object obj) => obj is Fix other && Equals(other);
        public override int GetHashCode() => m_rawValue.GetHashCode();
        public int CompareTo(Fix other) => m_rawValue.CompareTo(other.m_rawValue);
        public override string ToString() => ((decimal)this).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
    }
}
