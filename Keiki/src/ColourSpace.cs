/*
 * Converts colours between sRGB bytes and CIE L*a*b* so they can be mixed in Lab space. RGBtoLab
 * linearises each channel, maps it into XYZ relative to the D65 white and applies the Lab curve.
 * LabtoRGB runs the same steps backwards and clamps the result to bytes. A blend therefore goes
 * from colour to Lab, through CIELab.Blend, back through LabtoRGB, and then to a WPF Color with
 * ToColor.
 */
using System;
using System.Windows.Media;

namespace Keiki.ColourSpace
{
    /// <summary>
    /// A colour in CIE L*a*b* (D65 white), where blends look even to the eye.
    /// </summary>
    public struct CIELab
    {
        public double L, A, B;

        public CIELab(double l, double a, double b)
        {
            L = l;
            A = a;
            B = b;
        }

        /// <summary>
        /// The mix of two colours: fraction 0 gives from, 1 gives to.
        /// </summary>
        public static CIELab Blend(CIELab from, CIELab to, double fraction)
        {
            // Plain linear interpolation of each component; fraction is not clamped, so values
            // outside 0..1 extrapolate. For example, L going from 20 to 60 at fraction 0.25 gives
            // 30.
            return new CIELab(from.L + (to.L - from.L) * fraction, from.A + (to.A - from.A) * fraction, from.B + (to.B - from.B) * fraction);
        }

        public static bool operator ==(CIELab left, CIELab right)
        {
            // Exact double comparison, so two colours that differ only by rounding after a
            // conversion round trip count as unequal.
            return left.L == right.L && left.A == right.A && left.B == right.B;
        }

        public static bool operator !=(CIELab left, CIELab right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            return obj is CIELab && this == (CIELab)obj;
        }

        public override int GetHashCode()
        {
            // XOR of the component hashes keeps equal values hashing alike, as Equals requires;
            // colours whose components are merely swapped also hash alike.
            return L.GetHashCode() ^ A.GetHashCode() ^ B.GetHashCode();
        }
    }

    /// <summary>
    /// An opaque sRGB colour.
    /// </summary>
    public struct RGB
    {
        public byte R, G, B;

        public Color ToColor()
        {
            return Color.FromRgb(R, G, B);
        }
    }

    /// <summary>
    /// Conversions between sRGB and CIE L*a*b* through CIE XYZ, with the D65 white point.
    /// </summary>
    public static class ColorSpaceHelper
    {
        private const double WhiteX = 0.95047, WhiteY = 1.0, WhiteZ = 1.08883;

        public static CIELab RGBtoLab(Color colour)
        {
            double r = ToLinear(colour.R), g = ToLinear(colour.G), b = ToLinear(colour.B);
            // Rows of the standard sRGB-to-XYZ matrix, each divided by its white component, so
            // pure white (255,255,255) gives x, y and z close to 1, and so L near 100 with a and b
            // near 0.
            double x = (0.4124 * r + 0.3576 * g + 0.1805 * b) / WhiteX;
            double y = (0.2126 * r + 0.7152 * g + 0.0722 * b) / WhiteY;
            double z = (0.0193 * r + 0.1192 * g + 0.9505 * b) / WhiteZ;
            double fx = LabF(x), fy = LabF(y), fz = LabF(z);
            // L depends on fy alone: fy of 1 gives L = 100, and black gives fy = 16/116, so L = 0.
            return new CIELab(116 * fy - 16, 500 * (fx - fy), 200 * (fy - fz));
        }

        public static RGB LabtoRGB(CIELab lab)
        {
            // Undoes the three Lab formulas of RGBtoLab to recover fx, fy and fz before undoing
            // the curve and the white scaling.
            double fy = (lab.L + 16) / 116, fx = fy + lab.A / 500, fz = fy - lab.B / 200;
            double x = LabFInverse(fx) * WhiteX, y = LabFInverse(fy) * WhiteY, z = LabFInverse(fz) * WhiteZ;
            // Inverse sRGB matrix; a Lab value outside the sRGB gamut yields channels below 0 or
            // above 1, which FromLinear clamps.
            return new RGB
            {
                R = FromLinear(3.2406 * x - 1.5372 * y - 0.4986 * z),
                G = FromLinear(-0.9689 * x + 1.8758 * y + 0.0415 * z),
                B = FromLinear(0.0557 * x - 0.2040 * y + 1.0570 * z)
            };
        }

        private static double ToLinear(byte channel)
        {
            double c = channel / 255.0;
            // sRGB decoding: a linear segment up to 0.04045 and a 2.4 power curve above it. For
            // example, byte 128 gives 0.502, which becomes about 0.216 linear.
            return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        private static byte FromLinear(double c)
        {
            c = c <= 0.0031308 ? 12.92 * c : 1.055 * Math.Pow(c, 1 / 2.4) - 0.055;
            // Clamps before scaling so the byte cast never sees a value outside 0..255; a channel
            // of 1.2 becomes 255 and -0.1 becomes 0.
            return (byte)Math.Round(Math.Max(0, Math.Min(1, c)) * 255);
        }

        private static double LabF(double t)
        {
            // Cube root above the CIE threshold and a linear segment below it, which keeps the
            // slope finite near black; LabFInverse mirrors both branches with the same threshold.
            return t > 216.0 / 24389 ? Math.Pow(t, 1.0 / 3) : (24389.0 / 27 * t + 16) / 116;
        }

        private static double LabFInverse(double t)
        {
            return t * t * t > 216.0 / 24389 ? t * t * t : (116 * t - 16) * 27 / 24389;
        }
    }
}
