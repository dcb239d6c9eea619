/*
 * Converts between the host's render data and System.Numerics values. Points move from a Z-up to a
 * Y-up frame and back, colors move between RGBA bytes and floats from 0 to 1, and matrices move
 * between 16-element arrays and Matrix4x4. Each conversion has an inverse, so data converted in
 * and back out returns in the same frame at float precision. ValidateRange checks an inclusive
 * index range against a list and reports the first rule that fails.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DynamoPlayer
{
    /// <summary>
    /// Conversions between the host's render data (Z-up, doubles, RGBA bytes) and the Y-up
    /// System.Numerics values that GLTFRenderPackage keeps.
    /// </summary>
    internal static class GLTFRenderExtensions
    {
        /// <summary>
        /// Checks an inclusive index range against a list.
        /// </summary>
        public static bool ValidateRange<T>(int start, int end, List<T> list, out string errMessage)
        {
            errMessage = null;
            // The rules are checked in this order and only the first failure is reported. For
            // example, start 0 and end 2 pass for 3 items, end 3 fails, and on an empty list every
            // range fails.
            if (start < 0 || end < 0)
                errMessage = "The start and end indices must not be negative.";
            else if (start > end)
                errMessage = "The start index must not be greater than the end index.";
            else if (end >= list.Count)
                errMessage = "The end index must be less than the number of items.";
            return errMessage == null;
        }

        // The host is Z-up and glTF is Y-up.
        public static Vector3 Vector3ForYUp(double x, double y, double z)
        {
            // The frame is rotated, so host point (1, 2, 3) becomes (1, 3, -2), and the Vector3
            // ToEnumerable turns it back. The doubles are cut to float.
            return new Vector3((float)x, (float)z, (float)-y);
        }

        public static Vector4 Vector4FromBytes(byte r, byte g, byte b, byte a)
        {
            return new Vector4(r / 255f, g / 255f, b / 255f, a / 255f);
        }

        public static List<Vector4> Vector4ListFromByteArray(this byte[] bytes)
        {
            var result = new List<Vector4>(bytes.Length / 4);
            // Only whole groups of four are taken and trailing bytes are dropped, so 10 bytes give
            // 2 colors.
            for (int i = 0; i + 3 < bytes.Length; i += 4)
            {
                result.Add(Vector4FromBytes(bytes[i], bytes[i + 1], bytes[i + 2], bytes[i + 3]));
            }
            return result;
        }

        // Gives positions and normals back in the host's Z-up frame.
        public static IEnumerable<double> ToEnumerable(this List<Vector3> list)
        {
            return list.SelectMany(v => new double[] { v.X, -v.Z, v.Y });
        }

        public static IEnumerable<double> ToEnumerable(this List<Vector2> list)
        {
            return list.SelectMany(v => new double[] { v.X, v.Y });
        }

        public static IEnumerable<byte> ToEnumerable(this List<Vector4> list)
        {
            return list.SelectMany(v => new[] { ToByte(v.X), ToByte(v.Y), ToByte(v.Z), ToByte(v.W) });
        }

        private static byte ToByte(float value)
        {
            // The value is clamped to 0–1 before scaling, so out-of-range values cannot wrap.
            // Math.Round rounds halves to even, so 0.5 becomes 127.5 and then 128.
            return (byte)System.Math.Round(System.Math.Max(0f, System.Math.Min(1f, value)) * 255f);
        }

        public static float[] ToArray(this Vector3 vector)
        {
            return new[] { vector.X, vector.Y, vector.Z };
        }

        public static double[] ToArray(this Matrix4x4 m)
        {
            // Elements are written row by row, M11 to M44; ToMatrix4x4 reads the same order, so
            // the two are inverses.
            return new double[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 };
        }

        public static Matrix4x4 ToMatrix4x4(this double[] m)
        {
            // The array needs at least 16 elements, and extra ones are ignored; the doubles lose
            // precision as floats.
            return new Matrix4x4((float)m[0], (float)m[1], (float)m[2], (float)m[3], (float)m[4], (float)m[5], (float)m[6], (float)m[7],
                (float)m[8], (float)m[9], (float)m[10], (float)m[11], (float)m[12], (float)m[13], (float)m[14], (float)m[15]);
        }

        public static Matrix4x4 ToMatrix4x4(this float[] m)
        {
            return new Matrix4x4(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
        }
    }
}
