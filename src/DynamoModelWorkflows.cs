/*
 * Serves a player front end on top of a running Dynamo model held by PlayerHost. Callers first
 * open a graph target (file path, JSON contents or the current workspace), then push input values,
 * read status, graph info, preview geometry or thumbnails, all against
 * PlayerHost.CurrentWorkspace. OpenGraph and LoadDependencies branch on whether the model runs
 * with a UI or headless. Dependencies, thumbnails and preview geometry each call into Dynamo
 * components: the package loader, the Helix 3D view on its dispatcher thread, and a glTF
 * render-package factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dynamo;
using Dynamo.Configuration;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.Interfaces;
using Dynamo.PackageManager;
using Dynamo.Visualization;
using Dynamo.Logging;
using Newtonsoft.Json;
using Dynamo.Models;
using Dynamo.Engine;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Dynamo.Extensions;
using CoreNodeModels.Input;
using CoreNodeModels;
using Dynamo.Wpf.ViewModels.Watch3D;
using DynamoUtilities;
using System.IO;
using System.Windows.Threading;
using Dynamo.Linting;
using Dynamo.Linting.Interfaces;
using HelixToolkit.Wpf.SharpDX;

namespace DynamoPlayer
{
    public class DynamoModelWorkflows
    {
        protected IDynamoPlayerLogger Logger { get; }
        protected PlayerHostDynamo PlayerHost { get; }
        public DynamoModelWorkflows(PlayerHostDynamo playerHost, IDynamoPlayerLogger<DynamoModelWorkflows> logger)
        {
            // Only the host is required; the logger is stored as given, so a null logger is
            // accepted here.
            PlayerHost = playerHost ?? throw new ArgumentNullException(nameof(playerHost));
            Logger = logger;
        }

        /// <summary>
        /// Gets the status of the evaluation.
        /// Also validates if any required inputs are missing, returning GraphStatus.RequiredInputMissing if so.
        /// </summary>
        /// <param name="ignoreMissingInputs">Flag to indicate if we should ignore missing inputs</param>
        /// <returns>A GraphStatus indicating current state of the evaluation</returns>
        public GraphStatus ComputeGraphState(bool ignoreMissingInputs)
        {
            // Reads PlayerHost.CurrentWorkspace at call time, so the result follows whichever
            // graph OpenGraph last loaded.
            return ComputeGraphState(ignoreMissingInputs, PlayerHost.CurrentWorkspace);
        }
        /// <summary>
        /// Gets the status of the evaluation.
        /// Also validates if any required inputs are missing, returning GraphStatus.RequiredInputMissing if so.
        /// </summary>
        /// <param name="ignoreMissingInputs">Flag to indicate if we should ignore missing inputs</param>
        /// <returns>A GraphStatus indicating current state of the evaluation</returns>
        public GraphStatus ComputeGraphState(bool ignoreMissingInputs, HomeWorkspaceModel workspace)
        {
            // Status starts as ReadyForEval and only moves to Busy or Error. A missing required
            // input returns at once, whatever was found before. Example: nodes in states [Warning
            // (not an input), Error] give Busy then Error; [Error, Warning] keep Error because the
            // Warning branch does not lower it.
            GraphStatus status = GraphStatus.ReadyForEval;
            // Loop on each node to verify if we have missing inputs
            foreach (var node in workspace.Nodes) 
            {
                // File/directory browsers and drop-downs are matched by type before any state
                // test, so their ElementState never changes the status; they can only trigger
                // RequiredInputMissing.
                if (node is FileSystemBrowser fsb) 
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    var isEmpty = BasicNodesHandlers.IsEmptyFileOrDir(fsb);
#pragma warning restore CS0618 // Type or member is obsolete
                    // A file or directory browser counts as missing only when it is marked as a
                    // graph input, is empty, and missing inputs are not being ignored.
                    if (!ignoreMissingInputs && 
                        (node.IsSetAsInput && isEmpty))
                    {
                        return GraphStatus.RequiredInputMissing;
                    }
                }
                else if(node is DSDropDownBase dsDropDown)
                {
                    // A negative SelectedIndex means no item is chosen in the drop-down.
                    if (!ignoreMissingInputs &&
                        (node.IsSetAsInput && dsDropDown.SelectedIndex < 0))
                    {
                        return GraphStatus.RequiredInputMissing;
                    }
                }
                else if (node.State == ElementState.Active || node.State == ElementState.Dead)
                {
                    // Active and Dead nodes leave the status unchanged.
                    continue;
                }
                else if (node.State == ElementState.Warning)
                {
                    // A warning on a node that is not a user-facing input makes the graph Busy,
                    // unless an Error was already recorded.
                    if (!node.IsInputNode || !node.IsSetAsInput)
                    {
                        if (status != GraphStatus.Error)
                            status = GraphStatus.Busy;
                    }
                    else if(SelectionBaseNodeHandler.TryCast(node, out SelectionBaseNodeHandler selectionNode))
                    {
                        // A warning on a selection input with an empty selection is treated as a
                        // required input that has not been picked.
                        if (!ignoreMissingInputs &&
                        !selectionNode.Selection.Any())
                        {
                            return GraphStatus.RequiredInputMissing;
                        }
                    }
                }
                else if (node.State == ElementState.Error)
                {
                    // Error is set for each node in error, and no later node lowers it.
                    status = GraphStatus.Error;
                }
                else if (status == GraphStatus.ReadyForEval)
                {
                    // Any state not matched above moves ReadyForEval to Busy; an existing Error or
                    // Busy is kept.
                    status = GraphStatus.Busy;
                }
            }
            return status;
        }

        /// <summary>
        /// Make a JSON string containing the current graph and node information.
        /// </summary>
        /// <param name="graphTarget"></param>
        /// <returns></returns>
        public string GetGraphFromWorkspace(GraphTarget graphTarget)
        {
            // Code based on Dynamo's WorkspaceModel.ToJson.
            var settings = new JsonSerializerSettings
            {

                Error = (sender, args) => {
                    // Marking the error handled lets serialization continue past the members that
                    // fail; the error is only written to the console.
                    args.ErrorContext.Handled = true;
                    Console.WriteLine(args.ErrorContext.Error);
                },
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                TypeNameHandling = TypeNameHandling.Auto,
                Formatting = Newtonsoft.Json.Formatting.Indented,
                Culture = System.Globalization.CultureInfo.InvariantCulture,
                Converters = new List<JsonConverter>()
                {
                    new ConnectorConverter(null /* Used to write json, so no need to look up by guid. */),
                    new WorkspaceWriteConverter(null),
                    new DummyNodeWriteConverter(),
                    new TypedParameterConverter()
                },
                ReferenceResolverProvider = () => new IdReferenceResolver()
            };

            // Serializes the current workspace with the write converters, so Nodes, Inputs and
            // Bindings hold the live values.
            var thisJson = JsonConvert.SerializeObject(PlayerHost.CurrentWorkspace, settings);

            var pattern = "\\$type";
            Regex rgx = new Regex(pattern);
            // Every "$type" occurrence in the serialized text is renamed to "ConcreteType" before
            // the text is parsed back.
            thisJson = rgx.Replace(thisJson, "ConcreteType");

            var serializedThis = JObject.Parse(thisJson);
            // Only these three sections are taken from the live workspace; everything else in the
            // result comes from the target.
            var nodesOfThis = serializedThis.GetValue("Nodes");
            var inputsOfThis = serializedThis.GetValue("Inputs");
            var bindingsOfThis = serializedThis.GetValue("Bindings");

            JObject target;
            // The target supplies the rest of the document: a file read from disk, caller-supplied
            // JSON, or the current workspace's own JSON.
            if (graphTarget is PathGraphTarget pathTarget) 
            {
                target = JObject.Parse(File.ReadAllText(pathTarget.Path));
            }
            else if (graphTarget is JsonGraphTarget jsonTarget) 
            {
                if (string.IsNullOrEmpty(jsonTarget.Contents))
                {
                    // The Graph object is converted only when Contents is empty; non-empty
                    // Contents take precedence.
                    target = JObject.FromObject(jsonTarget.Graph);
                }
                else
                {
                    target = JObject.Parse(jsonTarget.Contents);
                }
            }
            else if (graphTarget is CurrentGraphTarget) 
            {
                target = JObject.Parse(PlayerHost.CurrentWorkspace.ToJson(PlayerHost.CurrentWorkspace.EngineController));
            }
            else
            {
                throw new ArgumentException("Invalid graph target", nameof(graphTarget));
            }

            // Clean up data from target file to replace it with the current data.
            target.Remove("Nodes");
            // Each section is removed and then added again, so the live Nodes, Inputs and Bindings
            // replace whatever the target held.
            target.Add("Nodes", nodesOfThis);
            target.Remove("Inputs");
            target.Add("Inputs", inputsOfThis);
            target.Remove("Bindings");
            target.Add("Bindings", bindingsOfThis);

            return target.ToString();
        }

        public List<GeometryData> GetPreviewGeometry(GraphTarget graphTarget)
        {
            // Hidden nodes, nodes with preview turned off and frozen nodes produce no geometry.
            var nodesWithPreviews = PlayerHost.CurrentWorkspace.Nodes.Where(n => n.IsVisible && n.ShouldDisplayPreview && !n.IsFrozen);

            var factory = new GLTFRenderPackageFactory();

            var geometry = new List<GeometryData>();

            // The runner uses the glTF factory, so the packages it returns can be converted to
            // glTF below.
            var runner = new RenderPackageRunner(PlayerHost.DynamoModel, factory);

            foreach(var node in nodesWithPreviews)
            {
                // The update is forced, so each node is tessellated again for the output.
                var renderPackage = runner.RequestVisualUpdate(node, forceUpdate: true);
                // Nodes with no render package are left out of the result entirely, not returned
                // with an empty list.
                if (renderPackage == null)
                {
                    continue;
                }

                // Each node yields one entry keyed by its GUID, with one base64 glTF string per
                // glTF render package.
                var nodeGeo = new GeometryData
                {
                    Id = node.GUID.ToString(),
                    GeometryEntries = renderPackage.Packages.OfType<GLTFRenderPackage>().Select(p => { 
                        
                        try
                        { 
                            // A package that fails to convert is logged and kept as a null entry,
                            // so the list still has one slot per package.
                            return Convert.ToBase64String(GLTF.RenderPackageToGLTF(p)); 
                        }
                        catch (Exception e)
                        {
                            Logger.LogError(e, "Error converting render package to GLTF.");
                            return null;
                        }
                    }).ToList()
                };

                geometry.Add(nodeGeo);
            }

            return geometry;
        }

        public bool IsBlockedByTrust(GraphTarget graphTarget)
        {
            // Only path targets can be blocked; JSON and current-graph targets always pass.
            if (graphTarget is PathGraphTarget pathTarget)
            {
                // An empty path, or trust warnings turned off in preferences, means the target is
                // not blocked.
                if (!string.IsNullOrEmpty(pathTarget.Path) && !PreferenceSettings.Instance.DisableTrustWarnings)
                {
                    var directory = Path.GetDirectoryName(pathTarget.Path);
                    // Trust is decided by the folder that holds the file, not by the file itself.
                    return !PreferenceSettings.Instance.IsTrustedLocation(directory);
                }
                return false;
            }
            else if (graphTarget is JsonGraphTarget)
            {
                return false;
            }
            else if (graphTarget is CurrentGraphTarget)
            {
                return false;
            }
            else
            {
                throw new NotImplementedException("Can't check trust for non-path graph targets.");
            }
        }

        public void LoadDependencies(GraphTarget graphTarget)
        {
            // Targets without a dependencies folder need nothing loaded.
            if (string.IsNullOrEmpty(graphTarget.DependenciesPath))
            {
                return;
            }

            // Dependencies are loaded only into a headless model; any other state throws before
            // anything is touched.
            if (PlayerHost.DynamoModel.State != DynamoModel.DynamoModelState.StartedUIless)
            {
                throw new ApplicationException("Dynamo not started in ui-less mode. Can't load dependencies.");
            }

            // Two optional subfolders are read: "Packages" for packages and "Definitions" for
            // custom node definitions.
            var packagesPath = System.IO.Path.Combine(graphTarget.DependenciesPath, "Packages");

            if (Directory.Exists(packagesPath))
            {
                // The loader comes from the first PackageManagerExtension registered with the
                // model.
                var loader = PlayerHost.DynamoModel.ExtensionManager.Extensions.OfType<PackageManagerExtension>().FirstOrDefault()?.PackageLoader;

                var packagePrefs = new PreferenceSettings();
                // A new PreferenceSettings instance is used so this folder is added without
                // changing PreferenceSettings.Instance.
                packagePrefs.CustomPackageFolders.Add(packagesPath);

                var packageParams = new LoadPackageParams()
                {
                    Preferences = packagePrefs
                };

                // Each top-level folder under Packages is scanned as one package before LoadAll
                // runs.
                foreach (var packageDir in Directory.EnumerateDirectories(packagesPath, "*", SearchOption.TopDirectoryOnly))
                {
                    loader.ScanPackageDirectory(packageDir);
                }

                // Load any Custom Nodes in the package folders
                foreach (var path in packageParams.Preferences.CustomPackageFolders)
                {
                    // Custom nodes are registered from every folder in the new preferences' custom
                    // package folders, which include packagesPath.
                    PlayerHost.DynamoModel.CustomNodeManager.AddUninitializedCustomNodesInPath(path, false, false);
                }

                // Loading happens after scanning and custom node registration, using the new
                // preferences.
                loader.LoadAll(packageParams);
            }

            var definitionsPath = System.IO.Path.Combine(graphTarget.DependenciesPath, "Definitions");

            if (Directory.Exists(definitionsPath))
            {
                // Definitions are registered with different flags than the package folders above.
                PlayerHost.DynamoModel.CustomNodeManager.AddUninitializedCustomNodesInPath(definitionsPath, true, false);
            }
        }

        public void OpenGraph(GraphTarget graphTarget)
        {
            // The model state decides both whether opening is possible and which open path (view
            // model command or model call) is used.
            var modelState = PlayerHost.GetDynamoModelState();

            if (modelState == DynamoModel.DynamoModelState.NotStarted)
            {
                throw new ApplicationException("Open graph failed: missing DynamoModel");
            }
            else if(modelState == DynamoModel.DynamoModelState.StartedUI)
            {
                // With a UI running, ForceReopen is cleared on the caller's target object, so the
                // already-open checks below always apply.
                graphTarget.ForceReopen = false;
            }

            if (graphTarget is PathGraphTarget pathTarget)
            {
                var path = pathTarget.Path;
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new ApplicationException("Invalid path");
                // A path equal to the current workspace's file name (case-insensitive) is not
                // reopened unless ForceReopen is true.
                if (pathTarget.ForceReopen != true &&
                    PlayerHost.CurrentWorkspace?.FileName?.Equals(path, StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    return;
                }

                if (modelState == DynamoModel.DynamoModelState.StartedUI)
                {
                    // With a UI, opening goes through the view model's OpenIfSavedCommand instead
                    // of calling the model directly.
                    PlayerHost.DynamoViewModel.OpenIfSavedCommand.Execute(new DynamoModel.OpenFileCommand(path, true));
                }
                else if (modelState == DynamoModel.DynamoModelState.StartedUIless)
                {
                    // Headless opening loads the file, then applies extra view info only when the
                    // file parses as JSON.
                    PlayerHost.DynamoModel.OpenFileFromPath(path, true);
                    if (PathHelper.isValidJson(path, out string fileContents, out Exception ex))
                    {
                        var workspaceInfo = ExtraWorkspaceViewInfo.ExtraWorkspaceViewInfoFromJson(fileContents);
                        PlayerHost.CurrentWorkspace.UpdateWithExtraWorkspaceViewInfo(workspaceInfo);
                    }
                }
            }
            else if (graphTarget is JsonGraphTarget jsonTarget)
            {
                // At least one of Contents or Graph must be given.
                if (string.IsNullOrEmpty(jsonTarget.Contents) && jsonTarget.Graph == null)
                {
                    throw new ApplicationException("Invalid input");
                }
                // Both JSON forms are turned into one contents string used for the ID check and
                // for opening.
                var contents = Converters.ToContentsString(jsonTarget);

                // Check if the update is required.
                // Graph ID inside of the JSON file can be empty.
                // In this case the check is skipped.
                if (jsonTarget.ForceReopen != true &&
                    !string.IsNullOrEmpty(PlayerHost.CurrentWorkspace?.FromJsonGraphId))
                {
                    // Reopening is skipped only when both the workspace's stored ID and the ID
                    // computed from the new JSON are non-empty and equal.
                    var graphId = WorkspaceModel.ComputeGraphIdFromJson(contents);

                    if (!string.IsNullOrEmpty(graphId)
                    && graphId.Equals(PlayerHost.CurrentWorkspace.FromJsonGraphId))
                    {
                        return;
                    }
                }

                if (modelState == DynamoModel.DynamoModelState.StartedUI)
                {
                    // JSON graphs are opened as templates in both UI and headless modes.
                    PlayerHost.DynamoViewModel.OpenFromJsonIfSavedCommand.Execute(new DynamoModel.OpenFileFromJsonCommand(contents, isTemplate: true));
                }
                else if (modelState == DynamoModel.DynamoModelState.StartedUIless)
                {
                    PlayerHost.DynamoModel.OpenFileFromJson(contents, isTemplate: true);

                    var workspaceInfo = ExtraWorkspaceViewInfo.ExtraWorkspaceViewInfoFromJson(contents);
                    // Headless mode applies the extra view info from the same contents after
                    // opening.
                    PlayerHost.CurrentWorkspace.UpdateWithExtraWorkspaceViewInfo(workspaceInfo);
                }
            }
            else if (graphTarget is CurrentGraphTarget)
            {
                // Do nothing. Assume that the current graph is loaded.
            }
            else
            {
                // If the model state is neither StartedUI nor StartedUIless, supported targets
                // open nothing and no error is raised.
                throw new NotImplementedException("Invalid graph target");
            }
        }

        /// <summary>
        /// Sets new input values into a graph specified by graph target
        /// if current workspace is another, the target is applied first
        /// and new values are set after to the target workspace
        /// </summary>
        /// <param name="graphTarget"></param>
        /// <param name="inputs"></param>
        public void SetInputsToGraph(GraphTarget graphTarget, IEnumerable<NodeValue> inputs)
        {
            // Opening first makes sure the values go into the target's workspace; OpenGraph may
            // return early if that graph is already loaded.
            OpenGraph(graphTarget);
            SetInputsToWorkspace(inputs);
        }

        public void SetInputsToWorkspace(IEnumerable<NodeValue> inputs)
        {
            // A null sequence sets nothing; an empty one does the same.
            if (inputs == null)
            {
                return;
            }
            foreach (var inputNodeValue in inputs)
            {
                // Each value is sent as an update to the node's "Value" property, in sequence
                // order, so a repeated NodeId ends with its last value.
                var cmd = new DynamoModel.UpdateModelValueCommand(inputNodeValue.NodeId, "Value", inputNodeValue.Value);
                cmd.Execute(PlayerHost.DynamoModel);
            }
        }

        public void ThrowIfBlockedByTrust(GraphTarget graphTarget)
        {
            // The same trust rules as IsBlockedByTrust apply, so only path targets can throw.
            if (IsBlockedByTrust(graphTarget))
            {
                throw new DynamoApiException("Graph is not trusted.", ErrorCode.NotTrusted);
            }
        }

        /// <summary>
        /// Track analytics event.
        /// </summary>
        /// <param name="eventData">JSON string with event data.
        /// The structure is: 
        /// {
        ///     "CommandName" : "analytics category",
        ///     "EventDescription" : "analytics event label"
        /// }</param>
        /// <returns>
        /// True : success
        /// False : failure (see the log for details)
        /// </returns>
        public bool TrackEvent(string eventData)
        {
            // With analytics reporting off, the call reports success without parsing or sending
            // anything.
            if (!Analytics.ReportingAnalytics)
            {
                return true;
            }

            if (string.IsNullOrEmpty(eventData))
            {
                Logger.LogError("TrackEvent : invalid input params");
                return false;
            }

            Dictionary<string, string> data;
            try
            {
                // JSON that is not an object of string values throws here and is logged as a
                // failure.
                data = JsonConvert.DeserializeObject<Dictionary<string, string>>(eventData);
            }
            catch (Exception e)
            {
                Logger.LogError("TrackEvent : failed to deserialize " + e.Message);
                return false;
            }

            // Both keys are required; a JSON "null" deserializes to a null dictionary and falls
            // through to false.
            if (data != null && data.ContainsKey("CommandName") && data.ContainsKey("EventDescription"))
            {
                Analytics.TrackCommandEvent(data["CommandName"], data["EventDescription"]);
                return true;
            }

            // Returned without logging when a key is missing or the data is null.
            return false;
        }

        /// <summary>
        /// Returns graph information for a particular workspace.
        /// </summary>
        /// <param name="dynamoModel">The dynamoModel of player's host </param>
        /// <param name="dynamoModelWorkflows">DynamoModelWorkflows class of the current player - to be able to access calculations' status</param>
        /// <param name="workspace">The workspace for which we are pulling the information</param>
        /// <param name="getNodeValues">The flag to ask to include node value or not to include</param>
        /// <returns></returns>
        public static GraphInfo GraphInfoFromWorkspace(DynamoModel dynamoModel, DynamoModelWorkflows dynamoModelWorkflows, IDynamoPlayerLogger logger, GraphInfoOptions options, bool getNodeValues, HomeWorkspaceModel workspace)
        {
            // Name is filled only for a workspace saved to a file; Id falls back to "json" for
            // graphs with no file name.
            var graphInfo = new GraphInfo()
            {
                Name = !string.IsNullOrEmpty(workspace?.FileName) ? workspace.Name : "",
                Id = workspace?.FileName ?? "json"
            };
            
            // Basic null checks for the model and workspace.
            if (dynamoModel == null ||
                workspace == null ||
                logger == null)
            {
                // A missing model, workspace or logger returns just the name and ID, with no other
                // option applied.
                return graphInfo;
            }
            
            // The option flags are nullable and only an explicit true counts. Lists are created
            // only for requested sections, so unrequested ones stay unset.
            if (options.Inputs == true ||
                options.Outputs == true ||
                options.Issues == true)
            {
                if (options.Issues == true)
                {
                    graphInfo.Issues = new List<NodeIssue>();
                }

                if (options.Inputs == true)
                {
                    graphInfo.Inputs = new List<Node>();
                }

                if (options.Outputs == true) 
                {
                    graphInfo.Outputs = new List<Node>();
                }

                foreach (var node in workspace.Nodes) 
                {
                    // Nodes are converted according to the role BasicNodesHandlers reports; nodes
                    // in any other role are skipped for inputs and outputs.
                    var role = BasicNodesHandlers.GetNodeRole(node);
                    
                    if(role == BasicNodesHandlers.NodeRole.Input)
                    {
                        if (options.Inputs == true)
                        {
                            Node playerNode = BasicNodesHandlers.DynamoToPlayerNode(node, dynamoModel, logger, getNodeValues);
                            graphInfo.Inputs.Add(playerNode);
                        }
                    }
                    else if (role == BasicNodesHandlers.NodeRole.Output)
                    {
                        if (options.Outputs == true)
                        {
                            Node playerNode = BasicNodesHandlers.DynamoToPlayerNode(node, dynamoModel, logger, getNodeValues);
                            graphInfo.Outputs.Add(playerNode);
                        }
                    }

                    if (options.Issues == true)
                    {
                        // Issues are collected from every node, whatever its role.
                        var issues = BasicNodesHandlers.GetIssues(node);

                        if (issues != null) 
                        {
                            graphInfo.Issues.AddRange(issues);
                        } 
                    }
                }
            }
            
            if (options.Metadata == true)
            {
                graphInfo.Metadata = GetGraphMetadata(workspace, dynamoModel);
            }

            if (options.Status == true && dynamoModelWorkflows != null)
            {
                // Status is computed with missing inputs not ignored, so an unset required input
                // shows as RequiredInputMissing.
                graphInfo.Status = dynamoModelWorkflows.ComputeGraphState(false, workspace);
            }

            if (options.Dependencies == true)
            {
                // The flag is set to true before NodeLibraryDependencies is read.
                workspace.ForceComputeWorkspaceReferences = true;
                graphInfo.Dependencies = workspace.NodeLibraryDependencies.Select(d => ApiToDynamo.ToPlayer(d)).ToList();
            }
            return graphInfo;
        }

        public string GetThumbnail(GraphTarget graphTarget, object cameraData = null)
        {
            // A thumbnail needs a 3D view whose DataContext is a Helix Watch3D view model;
            // otherwise it throws.
            if (PlayerHost.View3d?.DataContext is not HelixWatch3DViewModel helixViewModel)
                throw new ApplicationException("Invalid 3d view model object");
            // An explicit CameraData wins. Null means the camera is read from the graph, and any
            // other type throws.
            if (cameraData is CameraData data)
            {
                // use specified camera
                helixViewModel.SetCameraData(data);
            }
            else if (cameraData == null)
            {
                // try to get camera from the graph

                string graphJson = null;
                if (graphTarget is PathGraphTarget graphPath)
                {
                    // A file that is not valid JSON leaves graphJson empty, so the camera stays as
                    // it was.
                    if (!string.IsNullOrEmpty(graphPath.Path))
                        PathHelper.isValidJson(graphPath.Path, out graphJson, out _);
                }
                else if (graphTarget is JsonGraphTarget jsonTarget)
                {
                    graphJson = Converters.ToContentsString(jsonTarget);
                }
                else if (graphTarget is CurrentGraphTarget)
                {
                    graphJson = PlayerHost.CurrentWorkspace.ToJson(PlayerHost.CurrentWorkspace.EngineController);
                }

                if (!string.IsNullOrEmpty(graphJson))
                {
                    // GetCameraDataFromGraph can return null when the graph has no usable camera,
                    // and that value is passed on as is.
                    var cameraFromGraph = GetCameraDataFromGraph(graphJson);
                    helixViewModel.SetCameraData(cameraFromGraph);
                }
            }
            else
            {
                throw new ArgumentException("cameraData should be of type Dynamo.Wpf.ViewModels.Watch3D.CameraData.", nameof(cameraData));
            }

            // View model changes run on the view's dispatcher thread: axes are replaced with an
            // empty line geometry, geometry is rebuilt and the view zooms to fit. This happens
            // before rendering so the bitmap shows the fitted scene.
            PlayerHost.View3d.Dispatcher.Invoke(() =>
            {
                helixViewModel.Axes = new HelixToolkit.SharpDX.Core.LineGeometry3D();
                helixViewModel.GenerateViewGeometryFromRenderPackagesAndRequestUpdate(new RenderPackageCache());
                helixViewModel.ZoomToFitCommand.Execute(null);
            });

            // get thumbnail
            var imageSource = PlayerHost.View3d.Dispatcher.Invoke(() => PlayerHost.View3d.View.RenderBitmap()
                    , DispatcherPriority.Render);

            // The bitmap is rendered on the dispatcher at Render priority, and the returned image
            // source is converted to the result string.
            return RenderUtils.ImageFromSource(imageSource);
        }

        private static CameraData GetCameraDataFromGraph(string graphContents)
        {
            Dynamo.Graph.Workspaces.ExtraWorkspaceViewInfo workspaceInfo;
            try
            {
                // Any parse failure is treated as "no camera" instead of being raised to the
                // caller.
                workspaceInfo = Dynamo.Graph.Workspaces.ExtraWorkspaceViewInfo.ExtraWorkspaceViewInfoFromJson(graphContents);
            }
            catch
            {
                //unable to get camera data from the graph - no extra information
                return null;
            }

            CameraData ret = null;
            // A camera is built only when the view info holds it as a JObject; each field is read
            // by name and cast.
            if (workspaceInfo?.Camera is JObject visDict)
            {
                ret = new CameraData()
                {
                    Name = (string)visDict["Name"],
                    EyeX = (double)visDict["EyeX"],
                    EyeY = (double)visDict["EyeY"],
                    EyeZ = (double)visDict["EyeZ"],
                    LookX = (double)visDict["LookX"],
                    LookY = (double)visDict["LookY"],
                    LookZ = (double)visDict["LookZ"],
                    UpX = (double)visDict["UpX"],
                    UpY = (double)visDict["UpY"],
                    UpZ = (double)visDict["UpZ"]
                };
            }

            return ret;
        }

        private static GraphMetadata GetGraphMetadata(HomeWorkspaceModel workspace, DynamoModel dynamoModel)
        {
            // This Dictionary maps Dynamo's LinterManager.ActiveLinter.Name (LinterManager is tricky to access directly) to PlayerAPI's RunEnvironmentType.
            // For example if the user has the Generative Design linter added, the Dynamo's LinterManager.ActiveLinter.Name name for it will be
            // "Generative Design" so we are mapping that name to RunEnvironmentType.GenerativeDesign.
            Dictionary<string, RunEnvironmentType> envMap = new()
            {
                { "Generative Design", RunEnvironmentType.GenerativeDesign }
            };
            
            // Author, description, thumbnail and documentation URL are copied before the null
            // checks below.
            var metadata = new GraphMetadata()
            {
                Author = workspace.Author,
                Description = workspace.Description,
                Thumbnail = workspace.Thumbnail,
                Url = workspace.GraphDocumentationURL,
            };

            // Basic null checks for the model
            if (dynamoModel == null || 
                workspace == null)
            {
                return metadata;
            }
            
            // DynamoModel.Version is static, so the version reported is that of the running
            // Dynamo, not of the graph.
            metadata.DynamoVersion = DynamoModel.Version.ToString();
            
            // A run environment is reported only when the active linter's name is a key in envMap.
            if (workspace.linterManager != null && 
                envMap.TryGetValue(workspace.linterManager.ActiveLinter.Name, out RunEnvironmentType env))
            {
                // The graph is valid unless some rule result is both Failed and of Error severity;
                // a failed rule with another severity keeps it valid.
                metadata.RunEnvironment = new RunEnvironment()
                {
                    Environment = env,
                    IsValid = workspace.linterManager.RuleEvaluationResults.All(r => r.Status != RuleEvaluationStatusEnum.Failed || r.SeverityCode != SeverityCodesEnum.Error)
                };
            }

            var propertiesData = workspace.ExtensionData.FirstOrDefault(data => data.Name == "Properties");
            if (propertiesData is not null)
            {
                // Custom properties come from the extension data entry named "Properties", cast
                // directly to a string dictionary.
                metadata.CustomProperties = (IDictionary<string, string>)propertiesData.Data;
            }
           
            return metadata;
        }
    }
}
