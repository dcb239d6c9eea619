/*
 * Hosts a Helix 3D watch view in a hidden, 500 by 500 WPF window placed far off-screen. The window
 * closes when the model shuts down. A separate helper encodes bitmaps as base64 PNG text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.IO;
using Dynamo.Controls;
using Dynamo.Wpf.Rendering;
using System;
using Dynamo.Models;
using Dynamo.Logging;
using Dynamo.Wpf.ViewModels.Watch3D;

namespace DynamoPlayer
{
    public static class RenderUtils
    {
        private static Window _window;
        public static Watch3DView SetUpHelix3DView(DynamoModel model)
        {
            // The large negative Left keeps the window off-screen even while it is shown.
            Window w = new Window()
            {
                Left = -100000
            };
            w.Width = 500;
            w.Height = 500;
            w.Visibility = Visibility.Hidden;
            _window = w;

            var packageFactory = new HelixRenderPackageFactory();
            // The created view model is cast to HelixWatch3DViewModel and set up with a Helix
            // render package factory, not the GLTF one.
            var viewModel = (HelixWatch3DViewModel)HelixWatch3DViewModel.TryCreateHelixWatch3DViewModel(null,
                new Watch3DViewModelStartupParams(model), null);
            viewModel.Setup(null, packageFactory);
            viewModel.IsGridVisible = false;

            var wv = new Watch3DView()
            {
                Width = 500,
                Height = 500,
                DataContext = viewModel
            };

            Grid grid = new Grid()
            {
                Width = 500,
                Height = 500,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };

            _window.Content = grid;
            _window.ShowInTaskbar = false;
            grid.Children.Add(wv);
            _window.Show();

            // Closes this setup's hidden window on model shutdown; the static field only holds the
            // latest one.
            model.ShutdownCompleted += (m) =>
            {
                w.Close();
            };

            return wv;
        }
        /// <summary>
        /// Encodes the bitmap as a single-frame PNG into memory and returns the bytes as a base64
        /// string; the stream is disposed after conversion.
        /// </summary>
        public static string ImageFromSource(BitmapSource bitmapsource)
        {
            using (var stream = new MemoryStream())
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmapsource));
                encoder.Save(stream);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
