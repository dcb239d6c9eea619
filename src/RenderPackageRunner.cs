/*
 * Produces render packages for one node by building parameters for Dynamo's
 * UpdateRenderPackageAsyncTask and running it directly. The task is initialized, then Execute and
 * HandleTaskCompletion are called in sequence on the calling thread. The node's output ports are
 * mapped to their AST identifiers so the task receives the values to draw.
 */
using Dynamo.Graph.Nodes;
using Dynamo.Models;
using Dynamo.Visualization;
using Dynamo.Scheduler;
using System;
using System.Collections.Generic;
using Autodesk.DesignScript.Runtime;

namespace DynamoPlayer
{
    internal class RenderPackageRunner
    {
        private readonly DynamoModel _model;
        private readonly IRenderPackageFactory _factory;

        public RenderPackageRunner(DynamoModel model, IRenderPackageFactory factory)
        {
            _model = model;
            _factory = factory;
        }

        public RenderPackageCache? RequestVisualUpdate(NodeModel nodeModel, bool forceUpdate)
        {
            UpdateRenderPackageParams taskParams = new UpdateRenderPackageParams()
            {
                Node = nodeModel,
                RenderPackageFactory = _factory,
                EngineController = _model.EngineController,
                DrawableIdMap = GetDrawableIdMap(nodeModel),
                PreviewIdentifierName = nodeModel.AstIdentifierForPreview.Name,
                ForceUpdate = forceUpdate
            };

            UpdateRenderPackageAsyncTask asyncTask = new UpdateRenderPackageAsyncTask(_model.Scheduler);
            try
            {
                // A failed initialization yields null, the same result as producing no packages.
                if (!asyncTask.Initialize(taskParams))
                {
                    return null;
                }
            }
            catch (System.ArgumentNullException)
            {
                // preview failed, Initialize expects non-null PreviewIdentifierName,
                // See MAGN-7153 and MAGN-7010. Fail graciously.
                return null;
            }

            asyncTask.Execute();
            // RenderPackages is read only after both Execute and HandleTaskCompletion have run.
            asyncTask.HandleTaskCompletion();
            // An empty cache is turned into null, so callers need to check only for null.
            return !asyncTask.RenderPackages.IsEmpty() ? asyncTask.RenderPackages : null;

        }

        /// <summary>
        /// Maps each output port's GUID to its AST identifier, skipping ports whose identifier is
        /// null or empty; a repeated GUID keeps the last identifier.
        /// </summary>
        private static IEnumerable<KeyValuePair<System.Guid, string>> GetDrawableIdMap(NodeModel nodeModel)
        {
            Dictionary<System.Guid, string> drawableIds = new Dictionary<System.Guid, string>();
            for (var outputIndex = 0; outputIndex < nodeModel.OutPorts.Count; outputIndex++)
            {
                var ident = nodeModel.GetAstIdentifierForOutputIndex(outputIndex)?.Value;
                if (!string.IsNullOrEmpty(ident))
                {
                    Guid portId = nodeModel.OutPorts[outputIndex].GUID;
                    drawableIds[portId] = ident;
                }
            }
            return drawableIds;
        }
    }
}
