// Stands in for the host's node libraries that graphs call through function nodes: geometry, image reading, dictionaries, JSON.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using Autodesk.DesignScript.Interfaces;
using Newtonsoft.Json;

namespace Autodesk.DesignScript.Geometry
{
    public class Point : IGraphicItem
    {
        private Point(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Point ByCoordinates(double x, double y, double z) => new Point(x, y, z);

        public void Tessellate(IRenderPackage package, TessellationParameters parameters)
        {
            package.AddPointVertex(X, Y, Z);
            package.AddPointVertexColor(37, 37, 37, 255);
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "Point(X = {0:F3}, Y = {1:F3}, Z = {2:F3})", X, Y, Z);
    }
}

namespace DSCore.IO
{
    public static class Image
    {
        /// <summary>
        /// The file is read into memory, so it is not kept locked by the returned bitmap.
        /// </summary>
        public static System.Drawing.Bitmap ReadFromFile(string path)
        {
            using (var stream = new MemoryStream(File.ReadAllBytes(path)))
            using (var image = System.Drawing.Image.FromStream(stream))
            {
                return new System.Drawing.Bitmap(image);
            }
        }
    }
}

namespace DSCore
{
    public static class Data
    {
        public static string StringifyJSON(object values) => JsonConvert.SerializeObject(values);
    }
}

namespace DesignScript.Builtin
{
    /// <summary>
    /// Immutable string-keyed dictionary; as an IDictionary, an empty one reads as an empty
    /// dictionary and JSON writes it as an object.
    /// </summary>
    public class Dictionary : ReadOnlyDictionary<string, object>
    {
        private Dictionary(IDictionary<string, object> items) : base(items)
        {
        }

        /// <summary>
        /// A repeated key keeps its last value.
        /// </summary>
        public static Dictionary ByKeysValues(IList<string> keys, IList<object> values)
        {
            if (keys.Count != values.Count)
            {
                throw new ArgumentException("Keys and values must have the same length.");
            }
            var items = new Dictionary<string, object>();
            for (var i = 0; i < keys.Count; i++)
            {
                items[keys[i]] = values[i];
            }
            return new Dictionary(items);
        }

        public object ValueAtKey(string key) => TryGetValue(key, out var value) ? value : null;
    }
}
