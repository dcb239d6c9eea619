/*
 * Serves player requests against a running Dynamo. Graph operations (clean, open, inspect, run a
 * graph or a single node) are passed as delegates to the player host's RunAction. Trust checks and
 * per-player folder lists read and write the shared PreferenceSettings singleton, which is saved
 * to the preference file after each change. Stored folder paths have the user's Documents folder
 * replaced by a placeholder, which is expanded again when folders are listed. Graph operations
 * keep a fixed order: trust check, dependency loading, opening the graph, then reading or running
 * the current workspace.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Dynamo.Configuration;
using Dynamo.Core;
using Dynamo.Logging;
using Dynamo.Models;
using Dynamo.Utilities;
using DynamoUtilities;

namespace DynamoPlayer
{
    /// <summary>
    /// Defines a Dynamo controller that is capable of handling requests from clients.
    /// This class makes no API-specific assumptions allowing itself to be used by different clients.
    /// </summary>
    public class DynamoControllerImplementation : IDynamoController
    {
        /// <summary>
        /// Used for the informational and error messages written when a folder entry is replaced or
        /// a graph file in a folder cannot be read.
        /// </summary>
        private readonly IDynamoPlayerLogger _logger;

        /// <summary>
        /// Constructs a new instance.
        /// </summary>
        /// <param name="playerHost">The player host containing an initialized Dynamo.</param>
        /// <param name="dynamoModelWorkflows">The Dynamo model workflows instance to use.</param>
        /// <param name="logger">The logger.</param>
        public DynamoControllerImplementation(PlayerHostDynamo playerHost, DynamoModelWorkflows dynamoModelWorkflows, IDynamoPlayerLogger logger)
        {
            // Only the workflows argument is null-checked; the host and the logger are stored as
            // given.
            PlayerHost = playerHost;
            this.DynamoModelWorkflows = dynamoModelWorkflows ?? throw new ArgumentNullException(nameof(dynamoModelWorkflows));
            this._logger = logger;
        }

        /// <summary>
        /// Each access returns the process-wide PreferenceSettings instance. Every folder and trust
        /// change here mutates shared state, which reaches disk only through the explicit Save
        /// calls.
        /// </summary>
        internal PreferenceSettings PreferenceSettingInstance => PreferenceSettings.Instance;

        /// <inheritdoc/>
        protected DynamoModelWorkflows DynamoModelWorkflows { get; }

        /// <inheritdoc/>
        protected PlayerHostDynamo PlayerHost { get; }

        /// <inheritdoc/>
        Task IDynamoController.GetHealthAsync()
        {
            return Task.CompletedTask; // This endpoint always succeeds.
        }

        /// <inheritdoc/>
        Task IDynamoController.PostCleanAsync()
        {
            // The delegate's result is true only when the workspace was actually cleared.
            return PlayerHost.RunAction(() => CleanWorkspace(), false);
        }

        /// <inheritdoc/>
        Task IDynamoController.PostGraphOpenAsync(GraphTarget body)
        {
            // This is the only operation here that passes true as RunAction's second argument.
            // OpenGraph throws unless Dynamo was started with its UI.
            return PlayerHost.RunAction(() => OpenGraph(body), true);
        }

        /// <inheritdoc/>
        Task IDynamoController.PostRegisterClientAsync(Body body)
        {
            // The method is not async, so this exception reaches the caller directly instead of
            // through a faulted task.
            if (PlayerHost.AppProcess == null || body.ProcessId == null) // Should never be null.
                throw new ApplicationException("No app is available in the host or processId is invalid");

            PlayerHost.AppProcess.AcquireProcess(body.ProcessId.Value);
            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        Task IDynamoController.PostTrustAddAsync(FolderPath body)
        {
            TrustAdd(body);
            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        Task<Response> IDynamoController.PostTrustCheckAsync(FolderPath body)
        {
            // The trust answer is computed synchronously and wrapped in a completed task.
            return Task.FromResult(new Response() { IsTrusted = TrustCheck(body) });
        }

        /// <inheritdoc/>
        Task IDynamoController.PostSubscribeAsync(WebhookSubscription body)
        {
            PlayerHost.Subscribe(body);
            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        Task<ServerInfo> IDynamoController.GetServerInfoAsync()
        {
            // ApiVersion is a fixed string, independent of the assembly version reported beside
            // it.
            var info = new ServerInfo
            {
                ApiVersion = "0.4",
                PlayerVersion = typeof(DynamoControllerImplementation).Assembly.GetName().Version.ToString(),
            };
            info.DynamoVersion = AssemblyHelper.GetDynamoVersion(true).ToString();
            var host = Dynamo.Models.DynamoModel.HostAnalyticsInfo.HostName;
            // Host stays unset when Dynamo reports an empty or whitespace-only host name.
            if (!string.IsNullOrWhiteSpace(host))
            {
                info.Host = host;
            }

            return Task.FromResult(info);
        }

        /// <inheritdoc/>
        Task IDynamoController.PostTrackEventAsync(AnalyticsEvent body)
        {
            // Copying through the indexer means a repeated key keeps its last value instead of
            // throwing.
            var attributes = new Dictionary<string, object>();
            foreach (var kv in body.Attributes)
            {
                attributes[kv.Key] = kv.Value;
            }

            // A null description is sent as an empty string.
            Analytics.TrackTaskCommandEvent(body.Name, body.Description ?? string.Empty, body.Value, attributes);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns true only after clearing in the UI-less state. In any other state, including
        /// StartedUI, nothing is cleared and the result is false.
        /// </summary>
        private bool CleanWorkspace()
        {
            if (PlayerHost.GetDynamoModelState() == DynamoModel.DynamoModelState.StartedUIless)
            {
                PlayerHost.DynamoModel.ClearCurrentWorkspace();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Requires the UI-started state. Dependencies are loaded before the graph is opened, the
        /// same order used by every graph operation in this class.
        /// </summary>
        private void OpenGraph(GraphTarget body)
        {
            if (PlayerHost.GetDynamoModelState() != DynamoModel.DynamoModelState.StartedUI)
                throw new ApplicationException("Dynamo must be open before opening graph.");

            DynamoModelWorkflows.LoadDependencies(body);
            DynamoModelWorkflows.OpenGraph(body);
        }

        private void TrustAdd(FolderPath body)
        {
            // GetFullPath resolves a relative path against the process's current directory, so the
            // stored trusted location is always absolute.
            string path = Path.GetFullPath(body.Path);

            // An already-trusted path is not added again. The only failure is AddTrustedLocation
            // returning false for a new path.
            if (!PreferenceSettingInstance.IsTrustedLocation(path) && !PreferenceSettingInstance.AddTrustedLocation(path))
                throw new ApplicationException("Failed to set trusted location.");

            // Preferences are saved even when the path was already trusted.
            PreferenceSettingInstance.Save(PathManager.Instance.PreferenceFilePath);
        }

        private bool TrustCheck(FolderPath body)
        {
            // When trust warnings are disabled, every path reports as trusted and the path itself
            // is never examined.
            return PreferenceSettingInstance.DisableTrustWarnings ||
                   PreferenceSettingInstance.IsTrustedLocation(Path.GetFullPath(body.Path));
        }

        /// <inheritdoc />
        Task IDynamoController.DeleteFolderIdAsync(string playerId, string folderId)
        {
            DeleteFolder(playerId, folderId);
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        Task<ICollection<GraphFolder>> IDynamoController.GetFoldersListAsync(string playerId)
        {
            return Task.FromResult(this.GetFolderList(playerId));
        }

        /// <inheritdoc />
        Task IDynamoController.PostFolderAsync(GraphFolder body, string playerId)
        {
            PostFolder(body, playerId);
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        Task<ICollection<GraphFolder>> IDynamoController.PutFolderIdAsync(GraphFolder body, string playerId, string folderId)
        {
            return Task.FromResult(PutFolderId(body, playerId, folderId));
        }


        /// <summary>
        /// The placeholder that stands for the system reported MyDocuments path in stored folder paths.
        /// </summary>
        private const string UserDocReplacePath = "$USERDOC$";

        /// <summary>
        /// Uri first normalizes the input to a local path; a relative path makes the Uri
        /// constructor throw UriFormatException. Example: if MyDocuments is D:\Docs, then
        /// D:\Docs\Graphs becomes $USERDOC$\Graphs. Replace is ordinal and case-sensitive, so a
        /// path whose casing differs from MyDocuments is stored unchanged.
        /// </summary>
        private static string TransformPath(string fullPath)
        {
            return new Uri(fullPath).LocalPath.Replace(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), UserDocReplacePath);
        }

        /// <summary>
        /// Expands the placeholder using the current user's MyDocuments, so a stored
        /// $USERDOC$\Graphs becomes that user's Documents\Graphs. Paths without the placeholder
        /// pass through unchanged.
        /// </summary>
        private static string UnTransformPath(string fullPath)
        {
            return fullPath.Replace(UserDocReplacePath, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        }

        /// <summary>
        /// Any exception raised while starting to enumerate the directory marks the folder invalid,
        /// for example a missing folder, a file path or denied access. No entries are actually
        /// read.
        /// </summary>
        private static bool ValidateFolderPath(string fullPath)
        {
            try
            {
                Directory.EnumerateFileSystemEntries(fullPath);
            }
            catch
            {
                return false;
            }

            return true;
        }

        private void DeleteFolder(string playerId, string folderId)
        {
            var group = FindFolderGroup(playerId) ?? throw new HttpListenerException((int)HttpStatusCode.NotFound, "Player ID (entrypoint) not found.");
            // RemoveAll drops every entry with this Id, so duplicate Ids are all deleted at once.
            int removeCount = group.Folders.RemoveAll(f => f.Id == folderId);

            if (removeCount < 1)
                throw new HttpListenerException((int)HttpStatusCode.NotFound, "Folder ID not found.");

            // Preferences are saved only after a removal succeeded. A missing player or folder
            // throws before anything changes.
            PreferenceSettingInstance.Save(PathManager.Instance.PreferenceFilePath);
        }

        private DynamoPlayerFolderGroup FindFolderGroup(string playerId)
        {
            // Player ids match entry points case-insensitively, and the first matching group wins.
            // Returns null when no group matches.
            return PreferenceSettingInstance.DynamoPlayerFolderGroups.FirstOrDefault(g => g.EntryPoint.Equals(playerId, StringComparison.OrdinalIgnoreCase));
        }

        private ICollection<GraphFolder> GetFolderList(string playerId)
        {
            var group = FindFolderGroup(playerId) ?? throw new HttpListenerException((int)HttpStatusCode.NotFound, "Player ID (entrypoint) not found.");

            // Returns null when the group has no folder list. Each entry is converted to a new
            // object, so the stored entries are not changed here.
            return group.Folders?.Select(folder =>
            {
                var player = folder.ToPlayer();
                // The stored path carries the $USERDOC$ placeholder. It is expanded first so
                // validation runs against the real directory.
                player.Path = UnTransformPath(folder.Path);
                // Validity is recomputed on every listing, so a folder deleted after it was added
                // is reported with IsValid false.
                player.IsValid = ValidateFolderPath(player.Path);
                return player;
            }).ToList();
        }

        /// <summary>
        /// Validates and adds a new instance of a folder entry containing Dynamo graphs.
        /// If a player group does not exist in preferences for the instanced playerId already, a new group will be created.
        /// A player group may contain multiple folders in it.
        /// </summary>
        /// <param name="body">The payload request body containing the player graph folder.</param>
        /// <param name="playerId">The player entry point id to place the folder properties into.</param>
        private void PostFolder(GraphFolder body, string playerId)
        {
            // The path is validated in its raw form, before the placeholder transformation.
            if (!ValidateFolderPath(body.Path))
                throw new ApplicationException("Folder is not valid.");

            body.IsValid = true;
            // tentativePath keeps the raw path for the trust step below, while the stored copy
            // gets the placeholder.
            var tentativePath = body.Path;
            body.Path = TransformPath(tentativePath);

            var group = this.FindFolderGroup(playerId); // Retrieve Player entry from preferences.xml
            if (group == null)
            {
                // A new group is saved immediately; the folder itself reaches disk with the save
                // at the end.
                group = new DynamoPlayerFolderGroup { EntryPoint = playerId };
                PreferenceSettingInstance.DynamoPlayerFolderGroups.Add(group);
                PreferenceSettingInstance.Save(PathManager.Instance.PreferenceFilePath);
            }
            else
            {
                // Posting an existing Id replaces that entry. The old one is removed here and the
                // new one appended below, so a replaced folder moves to the end of the list.
                var removed = group.Folders.RemoveAll(f => f.Id == body.Id);
                if (removed > 0)
                {
                    this._logger.LogInformation($"Replacing existing folder item with the same ID.");
                }

                // A group keeps one default: a new default clears the flag on every existing
                // entry. A newly created group has nothing to clear.
                if (body.IsDefault == true)
                {
                    foreach (var f in group.Folders)
                    {
                        if (f.IsDefault)
                            f.IsDefault = false;
                    }
                }
            }

            // ToDynamo stores a missing Order as -1 and missing flags as false.
            group.Folders.Add(body.ToDynamo()); // Add at the last....

            // The raw path, not the placeholder form, becomes the trusted location. This step runs
            // after the folder was added to the group; if it throws, the closing save does not
            // run.
            if (!PreferenceSettingInstance.IsTrustedLocation(tentativePath) && !PreferenceSettingInstance.AddTrustedLocation(tentativePath))
                throw new ApplicationException(@$"Failed to add ""{tentativePath}"" as a trusted path.");

            PreferenceSettingInstance.Save(PathManager.Instance.PreferenceFilePath);
        }

        /// <summary>
        /// Updates one folder in place and returns the whole refreshed list. Checks run in this
        /// order: path validity, Id match between body and route (400), player group (404), then
        /// folder Id (404).
        /// </summary>
        private ICollection<GraphFolder> PutFolderId(GraphFolder body, string playerId, string folderId)
        {
            if (!ValidateFolderPath(body.Path))
                throw new ApplicationException("Folder is not valid.");

            // The comparison is ordinal and case-sensitive.
            if (body.Id != folderId)
                throw new HttpListenerException((int)HttpStatusCode.BadRequest, "Folder ID does not match.");

            body.IsValid = true;
            var tentativePath = body.Path;
            body.Path = TransformPath(tentativePath);

            var group = FindFolderGroup(playerId) ?? throw new HttpListenerException((int)HttpStatusCode.NotFound, "Player ID (entrypoint) not found.");

            // Unlike PostFolder, the updated entry keeps its position in the list.
            var index = group.Folders.FindIndex(f => f.Id == body.Id);
            if (index == -1)
                throw new HttpListenerException((int)HttpStatusCode.NotFound, "Folder ID not found.");

            // Existing defaults are cleared before the replacement is written, so the updated
            // entry keeps its own IsDefault.
            if (body.IsDefault == true)
            {
                foreach (var f in group.Folders)
                {
                    if (f.IsDefault)
                        f.IsDefault = false;
                }
            }

            group.Folders[index] = body.ToDynamo();

            if (!PreferenceSettingInstance.IsTrustedLocation(tentativePath) && !PreferenceSettingInstance.AddTrustedLocation(tentativePath))
                throw new ApplicationException(@$"Failed to add ""{tentativePath}"" as a trusted path.");

            PreferenceSettingInstance.Save(PathManager.Instance.PreferenceFilePath);

            // The returned list is rebuilt from preferences, with paths expanded and validity
            // checked again.
            return GetFolderList(playerId);
        }

        /// <inheritdoc />
        Task<ICollection<GraphInfo>> IDynamoController.GetFolderInfoAsync(GraphFolderInfoRequest body)
        {
            // Folder scanning parses each .dyn file as JSON and does not open any graph in Dynamo.
            return PlayerHost.RunAction<ICollection<GraphInfo>>(() => GraphInfoFromFolderInfoRequestBody(body), false);
        }


        /// <inheritdoc />
        Task<GraphInfo> IDynamoController.GetGraphInfoAsync(GraphInfoRequest body)
        {
            return PlayerHost.RunAction(() => GetGraphInfoFromRequestBody(body), false);
        }

        /// <summary>
        /// getNodeValues is false when only describing a graph and true after a run.
        /// </summary>
        internal GraphInfo GetGraphInfoFromCurrentWorkspace(GraphInfoOptions options, bool getNodeValues)
        {
            return GraphInfoFromWorkspace(options, getNodeValues, PlayerHost.CurrentWorkspace);
        }

        private GraphInfo GetGraphInfoFromRequestBody(GraphInfoRequest body)
        {
            // The trust check runs before any dependency loading or opening, so a blocked graph is
            // never opened.
            DynamoModelWorkflows.ThrowIfBlockedByTrust(body.Target);
            // With no options supplied, every section of the info is included.
            var options = body.Data ?? new GraphInfoOptions
            {
                Inputs = true,
                Outputs = true,
                Issues = true,
                Status = true,
                Dependencies = true,
                Metadata = true, // Default everything to true.
            };

            // Setting DAAS_READONLYMODE to any non-empty value skips dependency loading. Otherwise
            // dependencies load only when dependency or issue information is requested.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DAAS_READONLYMODE")))
            {
                if (options.Dependencies.GetValueOrDefault() || options.Issues.GetValueOrDefault())
                {
                    DynamoModelWorkflows.LoadDependencies(body.Target);
                }
            }

            DynamoModelWorkflows.OpenGraph(body.Target);
            return GetGraphInfoFromCurrentWorkspace(options, false);
        }

        private Collection<GraphInfo> GraphInfoFromFolderInfoRequestBody(GraphFolderInfoRequest body)
        {
            // Only .dyn files directly inside the folder are read. A missing folder throws here,
            // outside the per-file handling, and fails the whole request.
            var files = Directory.GetFiles(body.Path, "*.dyn", SearchOption.TopDirectoryOnly);
            // By default only metadata is included.
            var options = body.Data ?? new GraphInfoOptions { Metadata = true };

            var infos = new Collection<GraphInfo>();
            foreach (var filePath in files)
            {
                try
                {
                    // An invalid file jumps to the catch below and is skipped like any other read
                    // failure.
                    if (!PathHelper.isValidJson(filePath, out var json, out _))
                        throw new ApplicationException("Invalid input"); // catch

                    var jsonObject = Newtonsoft.Json.JsonConvert.DeserializeObject<DynamoWorkspaceJson>(json);
                    // The file path serves as the graph Id.
                    var info = new GraphInfo
                    {
                        // Basic information.
                        Id = filePath,
                        Name = jsonObject.Name,
                    };

                    if (options.Metadata.GetValueOrDefault())
                    {
                        var metadata = new GraphMetadata
                        {
                            Author = jsonObject.Author,
                            Description = jsonObject.Description,
                            DynamoVersion = jsonObject.View?.Dynamo?.Version,
                            Thumbnail = jsonObject.Thumbnail,
                            Url = jsonObject.GraphDocumentationURL,
                        };

                        // A run environment is set only for this linter name. IsValid is true only
                        // when the error count is exactly 0, so a missing count is treated as
                        // invalid.
                        if (jsonObject.Linting?.activeLinter == "Generative Design")
                        {
                            metadata.RunEnvironment = new RunEnvironment
                            {
                                Environment = RunEnvironmentType.CdnGenerativeDesign,
                                IsValid = jsonObject.Linting?.errorCount == 0,
                            };
                        }

                        // If several extensions are named Properties, the data of the last one
                        // wins.
                        foreach (var extension in jsonObject.ExtensionWorkspaceData)
                        {
                            if (extension.Name == "Properties")
                            {
                                metadata.CustomProperties = extension.Data;
                            }
                        }

                        info.Metadata = metadata;
                    }

                    infos.Add(info);
                }
                catch (Exception ex)
                {
                    // Error reading this Dynamo file, so continue to next.
                    this._logger.LogError($"Error getting info about Dynamo file {filePath}: {ex.Message}");
                    // Don't include in results.
                }
            }

            return infos;
        }

        /// <summary>
        /// All info building goes through the shared workflow method, using this host's model and
        /// logger.
        /// </summary>
        private GraphInfo GraphInfoFromWorkspace(GraphInfoOptions options, bool getNodeValues, Dynamo.Graph.Workspaces.HomeWorkspaceModel workspace)
        {
            // Delegate response building to static workflow method to facilitate sharing
            return DynamoModelWorkflows.GraphInfoFromWorkspace(PlayerHost.DynamoModel, this.DynamoModelWorkflows, this._logger, options, getNodeValues, workspace);
        }

        /// <inheritdoc />
        async Task<GraphResult> IDynamoController.PostGraphRunAsync(RunGraph body)
        {
            // Running and extracting are two separate RunAction calls, awaited in order, so
            // results are read only after the run has finished.
            await PlayerHost.RunAction(() => RunGraph(body), false).ConfigureAwait(false);
            return await PlayerHost.RunAction(() => ExtractResults(body), false).ConfigureAwait(false);
        }

        /// <inheritdoc />
        Task<RunNodeResult> IDynamoController.PostNodeIdRunAsync(GraphTarget body, Guid nodeId)
        {
            return PlayerHost.RunAction(() => RunNode(body, nodeId), false);
        }

        private GraphResult ExtractResults(RunGraph body)
        {
            // Without ResultData, only outputs, issues and status are returned.
            var options = body.ResultData ?? new GraphInfoOptions
            {
                Inputs = false,
                Outputs = true,
                Issues = true,
                Status = true,
                Dependencies = false,
                Metadata = false, // Default to results only.
            };

            // Node values are requested here because the graph has just run.
            var info = GetGraphInfoFromCurrentWorkspace(options, true);
            var result = new GraphResult
            {
                Info = info,
            };

            // Contents, geometry and image are each added only when explicitly requested, and each
            // is built from the request target.
            if (body.GetContents.GetValueOrDefault())
            {
                result.Contents = DynamoModelWorkflows.GetGraphFromWorkspace(body.Target);
            }

            if (body.GetGeometry.GetValueOrDefault())
            {
                result.Geometry = DynamoModelWorkflows.GetPreviewGeometry(body.Target);
            }

            if (body.GetImage.GetValueOrDefault())
            {
                result.Image = DynamoModelWorkflows.GetThumbnail(body.Target);
            }

            return result;
        }

        private void RunGraph(RunGraph body)
        {
            var state = PlayerHost.GetDynamoModelState();

            // This early check applies only when inputs are given, the UI is running, and the
            // target is a path equal to the current workspace's file name (ignoring case). In that
            // case every input node id must already exist in the open graph; otherwise ids are not
            // checked here.
            if (body.Inputs?.Any() == true && state == DynamoModel.DynamoModelState.StartedUI) // NOTE: OpenGraph behavior is different for Dynamo State.
            {
                bool hasSameGraph = body.Target is PathGraphTarget pgt && PlayerHost.CurrentWorkspace.FileName.Equals(pgt.Path, StringComparison.OrdinalIgnoreCase);
                if (hasSameGraph)
                {
                    foreach (var change in body.Inputs)
                    {
                        if (!PlayerHost.CurrentWorkspace.Nodes.Any(currentNode => change.NodeId.Equals(currentNode.GUID)))
                        {
                            throw new DynamoApiException("Review inputs", ErrorCode.BadInput, $"The input node id {change.NodeId} does not exist in the graph.");
                        }
                    }
                }
            }

            // Order matters here. Trust is checked first and dependencies load before the graph
            // opens. Inputs are applied after opening so they land on the target graph's
            // workspace.
            DynamoModelWorkflows.ThrowIfBlockedByTrust(body.Target);
            DynamoModelWorkflows.LoadDependencies(body.Target);
            DynamoModelWorkflows.OpenGraph(body.Target);
            DynamoModelWorkflows.SetInputsToWorkspace(body.Inputs);

            // IgnoreInputs is passed through, defaulting to false. A RequiredInputMissing result
            // stops the request before anything executes.
            var graphStatus = DynamoModelWorkflows.ComputeGraphState(body.IgnoreInputs.GetValueOrDefault());
            if (graphStatus == GraphStatus.RequiredInputMissing)
            {
                throw new DynamoApiException("Review inputs", ErrorCode.BadInput, "Missing a value for some input nodes.");
            }

            // By this point the current workspace is the target graph with inputs applied.
            PlayerHost.CurrentWorkspace.Run();
        }

        /// <summary>
        /// Opens the target in the same order as a graph run, then executes only the node with the
        /// given GUID.
        /// </summary>
        private RunNodeResult RunNode(GraphTarget body, Guid nodeId)
        {
            // Handle graph open/target first
            DynamoModelWorkflows.ThrowIfBlockedByTrust(body);
            DynamoModelWorkflows.LoadDependencies(body);
            DynamoModelWorkflows.OpenGraph(body);

            // A node id missing from the opened graph throws ApplicationException rather than a
            // DynamoApiException.
            var target = PlayerHost.CurrentWorkspace.Nodes.FirstOrDefault(n => n.GUID.Equals(nodeId))
                ?? throw new ApplicationException("Could not find given node in the graph.");
            PlayerHost.ExecuteNode(target);

            // The node is converted with its values, so the result reflects the execution just
            // performed.
            return new RunNodeResult
            {
                Node = BasicNodesHandlers.DynamoToPlayerNode(target, PlayerHost.DynamoModel, this._logger, getValues: true),
                Issues = BasicNodesHandlers.GetIssues(target),
            };
        }
    }
}
