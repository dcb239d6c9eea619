// Stands in for the host's rendering interfaces (render packages, tessellation, package factory), written from what src/ calls.
using System;
using System.Collections.Generic;

namespace Autodesk.DesignScript.Interfaces
{
    public enum VertexType
    {
        PointVertex,
        LineVertex,
        TriangleVertex,
        InstancedTriangleVertex,
        InstancedLineVertex
    }

    public class LegacyRenderPackageMethodException : Exception
    {
        public LegacyRenderPackageMethodException() : base("This legacy render package method is no longer allowed.")
        {
        }
    }

    public class TessellationParameters
    {
        public int MaxTessellationDivisions { get; set; }
    }

    public interface IGraphicItem
    {
        void Tessellate(IRenderPackage package, TessellationParameters parameters);
    }

    public interface IRenderPackage
    {
        string Description { get; set; }
        bool IsSelected { get; set; }
        bool DisplayLabels { get; set; }
        bool RequiresPerVertexColoration { get; set; }
        bool HasRenderingData { get; }
        IEnumerable<byte> Colors { get; }
        int ColorsStride { get; set; }
        int PointVertexCount { get; }
        int LineVertexCount { get; }
        int MeshVertexCount { get; }
        IEnumerable<int> LineStripVertexCounts { get; }
        IEnumerable<double> PointVertices { get; }
        IEnumerable<byte> PointVertexColors { get; }
        IEnumerable<int> PointIndices { get; }
        IEnumerable<double> LineStripVertices { get; }
        IEnumerable<byte> LineStripVertexColors { get; }
        IEnumerable<int> LineStripIndices { get; }
        IEnumerable<double> MeshVertices { get; }
        IEnumerable<byte> MeshVertexColors { get; }
        IEnumerable<int> MeshIndices { get; }
        IEnumerable<double> MeshNormals { get; }
        IEnumerable<double> MeshTextureCoordinates { get; }
        void AddPointVertex(double x, double y, double z);
        void AddPointVertexColor(byte red, byte green, byte blue, byte alpha);
        void AddTriangleVertex(double x, double y, double z);
        void AddTriangleVertexNormal(double x, double y, double z);
        void AddTriangleVertexUV(double u, double v);
        void AddTriangleVertexColor(byte red, byte green, byte blue, byte alpha);
        void AddLineStripVertex(double x, double y, double z);
        void AddLineStripVertexCount(int n);
        void AddLineStripVertexColor(byte red, byte green, byte blue, byte alpha);
        void ApplyPointVertexColors(byte[] colors);
        void ApplyLineVertexColors(byte[] colors);
        void ApplyMeshVertexColors(byte[] colors);
        void SetColors(byte[] colors);
        void Clear();
    }

    public interface ITransformable
    {
        bool RequiresCustomTransform { get; set; }
        double[] Transform { get; }
        void SetTransform(double m11, double m12, double m13, double m14, double m21, double m22, double m23, double m24,
            double m31, double m32, double m33, double m34, double m41, double m42, double m43, double m44);
        void SetTransform(double[] matrix);
    }

    public interface IRenderLabels
    {
        bool AutoGenerateLabels { get; set; }
        List<Tuple<string, float[]>> LabelData { get; }
        void AddLabel(string label, VertexType vertexType, int index);
        void AddLabel(string label, double x, double y, double z);
        void ClearLabels();
    }

    public interface IRenderPackageSupplement
    {
        bool AllowLegacyColorOperations { get; set; }
        int PointVertexColorCount { get; }
        int LineVertexColorCount { get; }
        int MeshVertexColorCount { get; }
        List<Tuple<int, int>> MeshVerticesRangesAssociatedWithTextureMaps { get; }
        List<byte[]> TextureMapsList { get; }
        List<int> TextureMapsStrideList { get; }
        void AddTextureMapForMeshVerticesRange(int startIndex, int endIndex, byte[] textureMap, int stride);
        void UpdatePointVertexColorForRange(int startIndex, int endIndex, byte red, byte green, byte blue, byte alpha);
        void UpdateLineVertexColorForRange(int startIndex, int endIndex, byte red, byte green, byte blue, byte alpha);
        void UpdateMeshVertexColorForRange(int startIndex, int endIndex, byte red, byte green, byte blue, byte alpha);
        void AppendPointVertexColorRange(byte[] colors);
        void AppendLineVertexColorRange(byte[] colors);
        void AppendMeshVertexColorRange(byte[] colors);
    }

    public interface IInstancingRenderPackage
    {
        void AddInstanceGuidForMeshVertexRange(int startIndex, int endIndex, Guid id);
        void AddInstanceGuidForLineVertexRange(int startIndex, int endIndex, Guid id);
        void AddInstanceMatrix(float m11, float m12, float m13, float m14, float m21, float m22, float m23, float m24,
            float m31, float m32, float m33, float m34, float m41, float m42, float m43, float m44, Guid id);
        void AddInstanceMatrix(float[] matrix, Guid id);
        bool ContainsTessellationId(Guid id);
        int InstanceCount(Guid baseTessellationID);
    }

    public interface IRenderInstancedLabels
    {
        void AddInstancedLabel(string label, VertexType vertexType, int vertIndex, int instanceIndex, Guid BaseTessellationId);
    }
}

namespace Dynamo.Visualization
{
    using Autodesk.DesignScript.Interfaces;

    public interface IRenderPackageFactory
    {
        TessellationParameters TessellationParameters { get; set; }
        IRenderPackage CreateRenderPackage();
    }
}
