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

    /// <summary>A package that the host's geometry tessellates into; only the members the stand-in calls.</summary>
    public interface IRenderPackage
    {
        string Description { get; set; }
        bool HasRenderingData { get; }
        void AddPointVertex(double x, double y, double z);
        void AddPointVertexColor(byte red, byte green, byte blue, byte alpha);
    }

    // The host's further package interfaces; the player's own package implements them, and
    // nothing calls through them here.
    public interface ITransformable
    {
    }

    public interface IRenderLabels
    {
    }

    public interface IRenderPackageSupplement
    {
    }

    public interface IInstancingRenderPackage
    {
    }

    public interface IRenderInstancedLabels
    {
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
