// Stands in for the host's 3D preview (view model, view, render package factory, viewport): it keeps
// the camera, render packages and axes it is given and draws a plain bitmap of the view's size.
// WPF does not run under Mono, so this path compiles here but is not run.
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

    /// <summary>Keeps the scene the view draws: the given packages, those of the previewed nodes, the axes and the camera.</summary>
    public class HelixWatch3DViewModel
    {
        private readonly DynamoModel _model;
        private IRenderPackageFactory _factory;

        private HelixWatch3DViewModel(Watch3DViewModelStartupParams parameters)
        {
            _model = parameters?.Model;
            ZoomToFitCommand = new Command(ZoomToFit);
        }

        public static HelixWatch3DViewModel TryCreateHelixWatch3DViewModel(object parent, Watch3DViewModelStartupParams parameters, object logger)
        {
            return new HelixWatch3DViewModel(parameters);
        }

        public bool IsGridVisible { get; set; } = true;
        public LineGeometry3D Axes { get; set; } = new LineGeometry3D();
        public ICommand ZoomToFitCommand { get; }
        public CameraData Camera { get; private set; } = new CameraData();
        public List<IRenderPackage> Packages { get; } = new List<IRenderPackage>();

        public void Setup(object viewModel, IRenderPackageFactory renderPackageFactory)
        {
            _factory = renderPackageFactory;
        }

        /// <summary>Null keeps the current camera.</summary>
        public void SetCameraData(CameraData data)
        {
            Camera = data ?? Camera;
        }

        /// <summary>Keeps the given packages and those of the current workspace's previewed nodes.</summary>
        public void GenerateViewGeometryFromRenderPackagesAndRequestUpdate(RenderPackageCache packages)
        {
            Packages.Clear();
            Packages.AddRange(packages.Packages);
            foreach (var node in _model?.CurrentWorkspace.Nodes.Where(n => n.IsVisible && n.ShouldDisplayPreview && !n.IsFrozen) ?? Enumerable.Empty<Dynamo.Graph.Nodes.NodeModel>())
            {
                var task = new UpdateRenderPackageAsyncTask(_model.Scheduler);
                if (_factory != null && task.Initialize(new UpdateRenderPackageParams { Node = node, RenderPackageFactory = _factory, PreviewIdentifierName = node.AstIdentifierForPreview.Name }))
                {
                    task.Execute();
                    task.HandleTaskCompletion();
                    Packages.AddRange(task.RenderPackages.Packages);
                }
            }
        }

        /// <summary>Turns the camera to look at the middle of the kept points.</summary>
        private void ZoomToFit()
        {
            var points = Packages.OfType<Dynamo.Wpf.Rendering.HelixRenderPackage>().SelectMany(p => p.Points).ToList();
            if (points.Any())
            {
                Camera.LookX = points.Average(p => p[0]) - Camera.EyeX;
                Camera.LookY = points.Average(p => p[1]) - Camera.EyeY;
                Camera.LookZ = points.Average(p => p[2]) - Camera.EyeZ;
            }
        }

        private class Command : ICommand
        {
            private readonly Action _action;

            public Command(Action action)
            {
                _action = action;
            }

            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object parameter) => true;
            public void Execute(object parameter) => _action();
        }
    }
}

namespace Dynamo.Wpf.Rendering
{
    public class HelixRenderPackageFactory : IRenderPackageFactory
    {
        public TessellationParameters TessellationParameters { get; set; } = new TessellationParameters();

        public IRenderPackage CreateRenderPackage() => new HelixRenderPackage();
    }

    public class HelixRenderPackage : IRenderPackage
    {
        public string Description { get; set; }
        public bool HasRenderingData => Points.Count > 0;
        public List<double[]> Points { get; } = new List<double[]>();
        public List<byte[]> PointColors { get; } = new List<byte[]>();

        public void AddPointVertex(double x, double y, double z) => Points.Add(new[] { x, y, z });
        public void AddPointVertexColor(byte red, byte green, byte blue, byte alpha) => PointColors.Add(new[] { red, green, blue, alpha });
    }
}

namespace Dynamo.Controls
{
    using System.Windows;

    /// <summary>The 3D view: its DataContext is the HelixWatch3DViewModel whose scene View draws.</summary>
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

        /// <summary>Placed in a WPF layout, the view shows as an image of what it draws now.</summary>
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
    public class LineGeometry3D
    {
    }
}

namespace HelixToolkit.Wpf.SharpDX
{
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using Dynamo.Controls;

    public class Viewport3DX
    {
        private readonly Watch3DView _owner;

        public Viewport3DX(Watch3DView owner)
        {
            _owner = owner;
        }

        /// <summary>A plain white bitmap of the view's size.</summary>
        public BitmapSource RenderBitmap()
        {
            int width = Math.Max(1, (int)_owner.Width), height = Math.Max(1, (int)_owner.Height);
            var pixels = Enumerable.Repeat((byte)255, width * height * 4).ToArray();
            return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        }
    }
}
