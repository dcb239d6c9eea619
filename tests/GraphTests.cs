/*
 * Exercises the player client end to end against a TestHost. It covers the trust list, player
 * folder groups, folder and graph info, opening and cleaning the workspace, running a graph and
 * reading it back, host shutdown, graph status and node roles. Each test builds its own host and
 * goes through h.Call, so a failed request surfaces there as the exception the test asserts on.
 * Several tests start a fresh DynamoModel or reload the preference file afterwards, which shows
 * that changes made through the client reach PreferenceSettings and are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using CoreNodeModels;
using CoreNodeModels.Input;
using Dynamo.Configuration;
using Dynamo.Core;
using Dynamo.Graph.Nodes;
using Dynamo.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DynamoPlayer.Tests
{
    public class GraphTests
    {
        /// <summary>
        /// Data graph used by several tests; the assertions show it has inputs Count and Greeting
        /// with values 2 and hello, and a single output named Largest.
        /// </summary>
        private static readonly string Inputs = TestHost.Data("inputs.dyn");
        /// <summary>
        /// Node id of the Count input in inputs.dyn: setting it to 7 in a run makes Count read back
        /// as 7 while Greeting keeps hello.
        /// </summary>
        private static readonly Guid CountId = Guid.Parse("a1a1a1a1a1a1a1a1a1a1a1a1a1a1a1a1");

        /// <summary>
        /// Adds the whole data folder to the trust list before returning. Without this, a
        /// graph-info or run request on a data file fails with NotTrusted, as
        /// UntrustedGraphIsRefused shows.
        /// </summary>
        private static TestHost TrustedHost(bool withUI = false)
        {
            var host = new TestHost(withUI);
            host.Call(c => c.PostTrustAddAsync(new FolderPath { Path = TestHost.DataFolder }));
            return host;
        }

        [Fact]
        public void TrustedFolderCoversItsSubfoldersAndIsKept()
        {
            var h = new TestHost();
            var sub = Directory.CreateDirectory(Path.Combine(h.Folder, "graphs", "sub")).FullName;
            // The trust entry is the graphs folder, so its child sub passes the check below while
            // the parent h.Folder does not.
            h.Call(c => c.PostTrustAddAsync(new FolderPath { Path = Path.Combine(h.Folder, "graphs") }));

            Assert.True(h.Call(c => c.PostTrustCheckAsync(new FolderPath { Path = sub })).IsTrusted);
            Assert.False(h.Call(c => c.PostTrustCheckAsync(new FolderPath { Path = h.Folder })).IsTrusted);
            // A folder that does not exist is rejected instead of being added.
            Assert.Throws<ApplicationException>(() => h.Call(c => c.PostTrustAddAsync(new FolderPath { Path = Path.Combine(h.Folder, "missing") })));

            // A fresh model is started so the next check runs after that start; sub still passes
            // IsTrustedLocation, so the entry was kept.
            new DynamoModel();
            Assert.True(PreferenceSettings.Instance.IsTrustedLocation(sub));
        }

        [Fact]
        public void FoldersAreAddedListedReplacedAndDeleted()
        {
            var h = new TestHost();
            var a = Directory.CreateDirectory(Path.Combine(h.Folder, "a")).FullName;
            var b = Directory.CreateDirectory(Path.Combine(h.Folder, "b")).FullName;
            // Both folders are posted with IsDefault true, but the listing reads back false then
            // true. Only the later one keeps the flag, and the posting order 1, 2 is kept.
            h.Call(c => c.PostFolderAsync(new GraphFolder { Id = "1", DisplayName = "A", Path = a, IsDefault = true }, "player"));
            h.Call(c => c.PostFolderAsync(new GraphFolder { Id = "2", DisplayName = "B", Path = b, IsDefault = true }, "player"));

            var list = h.Call(c => c.GetFoldersListAsync("player"));
            Assert.Equal(new[] { "1", "2" }, list.Select(f => f.Id));
            Assert.Equal(new bool?[] { false, true }, list.Select(f => f.IsDefault));
            // Posting a player folder also adds its path to the trust list.
            Assert.True(PreferenceSettings.Instance.IsTrustedLocation(a));

            // A uniquely named folder under the user's Documents is the replacement path. Deleting
            // b before the PUT makes the list below report IsValid false for b and true for docs.
            var docs = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "player-tests-" + Guid.NewGuid().ToString("N"))).FullName;
            Directory.Delete(b);
            try
            {
                // Replacing id 1 keeps its place in the list, and the display name and path change
                // to A2 and docs; folder B is returned unchanged.
                var replaced = h.Call(c => c.PutFolderIdAsync(new GraphFolder { Id = "1", DisplayName = "A2", Path = docs }, "player", "1"));
                Assert.Equal(new[] { "A2", "B" }, replaced.Select(f => f.DisplayName));
                Assert.Equal(new[] { docs, b }, replaced.Select(f => f.Path));
                Assert.Equal(new bool?[] { true, false }, replaced.Select(f => f.IsValid));
            }
            finally
            {
                // The Documents folder is removed even when an assertion above fails.
                Directory.Delete(docs);
            }

            // After deleting id 2, one folder is left in the group.
            h.Call(c => c.DeleteFolderIdAsync("player", "2"));
            Assert.Single(h.Call(c => c.GetFoldersListAsync("player")));

            // Each of these must fail with 404: deleting an id that is already gone, listing a
            // group that does not exist, and replacing an id that is not in the group.
            var notFound = new Action[]
            {
                () => h.Call(c => c.DeleteFolderIdAsync("player", "2")),
                () => h.Call(c => c.GetFoldersListAsync("other")),
                () => h.Call(c => c.PutFolderIdAsync(new GraphFolder { Id = "9", Path = a }, "player", "9")),
            };
            Assert.All(notFound, call => Assert.Equal(404, Assert.Throws<HttpListenerException>(call).NativeErrorCode));
            // A body id of 1 sent to the route id 2 gives 400 rather than 404.
            Assert.Equal(400, Assert.Throws<HttpListenerException>(() => h.Call(c => c.PutFolderIdAsync(new GraphFolder { Id = "1", Path = a }, "player", "2"))).NativeErrorCode);
            // As with the trust list, posting a folder whose path does not exist throws
            // ApplicationException.
            Assert.Throws<ApplicationException>(() => h.Call(c => c.PostFolderAsync(new GraphFolder { Id = "3", Path = Path.Combine(h.Folder, "missing") }, "player")));

            // After a fresh model start, the single saved group holds only folder 1, so the delete
            // and the replacement were stored in preferences.
            new DynamoModel();
            Assert.Equal(new[] { "1" }, PreferenceSettings.Instance.DynamoPlayerFolderGroups.Single().Folders.Select(f => f.Id));
        }

        [Fact]
        public void FolderInfoListsReadableGraphsOnly()
        {
            var h = new TestHost();
            // Names in the result come from the graphs' contents (Inputs, State), not from the
            // file names one.dyn and two.dyn.
            File.Copy(Inputs, Path.Combine(h.Folder, "one.dyn"));
            File.Copy(TestHost.Data("state.dyn"), Path.Combine(h.Folder, "two.dyn"));
            // A file that is not valid JSON is skipped rather than failing the listing, so only
            // two entries come back.
            File.WriteAllText(Path.Combine(h.Folder, "broken.dyn"), "{ not json");

            var infos = h.Call(c => c.GetFolderInfoAsync(new GraphFolderInfoRequest { Path = h.Folder }));

            // The names are sorted before comparing, because this test does not fix the listing
            // order.
            Assert.Equal(new[] { "Inputs", "State" }, infos.Select(i => i.Name).OrderBy(n => n));
            var metadata = infos.Single(i => i.Name == "Inputs").Metadata;
            // The metadata is read from the file on disk: Dynamo version, run environment with its
            // validity flag, and the custom properties dictionary.
            Assert.Equal("3.0.0.0", metadata.DynamoVersion);
            Assert.Equal(RunEnvironmentType.CdnGenerativeDesign, metadata.RunEnvironment.Environment);
            Assert.False(metadata.RunEnvironment.IsValid);
            Assert.Equal("Team A", metadata.CustomProperties["Owner"]);
        }

        [Fact]
        public void GraphInfoDescribesAGraphFromAPathJsonOrTheCurrentWorkspace()
        {
            var h = TrustedHost();
            // For a path target, inputs are listed in graph order with their current values as
            // strings, together with description, outputs, an empty issue list, a ReadyForEval
            // status and the file's metadata.
            var info = h.Call(c => c.GetGraphInfoAsync(new GraphInfoRequest { Target = new PathGraphTarget { Path = Inputs } }));

            Assert.Equal("Inputs", info.Name);
            Assert.Equal(new[] { "Count", "Greeting" }, info.Inputs.Select(n => n.Name));
            Assert.Equal(new object[] { "2", "hello" }, info.Inputs.Select(n => n.Value));
            Assert.Equal("How many to count", info.Inputs[0].Description);
            Assert.Equal("Largest", Assert.Single(info.Outputs).Name);
            Assert.Empty(info.Issues);
            Assert.Equal(GraphStatus.ReadyForEval, info.Status);
            Assert.Equal("Test author", info.Metadata.Author);
            Assert.Equal(new Uri("https://docs.example.com/inputs"), info.Metadata.Url);
            Assert.Equal(RunEnvironmentType.GenerativeDesign, info.Metadata.RunEnvironment.Environment);
            Assert.False(info.Metadata.RunEnvironment.IsValid);
            Assert.Equal("Team A", info.Metadata.CustomProperties["Owner"]);

            // The same graph given as parsed JSON reports the id "json" instead of a path, and its
            // input node ids are the same as those from the path target.
            var json = h.Call(c => c.GetGraphInfoAsync(new GraphInfoRequest { Target = new JsonGraphTarget { Graph = JObject.Parse(File.ReadAllText(Inputs)) } }));
            Assert.Equal("json", json.Id);
            Assert.Equal(info.Inputs.Select(n => n.Id), json.Inputs.Select(n => n.Id));
            // CurrentGraphTarget describes whatever the model holds now, which is the graph loaded
            // by the calls above; the Outputs option requests the output list.
            var current = h.Call(c => c.GetGraphInfoAsync(new GraphInfoRequest { Target = new CurrentGraphTarget(), Data = new GraphInfoOptions { Outputs = true } }));
            Assert.Equal("Largest", Assert.Single(current.Outputs).Name);
        }

        [Fact]
        public void UntrustedGraphIsRefused()
        {
            var h = new TestHost();
            // This host never added the data folder to the trust list, so reading the graph is
            // refused with ErrorCode.NotTrusted.
            var e = Assert.Throws<DynamoApiException>(() => h.Call(c => c.GetGraphInfoAsync(new GraphInfoRequest { Target = new PathGraphTarget { Path = Inputs } })));
            Assert.Equal(ErrorCode.NotTrusted, e.ErrorCode);
        }

        [Fact]
        public void OpenGraphNeedsAModelStartedWithUI()
        {
            var ui = new TestHost(withUI: true);
            // With a UI-started model, opening sets the workspace file name to the path and loads
            // Count marked as an input.
            ui.Call(c => c.PostGraphOpenAsync(new PathGraphTarget { Path = Inputs }));
            Assert.Equal(Inputs, ui.Model.CurrentWorkspace.FileName);
            Assert.True(ui.Model.CurrentWorkspace.Nodes.Single(n => n.Name == "Count").IsSetAsInput);

            var uiless = new TestHost();
            // The same open on a model started without UI throws ApplicationException.
            Assert.Throws<ApplicationException>(() => uiless.Call(c => c.PostGraphOpenAsync(new PathGraphTarget { Path = Inputs })));
        }

        [Fact]
        public void CleanLeavesAnEmptyWorkspace()
        {
            var h = TrustedHost();
            // Loading the graph first gives Clean something to remove.
            h.Call(c => c.GetGraphInfoAsync(new GraphInfoRequest { Target = new PathGraphTarget { Path = Inputs } }));
            h.Call(c => c.PostCleanAsync());
            Assert.Empty(h.Model.CurrentWorkspace.Nodes);
            // After Clean the workspace has neither nodes nor a file name.
            Assert.Null(h.Model.CurrentWorkspace.FileName);
        }

        [Fact]
        public void GraphWrittenBackOpensWithTheSameNodesAndValues()
        {
            var h = TrustedHost();
            // Runs inputs.dyn with Count set to 7; GetContents asks for the graph JSON after the
            // run in result.Contents.
            var result = h.Call(c => c.PostGraphRunAsync(new RunGraph
            {
                Target = new PathGraphTarget { Path = Inputs },
                Inputs = new List<NodeValue> { new NodeValue { NodeId = CountId, Value = "7" } },
                GetContents = true
            }));
            // The node GUIDs are taken before the contents are read back, to be compared
            // afterwards.
            var nodes = h.Model.CurrentWorkspace.Nodes.Select(n => n.GUID).ToList();

            // Feeding the returned contents in as a JSON target yields Count 7 and an unchanged
            // Greeting. Afterwards the workspace's node GUIDs still match the list taken before,
            // in the same order.
            var again = h.Call(c => c.GetGraphInfoAsync(new GraphInfoRequest { Target = new JsonGraphTarget { Contents = result.Contents } }));

            Assert.Equal(new object[] { "7", "hello" }, again.Inputs.Select(n => n.Value));
            Assert.Equal(nodes, h.Model.CurrentWorkspace.Nodes.Select(n => n.GUID));
        }

        [Fact]
        public void HostShutdownSavesThePreferences()
        {
            var h = new TestHost();
            var file = PathManager.Instance.PreferenceFilePath;
            // The flag is changed in memory only, so finding it in the reloaded file proves that
            // shutdown wrote the preferences.
            PreferenceSettings.Instance.DisableTrustWarnings = true;
            h.Host.HandleHostShutdown();
            // Shutdown also brings the model back to NotStarted.
            Assert.Equal(DynamoModel.DynamoModelState.NotStarted, h.Model.State);
            Assert.True(PreferenceSettings.Load(file).DisableTrustWarnings);

            // With the file deleted and no model attached, shutdown still writes the preference
            // file.
            File.Delete(file);
            h.Host.DynamoModel = null;
            h.Host.HandleHostShutdown();
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void GraphStateFollowsInputValuesAndNodeStates()
        {
            var h = new TestHost();
            // Set before the graph is opened through the workflows directly, without going through
            // the client.
            PreferenceSettings.Instance.DisableTrustWarnings = true;
            h.Workflows.OpenGraph(new PathGraphTarget { Path = TestHost.Data("state.dyn") });
            // state.dyn's nodes in order: a file name input, a drop-down, an element selection,
            // and a fourth node used only for its state.
            var nodes = h.Host.CurrentWorkspace.Nodes.ToList();
            var file = (Filename)nodes[0];
            var dropDown = (DSDropDownBase)nodes[1];
            var selection = (ElementSelection)nodes[2];

            // Trace: the empty file input counts as missing with false, but not with true. Setting
            // a folder makes it ready. Clearing the drop-down (index -1) or the selection makes it
            // missing again.
            Assert.Equal(GraphStatus.RequiredInputMissing, h.Workflows.ComputeGraphState(false));
            Assert.Equal(GraphStatus.ReadyForEval, h.Workflows.ComputeGraphState(true));
            file.Value = h.Folder;
            Assert.Equal(GraphStatus.ReadyForEval, h.Workflows.ComputeGraphState(false));
            dropDown.SelectedIndex = -1;
            Assert.Equal(GraphStatus.RequiredInputMissing, h.Workflows.ComputeGraphState(false));
            dropDown.SelectedIndex = 0;
            selection.Select(null);
            Assert.Equal(GraphStatus.RequiredInputMissing, h.Workflows.ComputeGraphState(false));
            selection.Select("42");
            // Once all inputs are set, an error on any node gives Error. A warning on the fourth
            // node reads as Busy, and an error on the selection gives Error again.
            nodes[3].SetState(ElementState.Error, "failed");
            Assert.Equal(GraphStatus.Error, h.Workflows.ComputeGraphState(false));
            nodes[3].SetState(ElementState.Warning, "odd");
            Assert.Equal(GraphStatus.Busy, h.Workflows.ComputeGraphState(false));
            selection.SetState(ElementState.Error, "failed");
            Assert.Equal(GraphStatus.Error, h.Workflows.ComputeGraphState(false));
        }

        [Fact]
        public void NodeRolePrefersInputsAndCountsRenamedWatchesOnlyWhenEnabled()
        {
            // The host is built for its setup only and is not kept.
            new TestHost();
            var watch = new Watch { Name = "Result" };
            // A renamed watch named Result counts as Other until
            // EnableDynamoPlayerRenamedWatchAsOutput is on, and then it counts as Output.
            Assert.Equal(BasicNodesHandlers.NodeRole.Other, BasicNodesHandlers.GetNodeRole(watch));
            PreferenceSettings.Instance.EnableDynamoPlayerRenamedWatchAsOutput = true;
            Assert.Equal(BasicNodesHandlers.NodeRole.Output, BasicNodesHandlers.GetNodeRole(watch));
            // With the default name Watch, the node stays Other even when the preference is on.
            watch.Name = "Watch";
            Assert.Equal(BasicNodesHandlers.NodeRole.Other, BasicNodesHandlers.GetNodeRole(watch));
            watch.IsSetAsInput = true;
            // A watch flagged both ways counts as Output, while a StringInput flagged both ways
            // counts as Input.
            watch.IsSetAsOutput = true;
            Assert.Equal(BasicNodesHandlers.NodeRole.Output, BasicNodesHandlers.GetNodeRole(watch));
            Assert.Equal(BasicNodesHandlers.NodeRole.Input, BasicNodesHandlers.GetNodeRole(new StringInput { IsSetAsInput = true, IsSetAsOutput = true }));
        }
    }
}
