/*
 * Runs data graphs through the client and checks what comes back: output values and their string
 * trees, issues, input values set from text, GLB geometry and dependencies. It also calls the
 * static handlers for watch strings, issues and selection casting directly. Node ids in the data
 * graphs are small integers that Id turns into GUIDs, Body builds the run request from (id, text)
 * pairs, and Json renders results compactly so expected values can be written inline.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Numerics;
using CoreNodeModels;
using CoreNodeModels.Input;
using DesignScript.Builtin;
using Dynamo.Graph.Nodes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProtoCore.Mirror;
using SharpGLTF.Schema2;
using Xunit;

namespace DynamoPlayer.Tests
{
    public class RunTests
    {
        /// <summary>
        /// Pads n to 32 digits, so Id(7) becomes 00000000000000000000000000000007, which Guid.Parse
        /// accepts; a negative n would gain a minus sign and fail to parse.
        /// </summary>
        private static Guid Id(int n) => Guid.Parse(n.ToString("D32"));

        /// <summary>
        /// Null members are left out, and every double quote becomes a single quote, so the
        /// expected strings need no escaping.
        /// </summary>
        private static string Json(object value) =>
            JsonConvert.SerializeObject(value, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }).Replace('"', '\'');

        private static PathGraphTarget Target(string graph) => new PathGraphTarget { Path = TestHost.Data(graph) };

        /// <summary>
        /// Each (Id, Value) pair becomes a NodeValue in order; with no pairs, Inputs is an empty
        /// list.
        /// </summary>
        private static RunGraph Body(string graph, params (int Id, string Value)[] inputs) => new RunGraph
        {
            Target = Target(graph),
            Inputs = inputs.Select(i => new NodeValue { NodeId = Id(i.Id), Value = i.Value }).ToList()
        };

        /// <summary>
        /// Like TrustedHost in GraphTests, this adds the data folder to the trust list so runs on
        /// data graphs are not refused.
        /// </summary>
        private static TestHost Host(bool withUI = false)
        {
            var h = new TestHost(withUI);
            h.Call(c => c.PostTrustAddAsync(new FolderPath { Path = TestHost.DataFolder }));
            return h;
        }

        [Fact]
        public void RunSetsInputsAndReturnsTheWatchDataAndImageOutputsThatFollow()
        {
            var h = Host();
            var png = Path.Combine(h.Folder, "red.png");
            // A 3 by 2 PNG with a red top-left pixel, whose path is given to input 3.
            using (var bitmap = new Bitmap(3, 2))
            {
                bitmap.SetPixel(0, 0, Color.Red);
                bitmap.Save(png, ImageFormat.Png);
            }
            var body = Body("run-values.dyn", (1, "4"), (2, "size"), (3, png));
            body.GetContents = true;

            var result = h.Call(c => c.PostGraphRunAsync(body));

            Assert.Equal((GraphStatus.ReadyForEval, 0), (result.Info.Status, result.Info.Issues.Count));
            var outputs = result.Info.Outputs.ToDictionary(o => o.Name);
            // The Result watch returns the dictionary itself as Value and a ValueString tree in
            // which each item records its key path.
            Assert.Equal("{'size':'4'}", Json(outputs["Result"].Value));
            Assert.Equal("{'Value':'Dictionary','Items':{'size':{'Value':'4','Path':['size']}}}", Json(outputs["Result"].ValueString));
            // The Data output's Value is a JSON string, and its schema names a Dictionary in the
            // OBJECT context.
            Assert.Equal("{\"size\":\"4\"}", outputs["Data"].Value);
            Assert.Equal("{'Type':'Dictionary','Context':'OBJECT'}", Json(outputs["Data"].ValueSchema));
            Assert.Equal("Image", outputs["Picture"].ValueString.Value);
            // The Picture output's Value is base64 PNG data, which decodes back to the same size
            // and the same red pixel.
            using (var image = new Bitmap(new MemoryStream(Convert.FromBase64String((string)outputs["Picture"].Value))))
            {
                Assert.Equal((3, 2, Color.Red.ToArgb()), (image.Width, image.Height, image.GetPixel(0, 0).ToArgb()));
            }
            // The returned contents already carry the value set for the first node, 4.
            Assert.Equal("4", (string)JObject.Parse(result.Contents)["Nodes"][0]["InputValue"]);
        }

        [Theory]
        [InlineData(false, "Missing a value for some input nodes.")]
        [InlineData(true, "does not exist in the graph.")]
        public void RunIsRefusedForAnEmptyFileInputOrAnInputIdNotInTheGraph(bool unknownId, string details)
        {
            var h = Host(withUI: true);
            var body = Body("run-values.dyn", (unknownId ? 99 : 1, "4"));
            // The graph is opened with UI first, so the run checks the request's inputs against
            // the open graph.
            h.Call(c => c.PostGraphOpenAsync(body.Target));

            var e = Assert.Throws<DynamoApiException>(() => h.Call(c => c.PostGraphRunAsync(body)));

            Assert.Equal(ErrorCode.BadInput, e.ErrorCode);
            // Leaving the file input empty fails with "Missing a value…", while naming node 99
            // fails with "…does not exist"; both are BadInput.
            Assert.EndsWith(details, e.Details);
        }

        [Fact]
        public void RunNodeReturnsTheNodeWithTheIssuesOfTheRun()
        {
            var h = Host();
            // Without UI an input id that is not in the graph is only logged.
            var body = Body("run-values.dyn", (1, "4"), (99, "5"));
            // IgnoreInputs lets the run go ahead even though the file input is unset. It ends
            // RequiredInputMissing, with one error on Read and one warning on Picture.
            body.IgnoreInputs = true;
            var info = h.Call(c => c.PostGraphRunAsync(body)).Info;
            Assert.Equal(GraphStatus.RequiredInputMissing, info.Status);
            Assert.Equal("Read Error, Picture Warning", string.Join(", ", info.Issues.Select(i => $"{i.NodeName} {i.Type}")));

            // Running node 7 alone returns that node and an error issue with the same message as
            // the whole-graph run's first issue.
            var result = h.Call(c => c.PostNodeIdRunAsync(body.Target, Id(7)));

            Assert.Equal((Id(7), "Read"), (result.Node.Id, result.Node.Name));
            Assert.Equal(info.Issues[0].Message, Assert.Single(result.Issues, i => i.Type == NodeIssueType.Error).Message);
            // A node id that is not in the graph throws ApplicationException.
            Assert.Throws<ApplicationException>(() => h.Call(c => c.PostNodeIdRunAsync(body.Target, Id(99))));
        }

        [Fact]
        public void GraphInfoLoadsDependenciesFromTheDependenciesPathInAModelWithoutUI()
        {
            var request = new GraphInfoRequest
            {
                Target = new PathGraphTarget { Path = TestHost.Data("run-deps.dyn"), DependenciesPath = TestHost.Data("deps") },
                Data = new GraphInfoOptions { Dependencies = true }
            };

            // Dependencies are loaded from DependenciesPath. Two report Loaded, and Gone, which is
            // not found there, reports Missing.
            var info = Host().Call(c => c.GetGraphInfoAsync(request));

            Assert.Equal("PkgA 1.0.0 ZeroTouch Loaded, Lib 2.1.0 Custom Loaded, Gone 1.0.0 ZeroTouch Missing",
                string.Join(", ", info.Dependencies.Select(d => $"{d.Name} {d.Version} {d.Type} {d.State}")));
            // The same request on a UI-started model is refused with a message that mentions
            // ui-less.
            Assert.Contains("ui-less", Assert.Throws<ApplicationException>(() => Host(withUI: true).Call(c => c.GetGraphInfoAsync(request))).Message);
        }

        [Fact]
        public void RunReturnsThePointAsGlbInTheWatch3DOutputAndTheGeometry()
        {
            var h = Host();
            var body = Body("run-point.dyn", (1, "1"), (2, "2"), (3, "3.5"));
            // GetGeometry asks for the geometry list alongside the outputs.
            body.GetGeometry = true;

            var result = h.Call(c => c.PostGraphRunAsync(body));

            var glb = (string)Assert.Single(result.Info.Outputs).Value;
            var model = ModelRoot.ParseGLB(new ArraySegment<byte>(Convert.FromBase64String(glb)));
            var primitive = Assert.Single(model.LogicalMeshes.SelectMany(m => m.Primitives));
            Assert.Equal(PrimitiveType.POINTS, primitive.DrawPrimitiveType);
            // Input (1, 2, 3.5) comes back as (1, 3.5, -2): x stays, z moves to second place, and
            // y is negated into third place.
            Assert.Equal(new Vector3(1, 3.5f, -2), Assert.Single(primitive.GetVertexAccessor("POSITION").AsVector3Array()));
            Assert.Equal(new[] { Id(4).ToString(), Id(5).ToString() }, result.Geometry.Select(g => g.Id));
            // The geometry lists nodes 4 and 5, and the second entry's data is the same GLB string
            // as the watch output.
            Assert.Equal(glb, Assert.Single(result.Geometry[1].GeometryEntries));
        }

        [Theory]
        [InlineData(1, "7", "{'Value':'7','Text':'7','ValueSchema':{'Type':'integer'},'NodeTypeProperties':{'MinimumValue':0.0,'MaximumValue':10.0,'StepValue':1.0,'NumberType':'INTEGER'}}")]
        [InlineData(2, "2.5", "{'Value':'2.5','Text':'2.5','ValueSchema':{'Type':'number'},'NodeTypeProperties':{'MinimumValue':0.0,'MaximumValue':5.0,'StepValue':0.5,'NumberType':'FLOAT'}}")]
        [InlineData(3, "9000000000", "{'Value':'9000000000','Text':'9000000000','ValueSchema':{'Type':'long'},'NodeTypeProperties':{'MinimumValue':0.0,'MaximumValue':10000000000.0,'StepValue':10.0,'NumberType':'INTEGER'}}")]
        [InlineData(4, "1:B", "{'Value':'1:B','Text':'B','ValueSchema':{'Type':'string'},'NodeTypeProperties':{'Options':['A','B','C']}}")]
        [InlineData(5, "", "{'ValueSchema':{'Type':'number'}}")]
        [InlineData(6, "7, 9", "{'Value':['7','9'],'Text':'7, 9','ValueSchema':{'Type':'string','Context':'OBJECT_COLLECTION'},'NodeTypeProperties':{}}")]
        [InlineData(7, "true", "{'Value':true,'Text':'True','ValueSchema':{'Type':'boolean'}}")]
        [InlineData(8, "/out", "{'Value':'/out','Text':'/out','ValueSchema':{'Type':'string','Format':'directory-path'}}")]
        public void InputNodesReportTheValueSetFromText(int node, string text, string expected)
        {
            var body = Body("run-inputs.dyn", (node, text));
            // Ignoring inputs stops the other unset inputs from blocking the run, and ResultData
            // asks for the input list in the result.
            body.IgnoreInputs = true;
            body.ResultData = new GraphInfoOptions { Inputs = true };

            var input = Host().Call(c => c.PostGraphRunAsync(body)).Info.Inputs.Single(i => i.Id == Id(node));

            Assert.Equal(expected, Json(new { input.Value, Text = input.ValueString?.Value, input.ValueSchema, input.NodeTypeProperties }));
        }

        /// <summary>
        /// Its ToString and Id together give the "Wall [42]" label in the watch string below.
        /// </summary>
        private class Element
        {
            public int Id => 42;
            public override string ToString() => "Wall";
        }

        [Fact]
        public void WatchValueStringsLabelEmptyContainersAndKeepPathsAndIds()
        {
            // Wraps a value as a watch's cached MirrorData and renders the handler's string tree
            // with Json.
            string Text(object value) => Json(WatchNodeHandler.GetNodeValueString(new Watch { CachedValue = new MirrorData(value) }));

            Assert.Equal("{'Value':'Empty List'}", Text(new int[0]));
            Assert.Equal("{'Value':'Empty Dictionary'}", Text(Dictionary.ByKeysValues(new string[0], new object[0])));
            // Empty containers get labels. List items are keyed by index, with a path from the
            // root, such as ['0','0'] for the inner 1. A plain object shows as its text plus its
            // Id in brackets.
            Assert.Equal("{'Value':'List','Items':{'0':{'Value':'List','Path':['0'],'Items':{'0':{'Value':'1','Path':['0','0']}}},'1':{'Value':'Wall [42]','Path':['1']}}}",
                Text(new object[] { new[] { 1 }, new Element() }));
        }

        [Theory]
        [InlineData(ElementState.Active, null)]
        [InlineData(ElementState.PersistentWarning, NodeIssueType.Warning)]
        [InlineData(ElementState.Error, NodeIssueType.Error)]
        [InlineData(ElementState.Info, NodeIssueType.Info)]
        public void IssuesTakeTheSeverityOfTheNodeState(ElementState state, NodeIssueType? type)
        {
            var node = new Watch();
            node.SetState(state, "message");

            // An Active node has no issues, so the ?. yields null. The other states map to a
            // single issue of the matching severity.
            Assert.Equal(type, BasicNodesHandlers.GetIssues(node)?.Single().Type);
        }

        [Fact]
        public void CastWrapsSelectionNodesOnly()
        {
            var selection = new ElementSelection();
            selection.Select(new[] { "7", "9" });

            // Selection nodes are wrapped with their current selection, while other nodes such as
            // an IntegerSlider give null.
            Assert.Equal(new object[] { "7", "9" }, SelectionBaseNodeHandler.Cast(selection).Selection);
            Assert.Null(SelectionBaseNodeHandler.Cast(new IntegerSlider()));
        }
    }
}
