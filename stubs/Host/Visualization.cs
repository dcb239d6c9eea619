// Stands in for the host's node preview pipeline: the task that tessellates a node's value into render packages, and the cache it fills.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Interfaces;
using Dynamo.Engine;
using Dynamo.Graph.Nodes;
using Dynamo.Scheduler;
using ProtoCore.Mirror;

namespace Dynamo.Visualization
{
    public class RenderPackageCache
    {
        private readonly List<IRenderPackage> packages = new List<IRenderPackage>();

        public IEnumerable<IRenderPackage> Packages => packages;

        public bool IsEmpty() => packages.Count == 0;

        public void Add(IRenderPackage package)
        {
            packages.Add(package ?? throw new ArgumentNullException(nameof(package)));
        }
    }

    public class UpdateRenderPackageParams
    {
        public NodeModel Node { get; set; }
        public IRenderPackageFactory RenderPackageFactory { get; set; }
        /// <summary>
        /// EngineController, DrawableIdMap and ForceUpdate are never read by this stub's task,
        /// which takes the graphic items from the node's CachedValue instead; the host's task looks
        /// the node's values up through the engine controller and the drawable id map.
        /// </summary>
        public EngineController EngineController { get; set; }
        public IEnumerable<KeyValuePair<Guid, string>> DrawableIdMap { get; set; }
        public string PreviewIdentifierName { get; set; }
        public bool ForceUpdate { get; set; }
    }

    /// <summary>
    /// Tessellates every graphic item in a node's cached value (through nested collections and
    /// dictionary values) into one package each; packages are published to RenderPackages when
    /// the task completes.
    /// </summary>
    public class UpdateRenderPackageAsyncTask
    {
        private readonly List<IGraphicItem> items = new List<IGraphicItem>();
        private readonly List<IRenderPackage> built = new List<IRenderPackage>();
        private IRenderPackageFactory factory;
        private string identifier;

        public UpdateRenderPackageAsyncTask(DynamoScheduler scheduler)
        {
            Scheduler = scheduler;
        }

        public DynamoScheduler Scheduler { get; }

        public RenderPackageCache RenderPackages { get; } = new RenderPackageCache();

        /// <summary>
        /// Returns false when the node's value holds nothing that can be drawn.
        /// </summary>
        public bool Initialize(UpdateRenderPackageParams initParams)
        {
            if (initParams == null)
            {
                throw new ArgumentNullException(nameof(initParams));
            }
            identifier = initParams.PreviewIdentifierName ?? throw new ArgumentNullException(nameof(initParams.PreviewIdentifierName));
            factory = initParams.RenderPackageFactory ?? throw new ArgumentNullException(nameof(initParams.RenderPackageFactory));
            var node = initParams.Node ?? throw new ArgumentNullException(nameof(initParams.Node));
            items.Clear();
            Collect(node.CachedValue);
            return items.Count > 0;
        }

        public void Execute()
        {
            built.Clear();
            for (var i = 0; i < items.Count; i++)
            {
                var package = factory.CreateRenderPackage();
                package.Description = $"{identifier}:{i}";
                try
                {
                    items[i].Tessellate(package, factory.TessellationParameters);
                }
                catch (Exception)
                {
                    // An item that fails to tessellate is left out, so the node's other items still draw.
                    continue;
                }
                if (package.HasRenderingData)
                {
                    built.Add(package);
                }
            }
        }

        public void HandleTaskCompletion()
        {
            built.ForEach(RenderPackages.Add);
            built.Clear();
        }

        private void Collect(MirrorData data)
        {
            if (data == null)
            {
                return;
            }
            if (data.IsCollection)
            {
                foreach (var element in data.GetElements())
                {
                    Collect(element);
                }
            }
            else
            {
                Collect(data.Data);
            }
        }

        private void Collect(object value)
        {
            if (value is IGraphicItem item)
            {
                items.Add(item);
            }
            else if (value is IDictionary dictionary)
            {
                Collect(dictionary.Values);
            }
            else if (value is IEnumerable values && !(value is string))
            {
                foreach (var v in values)
                {
                    Collect(v);
                }
            }
        }
    }
}
