/*
 * Accumulates tessellated geometry handed in through the IRenderPackage family of interfaces.
 * Points, line strips and triangle vertices go into Vector3 lists through GLTFRenderExtensions
 * helpers, and colors, normals, UVs and texture maps go into lists kept alongside them. Index
 * lists are generated as vertices arrive, so the order of Add calls fixes vertex numbering.
 * Instancing requires a vertex range to be registered under a Guid before any matrices for that
 * Guid can be added, and instanced labels read both. Clear resets everything except labels, which
 * ClearLabels resets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Autodesk.DesignScript.Interfaces;

namespace DynamoPlayer
{
    /// <summary>
    /// Simple render package for GLTF that has almost no dependencies.
    /// </summary>
    internal class GLTFRenderPackage : IRenderPackage, ITransformable, IRenderLabels, IRenderPackageSupplement, IInstancingRenderPackage, IRenderInstancedLabels
    {
        /// <summary>
        /// Label text with its position. Each position is copied from a vertex or from given
        /// coordinates when the label is added, so later vertex changes do not move it.
        /// </summary>
        private readonly List<Tuple<string, Vector3>> _labelPlaces = new List<Tuple<string, Vector3>>();
        /// <summary>
        /// Index pairs for line segments, built by AddLineStripVertexCount. Interior strip vertices
        /// appear twice so that each consecutive pair forms one segment.
        /// </summary>
        private readonly List<int> _lineStripIndices = new List<int>();
        /// <summary>
        /// One entry per AddLineStripVertexCount call, holding the strip's vertex count as given.
        /// </summary>
        private readonly List<int> _lineStripVertexCounts = new List<int>();
        /// <summary>
        /// Sequential indices 0, 1, 2 and so on, one per AddTriangleVertex call, so mesh vertices
        /// are never shared between indices.
        /// </summary>
        private readonly List<int> _meshIndices = new List<int>();
        private readonly List<int> _pointIndices = new List<int>();
        /// <summary>
        /// Package-wide transform: identity until SetTransform is called, and identity again after
        /// Clear. It is only stored and is never applied to the vertex lists here.
        /// </summary>
        private Matrix4x4 _transform = Matrix4x4.Identity;

        /// <summary>
        /// Sets AutoGenerateLabels to true by default because we want Dynamo to
        /// generate labels when outputting data to HTML otherwise label data will
        /// never get generated.
        /// </summary>
        public bool AutoGenerateLabels { get; set; } = true;

        /// <summary>
        /// The private setter lets the Apply methods swap in a whole new list; the other color
        /// methods add to or edit the existing list.
        /// </summary>
        internal List<Vector4> LineColors { get; private set; } = new List<Vector4>();
        internal List<Vector3> LinePositions { get; } = new List<Vector3>();
        internal List<Vector4> MeshColors { get; private set; } = new List<Vector4>();
        /// <summary>
        /// Normals are appended independently of positions, and nothing here checks that their
        /// count matches MeshPositions.
        /// </summary>
        internal List<Vector3> MeshNormalsList { get; } = new List<Vector3>();

        internal List<Vector3> MeshPositions { get; } = new List<Vector3>();

        /// <summary>
        /// UVs are stored as given after a cast to float, with no axis conversion.
        /// </summary>
        internal List<Vector2> MeshTextureCoordinateVectors { get; } = new List<Vector2>();
        internal List<Vector4> PointColors { get; private set; } = new List<Vector4>();
        internal List<Vector3> PointPositions { get; } = new List<Vector3>();
        /// <summary>
        /// Inclusive (start, end) vertex ranges. Entry i pairs with TextureMapsList[i] and
        /// TextureMapsStrideList[i], because AddTextureMapForMeshVerticesRange appends to all three
        /// together.
        /// </summary>
        public List<Tuple<int, int>> MeshVerticesRangesAssociatedWithTextureMaps { get; } = new List<Tuple<int, int>>();

        public List<byte[]> TextureMapsList { get; } = new List<byte[]>();
        public List<int> TextureMapsStrideList { get; } = new List<int>();
        public bool AllowLegacyColorOperations { get; set; } = true;
        /// <summary>
        /// Instance matrices per tessellation Guid, in the order added. A matrix's list position is
        /// the one-based instanceIndex minus one, as used by AddInstancedLabel.
        /// </summary>
        internal Dictionary<Guid, List<Matrix4x4>> InstanceTransforms { get; } = new Dictionary<Guid, List<Matrix4x4>>();
        /// <summary>
        /// Vertex range per Guid registered for instancing. An id may appear here and in the line
        /// dictionary at once, since each method checks for duplicates only within its own
        /// dictionary.
        /// </summary>
        internal Dictionary<Guid, (int startIndex, int endIndex)> MeshVertexRangesAssociatedWithInstancing { get; } = new Dictionary<Guid, (int startIndex, int endIndex)>();
        internal Dictionary<Guid, (int startIndex, int endIndex)> LineVertexRangesAssociatedWithInstancing { get; } = new Dictionary<Guid, (int startIndex, int endIndex)>();

        /// <summary>
        /// Raw bytes passed to SetColors, kept as is. ColorsStride is set separately and is not
        /// checked against them.
        /// </summary>
        public IEnumerable<byte> Colors { get; private set; }

        public int ColorsStride { get; set; }

        public string Description { get; set; }

        public bool DisplayLabels { get; set; }

        /// <summary>
        /// Labels alone do not count as rendering data.
        /// </summary>
        public bool HasRenderingData => PointPositions.Count > 0 || LinePositions.Count > 0 || MeshPositions.Count > 0;

        public bool IsSelected { get; set; }

        /// <summary>
        /// Builds a new list on every read, turning each stored position into a float array.
        /// </summary>
        public List<Tuple<string, float[]>> LabelData
        {
            get
            {
                List<Tuple<string, float[]>> result = new List<Tuple<string, float[]>>();
                foreach (Tuple<string, Vector3> label in _labelPlaces)
                {
                    result.Add(new Tuple<string, float[]>(label.Item1, label.Item2.ToArray()));
                }
                return result;
            }
        }

        /// <summary>
        /// Returns the internal index list itself, not a copy.
        /// </summary>
        public IEnumerable<int> LineStripIndices => _lineStripIndices;

        public IEnumerable<byte> LineStripVertexColors => LineColors.ToEnumerable();

        public IEnumerable<int> LineStripVertexCounts => _lineStripVertexCounts;

        public IEnumerable<double> LineStripVertices => LinePositions.ToEnumerable();

        /// <summary>
        /// Counts are of Vector4 entries, one per colored vertex, not of bytes.
        /// </summary>
        public int LineVertexColorCount => LineColors.Count;

        public int LineVertexCount => LinePositions.Count;

        public IEnumerable<int> MeshIndices => _meshIndices;

        public IEnumerable<double> MeshNormals => MeshNormalsList.ToEnumerable();

        public IEnumerable<double> MeshTextureCoordinates => MeshTextureCoordinateVectors.ToEnumerable();

        public int MeshVertexColorCount => MeshColors.Count;

        public IEnumerable<byte> MeshVertexColors => MeshColors.ToEnumerable();

        public int MeshVertexCount => MeshPositions.Count;
        public IEnumerable<double> MeshVertices => MeshPositions.ToEnumerable();
        public IEnumerable<int> PointIndices => _pointIndices;

        public int PointVertexColorCount => PointColors.Count;

        public IEnumerable<byte> PointVertexColors => PointColors.ToEnumerable();

        public int PointVertexCount => PointPositions.Count;

        public IEnumerable<double> PointVertices => PointPositions.ToEnumerable();

        public bool RequiresCustomTransform { get; set; }

        public bool RequiresPerVertexColoration { get; set; }

        /// <summary>
        /// Returns an array converted from the stored matrix on each read.
        /// </summary>
        public double[] Transform
        {
            get => _transform.ToArray();
            private set => _transform = value.ToMatrix4x4();
        }

        /// <summary>
        /// Places a label at a mesh or line vertex moved by one of its instance's matrices.
        /// vertIndex and instanceIndex are one-based: vertIndex 3 reads entry 2, and instanceIndex
        /// 1 uses the first matrix added for BaseTessellationId. An out-of-range vertIndex, an
        /// unknown id or an instanceIndex past the matrix count adds no label.
        /// </summary>
        public void AddInstancedLabel(string label, VertexType vertexType, int vertIndex, int instanceIndex, Guid BaseTessellationId)
        {
            Vector3 vertex = default;
            switch (vertexType)
            {
                case VertexType.InstancedTriangleVertex:
                    if(vertIndex > MeshPositions.Count)
                    {
                        return; 
                    }
                    vertex = MeshPositions[vertIndex - 1];
                    break;
                case VertexType.InstancedLineVertex:
                    if(vertIndex > LinePositions.Count)
                    {
                        return; 
                    }
                    vertex = LinePositions[vertIndex - 1];
                    break;                
            }
            if (InstanceTransforms.ContainsKey(BaseTessellationId) && instanceIndex <= InstanceTransforms[BaseTessellationId].Count)
            {
                var instanceMat = InstanceTransforms[BaseTessellationId]?[instanceIndex - 1];
                if (instanceMat.HasValue)
                {
                    // The vertex is transformed by the instance matrix alone; the package
                    // transform is not applied.
                    _labelPlaces.Add(new Tuple<string, Vector3>(label, Vector3.Transform(vertex,instanceMat.Value)));
                }
            }
        }

        /// <summary>
        /// Registers the line vertex range that instance matrices under id refer to, and must come
        /// before AddInstanceMatrix for that id. A range that fails ValidateRange against
        /// LinePositions throws, as does an id already registered for lines.
        /// </summary>
        public void AddInstanceGuidForLineVertexRange(int startIndex, int endIndex, Guid id)
        {
            if(!GLTFRenderExtensions.ValidateRange<Vector3>(startIndex, endIndex, LinePositions, out string errMessage))
            {
                throw new Exception(errMessage);
            }
            if (LineVertexRangesAssociatedWithInstancing.ContainsKey(id))
            {
                throw new Exception("The reference to the line range for this ID already exists.");
            }

            LineVertexRangesAssociatedWithInstancing.Add(id, (startIndex, endIndex));
        }

        /// <summary>
        /// Follows the same rules as the line version, checked against MeshPositions and the mesh
        /// dictionary.
        /// </summary>
        public void AddInstanceGuidForMeshVertexRange(int startIndex, int endIndex, Guid id)
        {
            if (!GLTFRenderExtensions.ValidateRange<Vector3>(startIndex, endIndex, MeshPositions, out string errMessage))
            {
                throw new Exception(errMessage);
            }
            if (MeshVertexRangesAssociatedWithInstancing.ContainsKey(id))
            {
                throw new Exception("The reference to the mesh range for this ID already exists.");
            }
            MeshVertexRangesAssociatedWithInstancing.Add(id, (startIndex, endIndex));
        }

        /// <summary>
        /// Appends one instance matrix for id, which must already have a mesh or line range; the
        /// first matrix added creates the list. The components fill the Matrix4x4 row by row, from
        /// m11 through m44.
        /// </summary>
        public void AddInstanceMatrix(float m11, float m12, float m13, float m14, float m21, float m22, float m23, float m24, float m31, float m32, float m33, float m34, float m41, float m42, float m43, float m44, Guid id)
        {
            if (!ContainsTessellationId(id))
            {
                throw new Exception("The reference to the graphics range(mesh or line) for this ID does not exists.");
            }
            var mat = new Matrix4x4(m11, m12, m13, m14, m21, m22, m23, m24, m31, m32, m33, m34, m41, m42, m43, m44);
            if(InstanceTransforms.TryGetValue(id, out List<Matrix4x4> instanceMatricesForIDList))
            {
                instanceMatricesForIDList.Add(mat);
            } else
            {
                InstanceTransforms.Add(id, new List<Matrix4x4>() { mat });
            }
        }

        /// <summary>
        /// Array form of AddInstanceMatrix with the same precondition; the float array is converted
        /// through ToMatrix4x4.
        /// </summary>
        public void AddInstanceMatrix(float[] matrix, Guid id)
        {
            if (!ContainsTessellationId(id))
            {
                throw new Exception("The reference to the graphics range(mesh or line) for this ID does not exists.");
            }
            var mat = matrix.ToMatrix4x4();
            if(InstanceTransforms.TryGetValue(id, out List<Matrix4x4> matrixForId))
            {
                matrixForId.Add(mat);
            } else
            {
                InstanceTransforms.Add(id, new List<Matrix4x4>() { mat });
            }
        }

        /// <summary>
        /// index is one-based into the list chosen by vertexType, so index 1 labels the first
        /// vertex. An index past the count, or an unsupported vertex type, adds nothing.
        /// </summary>
        public void AddLabel(string label, VertexType vertexType, int index)
        {
            Vector3 point;
            switch (vertexType)
            {
                case VertexType.PointVertex:
                    if (index > PointPositions.Count)
                    {
                        return;
                    }
                    point = PointPositions[index - 1];
                    break;
                case VertexType.LineVertex:
                    if (index > LinePositions.Count)
                    {
                        return;
                    }
                    point = LinePositions[index - 1];
                    break;
                case VertexType.TriangleVertex:
                    if (index > MeshPositions.Count)
                    {
                        return;
                    }
                    point = MeshPositions[index - 1];
                    break;
                default:
                    return;
            }
            _labelPlaces.Add(new Tuple<string, Vector3>(label, point));
        }

        public void AddLabel(string label, double x, double y, double z)
        {
            // The given coordinates pass through the same Vector3ForYUp conversion as vertices, so
            // labels and geometry share one axis convention.
            _labelPlaces.Add(new Tuple<string, Vector3>(label, GLTFRenderExtensions.Vector3ForYUp(x, y, z)));
        }

        public void AddLineStripVertex(double x, double y, double z)
        {
            LinePositions.Add(GLTFRenderExtensions.Vector3ForYUp(x, y, z));
        }

        public void AddLineStripVertexColor(byte red, byte green, byte blue, byte alpha)
        {
            LineColors.Add(GLTFRenderExtensions.Vector4FromBytes(red, green, blue, alpha));
        }

        /// <summary>
        /// Turns a strip of n vertices into segment index pairs, continuing from the last index
        /// used. Example: with no prior strips, n = 3 gives 0,1,1,2 (segments 0-1 and 1-2); a
        /// following n = 2 starts at 3 and adds 3,4. n = 1 adds one lone index and n = 0 adds none,
        /// though the count is still recorded either way.
        /// </summary>
        public void AddLineStripVertexCount(int n)
        {
            _lineStripVertexCounts.Add(n);
            // Continuing from the last index requires strips to be described in the same order
            // their vertices were added.
            int start = _lineStripIndices.Any() ? _lineStripIndices.Last() + 1 : 0;

            for (int i = 0; i < n; i++)
            {
                // Every vertex except the first and last ends one segment and starts the next, so
                // it is written twice.
                if (i != 0 && i != n - 1) _lineStripIndices.Add(start);

                _lineStripIndices.Add(start);
                start++;
            }
        }

        public void AddPointVertex(double x, double y, double z)
        {
            // The index is taken before the add, so it equals the new point's position in the
            // list.
            _pointIndices.Add(PointPositions.Count);
            PointPositions.Add(GLTFRenderExtensions.Vector3ForYUp(x, y, z));
        }

        public void AddPointVertexColor(byte red, byte green, byte blue, byte alpha)
        {
            PointColors.Add(GLTFRenderExtensions.Vector4FromBytes(red, green, blue, alpha));
        }
        /// <summary>
        /// Add a Texture Map that references a range of vertices.
        /// </summary>
        public void AddTextureMapForMeshVerticesRange(int startIndex, int endIndex, byte[] textureMap, int stride)
        {
            if (!GLTFRenderExtensions.ValidateRange<Vector4>(startIndex, endIndex, MeshColors, out string errMsg))
            {
                throw new Exception(errMsg);
            }
            foreach (var indices in MeshVerticesRangesAssociatedWithTextureMaps)
            {
                if (startIndex >= indices.Item1 && startIndex <= indices.Item2 || endIndex >= indices.Item1 && endIndex <= indices.Item2)
                {
                    throw new Exception("The start and end indices must not overlap previously defined ranges.");
                }
            }
            MeshVerticesRangesAssociatedWithTextureMaps.Add(new Tuple<int, int>(startIndex, endIndex));
            TextureMapsList.Add(textureMap);
            TextureMapsStrideList.Add(stride);

        }
        public void AddTriangleVertex(double x, double y, double z)
        {
            // Uses the index count, which matches the MeshPositions count as long as both change
            // only here and in Clear.
            _meshIndices.Add(_meshIndices.Count);
            MeshPositions.Add(GLTFRenderExtensions.Vector3ForYUp(x, y, z));
        }

        public void AddTriangleVertexColor(byte red, byte green, byte blue, byte alpha)
        {
            MeshColors.Add(GLTFRenderExtensions.Vector4FromBytes(red, green, blue, alpha));
        }

        public void AddTriangleVertexNormal(double x, double y, double z)
        {
            MeshNormalsList.Add(GLTFRenderExtensions.Vector3ForYUp(x, y, z));
        }

        public void AddTriangleVertexUV(double u, double v)
        {
            MeshTextureCoordinateVectors.Add(new Vector2((float)u, (float)v));
        }

        /// <summary>
        /// Adds colors only for the vertices that have none yet. For example, with 10 line vertices
        /// and 6 colors, colors must be 16 bytes, which is 4 RGBA colors. The mesh and point
        /// versions below follow the same rule.
        /// </summary>
        public void AppendLineVertexColorRange(byte[] colors)
        {
            if (colors.Length / 4 != LinePositions.Count - LineColors.Count)
            {
                throw new Exception("The number of colors specified must be equal to the number of vertices.");
            }

            LineColors.AddRange(colors.Vector4ListFromByteArray());
        }

        public void AppendMeshVertexColorRange(byte[] colors)
        {
            if (colors.Length / 4 != MeshPositions.Count - MeshColors.Count)
            {
                throw new Exception("The number of colors specified must be equal to the number of vertices.");
            }

            MeshColors.AddRange(colors.Vector4ListFromByteArray());
        }

        public void AppendPointVertexColorRange(byte[] colors)
        {
            if (colors.Length / 4 != PointPositions.Count - PointColors.Count)
            {
                throw new Exception("The number of colors specified must be equal to the number of vertices.");
            }

            PointColors.AddRange(colors.Vector4ListFromByteArray());
        }

        /// <summary>
        /// Replaces all line colors at once, so colors must hold exactly 4 bytes per line vertex.
        /// It is refused with LegacyRenderPackageMethodException when AllowLegacyColorOperations is
        /// false, as are the mesh and point versions.
        /// </summary>
        public void ApplyLineVertexColors(byte[] colors)
        {
            if (!AllowLegacyColorOperations)
            {
                throw new LegacyRenderPackageMethodException();
            }
            if (colors.Length / 4 != LinePositions.Count)
            {
                throw new Exception("The number of colors specified must be equal to the number of vertices.");
            }

            LineColors = colors.Vector4ListFromByteArray();
        }

        public void ApplyMeshVertexColors(byte[] colors)
        {
            if (!AllowLegacyColorOperations)
            {
                throw new LegacyRenderPackageMethodException();
            }
            if (colors.Length / 4 != MeshPositions.Count)
            {
                throw new Exception("The number of colors specified must be equal to the number of vertices.");
            }

            MeshColors = colors.Vector4ListFromByteArray();
        }

        public void ApplyPointVertexColors(byte[] colors)
        {
            if (!AllowLegacyColorOperations)
            {
                throw new LegacyRenderPackageMethodException();
            }
            if (colors.Length / 4 != PointPositions.Count)
            {
                throw new Exception("The number of colors specified must be equal to the number of vertices.");
            }

            PointColors = colors.Vector4ListFromByteArray();
        }

        /// <summary>
        /// Returns the package to its initial state and re-allows legacy color operations. It
        /// leaves labels, AutoGenerateLabels and RequiresCustomTransform untouched; ClearLabels
        /// handles the labels.
        /// </summary>
        public void Clear()
        {
            PointPositions.Clear();
            _pointIndices.Clear();
            PointColors.Clear();

            LinePositions.Clear();
            _lineStripIndices.Clear();
            _lineStripVertexCounts.Clear();
            LineColors.Clear();

            MeshPositions.Clear();
            MeshNormalsList.Clear();
            _meshIndices.Clear();
            MeshColors.Clear();
            MeshTextureCoordinateVectors.Clear();
            Colors = null;

            _transform = Matrix4x4.Identity;
            Description = string.Empty;
            IsSelected = false;
            DisplayLabels = false;
            RequiresPerVertexColoration = false;
            ColorsStride = 0;
            TextureMapsList.Clear();
            TextureMapsStrideList.Clear();
            MeshVerticesRangesAssociatedWithTextureMaps.Clear();
            AllowLegacyColorOperations = true;
            InstanceTransforms.Clear();
            MeshVertexRangesAssociatedWithInstancing.Clear();
            LineVertexRangesAssociatedWithInstancing.Clear();
        }

        public void ClearLabels()
        {
            _labelPlaces.Clear();
            AutoGenerateLabels = true;
        }

        public bool ContainsTessellationId(Guid id)
        {
            return MeshVertexRangesAssociatedWithInstancing.ContainsKey(id) || LineVertexRangesAssociatedWithInstancing.ContainsKey(id);
        }

        /// <summary>
        /// Returns -1 for an id with no matrices. A list is created only when a matrix is added, so
        /// any real count is at least 1.
        /// </summary>
        public int InstanceCount(Guid baseTessellationID)
        {
            if(InstanceTransforms.TryGetValue(baseTessellationID, out List<Matrix4x4> matrices))
            {
                return matrices.Count;
            } else
            {
                return -1;
            }
        }

        public void SetColors(byte[] colors)
        {
            if (!AllowLegacyColorOperations)
            {
                throw new LegacyRenderPackageMethodException();
            }
            Colors = colors;
        }

        /// <summary>
        /// Components are narrowed from double to float when stored.
        /// </summary>
        public void SetTransform(double m11, double m12, double m13, double m14, double m21, double m22, double m23, double m24, double m31, double m32,
            double m33, double m34, double m41, double m42, double m43, double m44)
        {
            _transform = new Matrix4x4((float)m11, (float)m12, (float)m13, (float)m14, (float)m21, (float)m22,
                (float)m23, (float)m24, (float)m31, (float)m32, (float)m33, (float)m34, (float)m41, (float)m42,
                (float)m43, (float)m44);
        }

        public void SetTransform(double[] matrix)
        {
            _transform = matrix.ToMatrix4x4();
        }

        /// <summary>
        /// Overwrites colors from startIndex through endIndex inclusive, validated against
        /// LineColors, so those colors must already exist. For example, start 2 and end 4 sets
        /// three entries.
        /// </summary>
        public void UpdateLineVertexColorForRange(int startIndex, int endIndex, byte red, byte green, byte blue, byte alpha)
        {
            if (!GLTFRenderExtensions.ValidateRange<Vector4>(startIndex, endIndex, LineColors, out string errMsg))
            {
                throw new Exception(errMsg);
            }
            for (int i = startIndex; i <= endIndex; i++)
            {
                LineColors[i] = GLTFRenderExtensions.Vector4FromBytes(red, green, blue, alpha);
            }
        }

        /// <summary>
        /// Follows the same rule as the line version, applied to MeshColors.
        /// </summary>
        public void UpdateMeshVertexColorForRange(int startIndex, int endIndex, byte red, byte green, byte blue, byte alpha)
        {
            if (!GLTFRenderExtensions.ValidateRange<Vector4>(startIndex, endIndex, MeshColors, out string errMsg))
            {
                throw new Exception(errMsg);
            }
            for (int i = startIndex; i <= endIndex; i++)
            {
                MeshColors[i] = GLTFRenderExtensions.Vector4FromBytes(red, green, blue, alpha);
            }
        }

        public void UpdatePointVertexColorForRange(int startIndex, int endIndex, byte red, byte green, byte blue, byte alpha)
        {
            if (!GLTFRenderExtensions.ValidateRange<Vector4>(startIndex, endIndex, PointColors, out string errMsg))
            {
                throw new Exception(errMsg);
            }
            for (int i = startIndex; i <= endIndex; i++)
            {
                PointColors[i] = GLTFRenderExtensions.Vector4FromBytes(red, green, blue, alpha);
            }
        }
    }
}
