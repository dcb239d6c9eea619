// Replaces part of SharpGLTF.Toolkit (vertex types, mesh and primitive builders), written from src/GLTF.cs's calls, not from the toolkit's source.
using System;
using System.Collections.Generic;
using System.Numerics;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;

namespace SharpGLTF.Geometry.VertexTypes
{
    /// <summary>
    /// A part of a vertex that appends its values to the glTF attribute columns (name to floats).
    /// </summary>
    public interface IVertexData
    {
        /// <summary>
        /// The toolkit has no such interface or Write method; its vertex structs implement
        /// IVertexGeometry, IVertexMaterial and IVertexSkinning, while this stub reaches glTF
        /// through these name-to-floats columns instead.
        /// </summary>
        void Write(IDictionary<string, List<float>> columns);
    }

    internal static class VertexColumns
    {
        public static void Put(this IDictionary<string, List<float>> columns, string name, params float[] values)
        {
            if (!columns.TryGetValue(name, out var column))
                columns.Add(name, column = new List<float>());
            column.AddRange(values);
        }
    }

    public struct VertexPosition : IVertexData, IEquatable<VertexPosition>
    {
        public Vector3 Position;

        public VertexPosition(Vector3 position)
        {
            Position = position;
        }

        public void Write(IDictionary<string, List<float>> columns) => columns.Put("POSITION", Position.X, Position.Y, Position.Z);
        public bool Equals(VertexPosition other) => Position == other.Position;
        public override int GetHashCode() => Position.GetHashCode();
    }

    public struct VertexPositionNormal : IVertexData, IEquatable<VertexPositionNormal>
    {
        public Vector3 Position;
        public Vector3 Normal;

        public VertexPositionNormal(Vector3 position, Vector3 normal)
        {
            Position = position;
            Normal = normal;
        }

        // glTF only takes unit normals; a zero normal (a degenerate face) is written as +Y.
        public void Write(IDictionary<string, List<float>> columns)
        {
            var normal = Normal.LengthSquared() > 0 ? Vector3.Normalize(Normal) : Vector3.UnitY;
            columns.Put("POSITION", Position.X, Position.Y, Position.Z);
            columns.Put("NORMAL", normal.X, normal.Y, normal.Z);
        }

        public bool Equals(VertexPositionNormal other) => Position == other.Position && Normal == other.Normal;
        public override int GetHashCode() => (Position, Normal).GetHashCode();
    }

    public struct VertexTexture1 : IVertexData, IEquatable<VertexTexture1>
    {
        public Vector2 TexCoord;

        public VertexTexture1(Vector2 texCoord)
        {
            TexCoord = texCoord;
        }

        public void Write(IDictionary<string, List<float>> columns) => columns.Put("TEXCOORD_0", TexCoord.X, TexCoord.Y);
        public bool Equals(VertexTexture1 other) => TexCoord == other.TexCoord;
        public override int GetHashCode() => TexCoord.GetHashCode();
    }

    public struct VertexColor1 : IVertexData, IEquatable<VertexColor1>
    {
        public Vector4 Color;

        public VertexColor1(Vector4 color)
        {
            Color = color;
        }

        public void Write(IDictionary<string, List<float>> columns) => columns.Put("COLOR_0", Color.X, Color.Y, Color.Z, Color.W);
        public bool Equals(VertexColor1 other) => Color == other.Color;
        public override int GetHashCode() => Color.GetHashCode();
    }

    public struct VertexEmpty : IVertexData, IEquatable<VertexEmpty>
    {
        public void Write(IDictionary<string, List<float>> columns)
        {
        }

        public bool Equals(VertexEmpty other) => true;
        public override int GetHashCode() => 0;
    }
}

namespace SharpGLTF.Geometry
{
    public struct VertexBuilder<TvG, TvM, TvS> : IEquatable<VertexBuilder<TvG, TvM, TvS>>
        where TvG : struct, IVertexData
        where TvM : struct, IVertexData
        where TvS : struct, IVertexData
    {
        public TvG Geometry;
        public TvM Material;
        public TvS Skinning;

        public VertexBuilder(TvG geometry, TvM material)
        {
            Geometry = geometry;
            Material = material;
            Skinning = default;
        }

        public bool Equals(VertexBuilder<TvG, TvM, TvS> other) => (Geometry, Material, Skinning).Equals((other.Geometry, other.Material, other.Skinning));
        public override int GetHashCode() => (Geometry, Material, Skinning).GetHashCode();

        public static implicit operator VertexBuilder<TvG, TvM, TvS>(TvG geometry) => new VertexBuilder<TvG, TvM, TvS>(geometry, default);
    }

    public interface IMeshBuilder
    {
        string Name { get; }
        IEnumerable<IPrimitiveBuilder> Primitives { get; }
    }

    public interface IPrimitiveBuilder
    {
        MaterialBuilder Material { get; }
        int VerticesPerPrimitive { get; }
        int VertexCount { get; }
        IReadOnlyList<int> Indices { get; }
        IDictionary<string, List<float>> GetVertexColumns();
    }

    /// <summary>
    /// In the toolkit the one- and two-parameter MeshBuilder classes derive from a four-parameter
    /// MeshBuilder over material, geometry, material-vertex and skinning types; here they stand
    /// alone and the material type is always MaterialBuilder.
    /// </summary>
    public class MeshBuilder<TvG> : MeshBuilder<TvG, VertexEmpty>
        where TvG : struct, IVertexData
    {
        public MeshBuilder(string name = null) : base(name)
        {
        }
    }

    public class MeshBuilder<TvG, TvM> : IMeshBuilder
        where TvG : struct, IVertexData
        where TvM : struct, IVertexData
    {
        private readonly Dictionary<(MaterialBuilder, int), PrimitiveBuilder<TvG, TvM>> _primitives = new Dictionary<(MaterialBuilder, int), PrimitiveBuilder<TvG, TvM>>();

        public MeshBuilder(string name = null)
        {
            Name = name;
        }

        public string Name { get; }

        public IEnumerable<IPrimitiveBuilder> Primitives => _primitives.Values;

        // One primitive per material and primitive size; asking again returns the same one.
        public PrimitiveBuilder<TvG, TvM> UsePrimitive(MaterialBuilder material, int verticesPerPrimitive = 3)
        {
            if (verticesPerPrimitive < 1 || verticesPerPrimitive > 3)
                throw new ArgumentOutOfRangeException(nameof(verticesPerPrimitive));
            if (!_primitives.TryGetValue((material, verticesPerPrimitive), out var primitive))
                _primitives.Add((material, verticesPerPrimitive), primitive = new PrimitiveBuilder<TvG, TvM>(material, verticesPerPrimitive));
            return primitive;
        }
    }

    public class PrimitiveBuilder<TvG, TvM> : IPrimitiveBuilder
        where TvG : struct, IVertexData
        where TvM : struct, IVertexData
    {
        private readonly List<VertexBuilder<TvG, TvM, VertexEmpty>> _vertices = new List<VertexBuilder<TvG, TvM, VertexEmpty>>();
        private readonly Dictionary<VertexBuilder<TvG, TvM, VertexEmpty>, int> _vertexIndices = new Dictionary<VertexBuilder<TvG, TvM, VertexEmpty>, int>();
        private readonly List<int> _indices = new List<int>();

        internal PrimitiveBuilder(MaterialBuilder material, int verticesPerPrimitive)
        {
            Material = material;
            VerticesPerPrimitive = verticesPerPrimitive;
        }

        public MaterialBuilder Material { get; }
        public int VerticesPerPrimitive { get; }
        public int VertexCount => _vertices.Count;
        public IReadOnlyList<int> Indices => _indices;

        public void AddPoint(VertexBuilder<TvG, TvM, VertexEmpty> a) => Add(a);

        public void AddLine(VertexBuilder<TvG, TvM, VertexEmpty> a, VertexBuilder<TvG, TvM, VertexEmpty> b) => Add(a, b);

        /// <summary>
        /// AddPoint, AddLine and AddTriangle return nothing in this stub, unlike the toolkit, where
        /// they return the indices of the added vertices.
        /// </summary>
        public void AddTriangle(VertexBuilder<TvG, TvM, VertexEmpty> a, VertexBuilder<TvG, TvM, VertexEmpty> b, VertexBuilder<TvG, TvM, VertexEmpty> c) => Add(a, b, c);

        // Equal vertices are stored once and referenced by index.
        private void Add(params VertexBuilder<TvG, TvM, VertexEmpty>[] vertices)
        {
            if (vertices.Length != VerticesPerPrimitive)
                throw new InvalidOperationException($"This primitive takes {VerticesPerPrimitive} vertices at a time.");
            foreach (var vertex in vertices)
            {
                if (!_vertexIndices.TryGetValue(vertex, out var index))
                {
                    _vertexIndices.Add(vertex, index = _vertices.Count);
                    _vertices.Add(vertex);
                }
                _indices.Add(index);
            }
        }

        public IDictionary<string, List<float>> GetVertexColumns()
        {
            var columns = new Dictionary<string, List<float>>();
            foreach (var vertex in _vertices)
            {
                vertex.Geometry.Write(columns);
                vertex.Material.Write(columns);
                vertex.Skinning.Write(columns);
            }
            return columns;
        }
    }
}
