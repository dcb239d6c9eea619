// Stands in for the host's 3D preview (view model, view, render packages and their factory, viewport): a plain scene of kept render packages and axes, seen through an orthographic camera and drawn as a plain bitmap.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.DesignScript.Interfaces;
using Dynamo.Models;
using Dynamo.Visualization;
using Dynamo.Wpf.ViewModels.Watch3D;
using HelixToolkit.SharpDX.Core;
using HelixToolkit.Wpf.SharpDX;

namespace Dynamo.Wpf.ViewModels.Watch3D
{
    public class CameraData
    {
        public string Name { get; set; } = "Default Camera";
        public double EyeX { get; set; } = 10;
        public double EyeY { get; set; } = 10;
        public double EyeZ { get; set; } = 10;
        public double LookX { get; set; } = -10;
        public double LookY { get; set; } = -10;
        public double LookZ { get; set; } = -10;
        public double UpX { get; set; }
        public double UpY { get; set; } = 1;
        public double UpZ { get; set; }
    }

    public class Watch3DViewModelStartupParams
    {
        public Watch3DViewModelStartupParams(DynamoModel model)
        {
            Model = model;
        }

        public DynamoModel Model { get; }
    }

    public class DefaultWatch3DViewModel
    {
        protected DefaultWatch3DViewModel(Watch3DViewModelStartupParams parameters)
        {
            Model = parameters?.Model;
        }

        public DynamoModel Model { get; }
    }

    /// <summary>
    /// Keeps the scene the view draws: the packages it is given, those of the current
    /// workspace's previewed nodes (rebuilt on each update request), the axes and the camera.
    /// The camera looks along its look direction with an orthographic view ViewWidth wide,
    /// panned across the view plane by zooming to fit.
    /// </summary>
    public class HelixWatch3DViewModel : DefaultWatch3DViewModel
    {
        private readonly List<IRenderPackage> givenPackages = new List<IRenderPackage>();
        private List<IRenderPackage> nodePackages = new List<IRenderPackage>();
        private IRenderPackageFactory factory;
        private double panX, panY;

        private HelixWatch3DViewModel(Watch3DViewModelStartupParams parameters) : base(parameters)
        {
            ZoomToFitCommand = new Command(ZoomToFit);
            // Unit x, y and z axes in red, green and blue.
            Axes = new LineGeometry3D();
            Axes.Positions.AddRange(new double[] { 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 1 });
            Axes.Colors.AddRange(new byte[] { 255, 0, 0, 255, 255, 0, 0, 255, 0, 255, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255, 0, 0, 255, 255 });
        }

        public static DefaultWatch3DViewModel TryCreateHelixWatch3DViewModel(object parent, Watch3DViewModelStartupParams parameters, object logger)
        {
            return new HelixWatch3DViewModel(parameters);
        }

        public bool IsGridVisible { get; set; } = true;
        public LineGeometry3D Axes { get; set; }
        public ICommand ZoomToFitCommand { get; }
        internal CameraData Camera { get; private set; } = new CameraData();
        internal double ViewWidth { get; private set; } = 20;
        internal IEnumerable<IRenderPackage> Packages => givenPackages.Concat(nodePackages);

        public void Setup(object viewModel, IRenderPackageFactory renderPackageFactory)
        {
            factory = renderPackageFactory;
        }

        /// <summary>
        /// Null keeps the current camera; a new camera drops the pan and zoom of an earlier fit.
        /// </summary>
        public void SetCameraData(CameraData data)
        {
            if (data != null)
            {
                Camera = data;
                panX = panY = 0;
                ViewWidth = 20;
            }
        }

        /// <summary>
        /// A given package replaces a kept one with the same description.
        /// </summary>
        public void GenerateViewGeometryFromRenderPackagesAndRequestUpdate(RenderPackageCache packages)
        {
            foreach (var package in packages.Packages)
            {
                givenPackages.RemoveAll(p => p.Description != null && p.Description == package.Description);
                givenPackages.Add(package);
            }
            nodePackages = new List<IRenderPackage>();
            var nodes = Model?.CurrentWorkspace?.Nodes.Where(n => n.IsVisible && n.ShouldDisplayPreview && !n.IsFrozen);
            if (factory == null || nodes == null)
            {
                return;
            }
            foreach (var node in nodes)
            {
                var task = new UpdateRenderPackageAsyncTask(Model.Scheduler);
                var name = node.AstIdentifierForPreview?.Name;
                if (name != null && task.Initialize(new UpdateRenderPackageParams { Node = node, RenderPackageFactory = factory, EngineController = Model.EngineController, PreviewIdentifierName = name }))
                {
                    task.Execute();
                    task.HandleTaskCompletion();
                    nodePackages.AddRange(task.RenderPackages.Packages);
                }
            }
        }

        /// <summary>
        /// Projects a point onto the view plane: offsets right and up of the (panned) eye.
        /// </summary>
        internal (double X, double Y) Project(double x, double y, double z)
        {
            var (right, up) = Frame();
            double dx = x - Camera.EyeX, dy = y - Camera.EyeY, dz = z - Camera.EyeZ;
            return (dx * right[0] + dy * right[1] + dz * right[2] - panX, dx * up[0] + dy * up[1] + dz * up[2] - panY);
        }

        /// <summary>
        /// Pans the view to the centre of the scene's vertices and sizes it to hold them all (the
        /// axes are left out).
        /// </summary>
        private void ZoomToFit()
        {
            var points = Packages.SelectMany(p => Triples(p.PointVertices).Concat(Triples(p.LineStripVertices)).Concat(Triples(p.MeshVertices)))
                .Select(v => Project(v[0], v[1], v[2])).ToList();
            if (points.Count == 0)
            {
                return;
            }
            double minX = points.Min(p => p.X), maxX = points.Max(p => p.X), minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
            panX += (minX + maxX) / 2;
            panY += (minY + maxY) / 2;
            var extent = Math.Max(maxX - minX, maxY - minY);
            if (extent > 0)
            {
                ViewWidth = extent * 1.1;
            }
        }

        internal static IEnumerable<double[]> Triples(IEnumerable<double> values)
        {
            var list = values.ToList();
            for (var i = 0; i + 2 < list.Count; i += 3)
            {
                yield return new[] { list[i], list[i + 1], list[i + 2] };
            }
        }

        private (double[] Right, double[] Up) Frame()
        {
            // A zero look direction falls back to the default one, and an up direction along the
            // look direction to the z or x axis.
            var look = Normalize(new[] { Camera.LookX, Camera.LookY, Camera.LookZ }) ?? Normalize(new[] { -1.0, -1, -1 });
            var right = Normalize(Cross(look, new[] { Camera.UpX, Camera.UpY, Camera.UpZ }))
                ?? Normalize(Cross(look, new[] { 0.0, 0, 1 })) ?? Normalize(Cross(look, new[] { 1.0, 0, 0 }));
            return (right, Cross(right, look));
        }

        private static double[] Cross(double[] a, double[] b) =>
            new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

        private static double[] Normalize(double[] v)
        {
            var length = Math.Sqrt(v.Sum(c => c * c));
            return length < 1e-12 ? null : v.Select(c => c / length).ToArray();
        }

        private class Command : ICommand
        {
            private readonly Action action;

            public Command(Action action)
            {
                this.action = action;
            }

            public event EventHandler CanExecuteChanged;

            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter) => action();
        }
    }
}

namespace Dynamo.Wpf.Rendering
{
    public class HelixRenderPackageFactory : IRenderPackageFactory
    {
        public TessellationParameters TessellationParameters { get; set; } = new TessellationParameters { MaxTessellationDivisions = 32 };

        public IRenderPackage CreateRenderPackage() => new HelixRenderPackage();
    }

    /// <summary>
    /// Keeps vertices as flat x,y,z lists and colours as flat r,g,b,a lists; every vertex is its
    /// own index.
    /// </summary>
    public class HelixRenderPackage : IRenderPackage
    {
        private readonly List<double> points = new List<double>(), lines = new List<double>(), mesh = new List<double>(), normals = new List<double>(), uvs = new List<double>();
        private List<byte> pointColors = new List<byte>(), lineColors = new List<byte>(), meshColors = new List<byte>();
        private readonly List<int> lineCounts = new List<int>();

        public string Description { get; set; }
        public bool IsSelected { get; set; }
        public bool DisplayLabels { get; set; }
        public bool RequiresPerVertexColoration { get; set; }
        public bool HasRenderingData => points.Count > 0 || lines.Count > 0 || mesh.Count > 0;
        public IEnumerable<byte> Colors { get; private set; }
        public int ColorsStride { get; set; }
        public int PointVertexCount => points.Count / 3;
        public int LineVertexCount => lines.Count / 3;
        public int MeshVertexCount => mesh.Count / 3;
        public IEnumerable<int> LineStripVertexCounts => lineCounts;
        public IEnumerable<double> PointVertices => points;
        public IEnumerable<byte> PointVertexColors => pointColors;
        public IEnumerable<int> PointIndices => Enumerable.Range(0, PointVertexCount);
        public IEnumerable<double> LineStripVertices => lines;
        public IEnumerable<byte> LineStripVertexColors => lineColors;
        public IEnumerable<int> LineStripIndices => Enumerable.Range(0, LineVertexCount);
        public IEnumerable<double> MeshVertices => mesh;
        public IEnumerable<byte> MeshVertexColors => meshColors;
        public IEnumerable<int> MeshIndices => Enumerable.Range(0, MeshVertexCount);
        public IEnumerable<double> MeshNormals => normals;
        public IEnumerable<double> MeshTextureCoordinates => uvs;

        public void AddPointVertex(double x, double y, double z) => points.AddRange(new[] { x, y, z });
        public void AddPointVertexColor(byte red, byte green, byte blue, byte alpha) => pointColors.AddRange(new[] { red, green, blue, alpha });
        public void AddTriangleVertex(double x, double y, double z) => mesh.AddRange(new[] { x, y, z });
        public void AddTriangleVertexNormal(double x, double y, double z) => normals.AddRange(new[] { x, y, z });
        public void AddTriangleVertexUV(double u, double v) => uvs.AddRange(new[] { u, v });
        public void AddTriangleVertexColor(byte red, byte green, byte blue, byte alpha) => meshColors.AddRange(new[] { red, green, blue, alpha });
        public void AddLineStripVertex(double x, double y, double z) => lines.AddRange(new[] { x, y, z });
        public void AddLineStripVertexCount(int n) => lineCounts.Add(n);
        public void AddLineStripVertexColor(byte red, byte green, byte blue, byte alpha) => lineColors.AddRange(new[] { red, green, blue, alpha });
        public void ApplyPointVertexColors(byte[] colors) => pointColors = VertexColors(colors, PointVertexCount);
        public void ApplyLineVertexColors(byte[] colors) => lineColors = VertexColors(colors, LineVertexCount);
        public void ApplyMeshVertexColors(byte[] colors) => meshColors = VertexColors(colors, MeshVertexCount);
        public void SetColors(byte[] colors) => Colors = colors;

        public void Clear()
        {
            foreach (var list in new[] { points, lines, mesh, normals, uvs })
            {
                list.Clear();
            }
            pointColors.Clear();
            lineColors.Clear();
            meshColors.Clear();
            lineCounts.Clear();
            Colors = null;
        }

        private static List<byte> VertexColors(byte[] colors, int vertexCount)
        {
            if (colors == null || colors.Length != vertexCount * 4)
            {
                throw new ArgumentException("Colors must hold four bytes (r, g, b, a) for each vertex.", nameof(colors));
            }
            return colors.ToList();
        }
    }
}

namespace Dynamo.Controls
{
    using System.Windows;

    /// <summary>
    /// The 3D view: its DataContext is the HelixWatch3DViewModel whose scene View draws.
    /// </summary>
    public class Watch3DView : DispatcherObject
    {
        public Watch3DView()
        {
            View = new Viewport3DX(this);
        }

        // Mono's DispatcherObject leaves its Dispatcher unset, so the view keeps the one of the
        // thread that made it.
        public new Dispatcher Dispatcher { get; } = Dispatcher.CurrentDispatcher;
        public double Width { get; set; }
        public double Height { get; set; }
        public object DataContext { get; set; }
        public Viewport3DX View { get; }

        /// <summary>
        /// Placed in a WPF layout, the view shows as an image of what it draws now.
        /// </summary>
        public static implicit operator UIElement(Watch3DView view) => new System.Windows.Controls.Image
        {
            Width = view.Width,
            Height = view.Height,
            Source = view.View.RenderBitmap()
        };
    }
}

namespace HelixToolkit.SharpDX.Core
{
    /// <summary>
    /// Line segments: each pair of x,y,z vertices in Positions is one segment, coloured by the
    /// r,g,b,a of its first vertex in Colors (black when missing).
    /// </summary>
    public class LineGeometry3D
    {
        public List<double> Positions { get; } = new List<double>();
        public List<byte> Colors { get; } = new List<byte>();
    }
}

namespace HelixToolkit.Wpf.SharpDX
{
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using Dynamo.Controls;

    public class Viewport3DX
    {
        private static readonly byte[] Background = { 255, 255, 255, 255 }, Black = { 0, 0, 0, 255 };
        private readonly Watch3DView owner;

        public Viewport3DX(Watch3DView owner)
        {
            this.owner = owner;
        }

        public BitmapSource RenderBitmap()
        {
            var pixels = Render(out var width, out var height);
            return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        }

        /// <summary>
        /// BGRA pixels of the view's size: a white background, the axes as lines and every
        /// vertex of the scene's packages as a 3x3 mark in its vertex colour (black without one).
        /// </summary>
        private byte[] Render(out int width, out int height)
        {
            width = Math.Max(1, (int)owner.Width);
            height = Math.Max(1, (int)owner.Height);
            var pixels = new byte[width * height * 4];
            for (var i = 0; i < pixels.Length; i += 4)
            {
                Put(pixels, i, Background);
            }
            if (!(owner.DataContext is HelixWatch3DViewModel viewModel))
            {
                return pixels;
            }
            int w = width, h = height;
            var scale = Math.Min(w, h) / viewModel.ViewWidth;
            (int X, int Y) ToPixel(double[] v)
            {
                var (x, y) = viewModel.Project(v[0], v[1], v[2]);
                return ((int)Math.Round(w / 2.0 + x * scale), (int)Math.Round(h / 2.0 - y * scale));
            }
            void Plot(int x, int y, byte[] rgba)
            {
                if (x >= 0 && y >= 0 && x < w && y < h)
                {
                    Put(pixels, (y * w + x) * 4, rgba);
                }
            }

            var axes = HelixWatch3DViewModel.Triples(viewModel.Axes?.Positions ?? new List<double>()).ToList();
            for (var i = 0; i + 1 < axes.Count; i += 2)
            {
                var color = ColorAt(viewModel.Axes.Colors, i);
                var (x0, y0) = ToPixel(axes[i]);
                var (x1, y1) = ToPixel(axes[i + 1]);
                var steps = Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0));
                for (var s = 0; s <= steps; s++)
                {
                    var t = steps == 0 ? 0 : (double)s / steps;
                    Plot((int)Math.Round(x0 + (x1 - x0) * t), (int)Math.Round(y0 + (y1 - y0) * t), color);
                }
            }
            foreach (var package in viewModel.Packages)
            {
                foreach (var (vertices, colors) in new[] { (package.PointVertices, package.PointVertexColors), (package.LineStripVertices, package.LineStripVertexColors), (package.MeshVertices, package.MeshVertexColors) })
                {
                    var colorList = colors.ToList();
                    var index = 0;
                    foreach (var v in HelixWatch3DViewModel.Triples(vertices))
                    {
                        var color = ColorAt(colorList, index++);
                        var (x, y) = ToPixel(v);
                        for (var dx = -1; dx <= 1; dx++)
                        {
                            for (var dy = -1; dy <= 1; dy++)
                            {
                                Plot(x + dx, y + dy, color);
                            }
                        }
                    }
                }
            }
            return pixels;
        }

        private static byte[] ColorAt(IList<byte> colors, int vertex) =>
            colors.Count >= (vertex + 1) * 4 ? new[] { colors[vertex * 4], colors[vertex * 4 + 1], colors[vertex * 4 + 2], colors[vertex * 4 + 3] } : Black;

        private static void Put(byte[] pixels, int offset, byte[] rgba)
        {
            pixels[offset] = rgba[2];
            pixels[offset + 1] = rgba[1];
            pixels[offset + 2] = rgba[0];
            pixels[offset + 3] = rgba[3];
        }
    }
}
