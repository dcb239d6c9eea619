// Stand-in for the host program's workspaces: opening graph files in the host's JSON format (the
// subset the player reads), writing them back, notes, linting and a plain evaluator.
using System;
using System.Collections.Generic;
using System.Linq;
using Dynamo.Engine;
using Dynamo.Graph.Nodes;
using Dynamo.Linting;
using Dynamo.Linting.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProtoCore.Mirror;

namespace Dynamo.Linting.Interfaces
{
    /// <summary>
    /// Imitates the host's workspace layer. FromJson builds nodes and connectors from graph JSON,
    /// UpdateWithExtraWorkspaceViewInfo then applies the View section, Run evaluates the nodes in
    /// place, and ToJson writes the graph back through the write converters, renaming each node's
    /// "$type" to "ConcreteType".
    /// </summary>
    public enum RuleEvaluationStatusEnum { Passed, Failed }

    public enum SeverityCodesEnum { Warning, Error }

    public class RuleEvaluationResult
    {
        public RuleEvaluationStatusEnum Status { get; set; }
        public SeverityCodesEnum SeverityCode { get; set; }
    }
}

namespace Dynamo.Linting
{
    public class LinterDescriptor
    {
        public string Name { get; set; }
    }

    /// <summary>Answers from the graph's Linting block: one failed result per counted warning or error.</summary>
    public class LinterManager
    {
        public LinterManager(JToken linting)
        {
            ActiveLinter = new LinterDescriptor { Name = (string)linting?["activeLinter"] ?? "None" };
            // No rule is run. One failed result is made per saved errorCount, then one per
            // warningCount, with errors first. The host's manager instead evaluates the active
            // linter's rules against the graph.
            RuleEvaluationResults = Enumerable.Repeat(SeverityCodesEnum.Error, (int?)linting?["errorCount"] ?? 0)
                .Concat(Enumerable.Repeat(SeverityCodesEnum.Warning, (int?)linting?["warningCount"] ?? 0))
                .Select(s => new RuleEvaluationResult { Status = RuleEvaluationStatusEnum.Failed, SeverityCode = s }).ToList();
        }

        public LinterDescriptor ActiveLinter { get; }
        public IEnumerable<RuleEvaluationResult> RuleEvaluationResults { get; }
    }
}

namespace Dynamo.Graph.Notes
{
    public class NoteModel
    {
        public string Text { get; set; }
        public NodeModel PinnedNode { get; set; }
    }
}

namespace Dynamo.Graph.Connectors
{
    public class ConnectorModel
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public PortModel Start { get; set; }
        public PortModel End { get; set; }
    }

    public class ConnectorConverter : JsonConverter
    {
        public ConnectorConverter(Dynamo.Interfaces.ILogger logger)
        {
        }

        public override bool CanConvert(Type objectType) => objectType == typeof(ConnectorModel);
        /// <summary>
        /// This converter only writes, and its logger argument is ignored. The host's connector
        /// converter also reads connectors from graph JSON.
        /// </summary>
        public override bool CanRead => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var connector = (ConnectorModel)value;
            new JObject { ["Start"] = connector.Start.GUID, ["End"] = connector.End.GUID, ["Id"] = connector.Id }.WriteTo(writer);
        }
    }
}

namespace Dynamo.Graph.Workspaces
{
    using Dynamo.Graph.Connectors;
    using Dynamo.Graph.Notes;

    public class ExtensionData
    {
        public string Name { get; set; }
        public Dictionary<string, string> Data { get; set; }
    }

    /// <summary>The graph's View section: camera, node views and notes.</summary>
    public class ExtraWorkspaceViewInfo
    {
        public object Camera { get; set; }
        public JArray NodeViews { get; set; }
        public JArray Annotations { get; set; }

        public static ExtraWorkspaceViewInfo ExtraWorkspaceViewInfoFromJson(string json)
        {
            var view = JObject.Parse(json)["View"];
            return new ExtraWorkspaceViewInfo
            {
                Camera = view?["Camera"],
                NodeViews = view?["NodeViews"] as JArray,
                Annotations = view?["Annotations"] as JArray
            };
        }
    }

    /// <summary>
    /// Stands for a node whose ConcreteType is not known here; it keeps its JSON and writes it back.
    /// </summary>
    public class DummyNode : NodeModel
    {
        public JObject OriginalNodeContent { get; set; }
    }

    public partial class WorkspaceModel
    {
        private readonly List<NodeModel> _nodes = new List<NodeModel>();
        private readonly List<NoteModel> _notes = new List<NoteModel>();
        internal readonly List<ConnectorModel> Connectors = new List<ConnectorModel>();
        internal Dynamo.Models.DynamoModel Owner;
        internal JArray NodeLibraryDependencyData;
        internal JToken Camera;
        internal string Uuid = Guid.NewGuid().ToString();

        public IEnumerable<NodeModel> Nodes => _nodes;
        public IEnumerable<NoteModel> Notes => _notes;
        public string FileName { get; set; }
        public string Name { get; set; } = "Home";
        public string Author { get; set; }
        public string Description { get; set; }
        public string Thumbnail { get; set; }
        public Uri GraphDocumentationURL { get; set; }
        public string FromJsonGraphId { get; set; }
        public List<ExtensionData> ExtensionData { get; } = new List<ExtensionData>();
        public LinterManager linterManager { get; set; } = new LinterManager(null);

        public static string ComputeGraphIdFromJson(string json)
        {
            return (string)JObject.Parse(json)["Uuid"];
        }

        /// <summary>Builds a workspace from graph JSON; the View section is applied separately.</summary>
        internal static HomeWorkspaceModel FromJson(string json, Dynamo.Models.DynamoModel owner)
        {
            var graph = JObject.Parse(json);
            var workspace = new HomeWorkspaceModel
            {
                Owner = owner,
                Uuid = (string)graph["Uuid"] ?? Guid.NewGuid().ToString(),
                Name = (string)graph["Name"],
                Description = (string)graph["Description"],
                Author = (string)graph["Author"],
                Thumbnail = (string)graph["Thumbnail"],
                GraphDocumentationURL = Uri.TryCreate((string)graph["GraphDocumentationURL"], UriKind.Absolute, out var url) ? url : null,
                linterManager = new LinterManager(graph["Linting"]),
                NodeLibraryDependencyData = graph["NodeLibraryDependencies"] as JArray
            };
            workspace.ExtensionData.AddRange((graph["ExtensionWorkspaceData"] ?? new JArray()).Select(e => e.ToObject<ExtensionData>()));

            foreach (JObject nodeJson in graph["Nodes"] ?? new JArray())
            {
                var typeName = ((string)nodeJson["ConcreteType"] ?? string.Empty).Split(',')[0].Trim();
                var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null && typeof(NodeModel).IsAssignableFrom(t) && !t.IsAbstract);
                var node = type == null ? new DummyNode { OriginalNodeContent = nodeJson } : (NodeModel)Activator.CreateInstance(type);
                node.GUID = Guid.Parse((string)nodeJson["Id"]);
                node.Name = type?.Name ?? typeName;
                node.InPorts.AddRange((nodeJson["Inputs"] ?? new JArray()).Select(p => new PortModel(Guid.Parse((string)p["Id"]), node)));
                node.OutPorts.AddRange((nodeJson["Outputs"] ?? new JArray()).Select(p => new PortModel(Guid.Parse((string)p["Id"]), node)));
                node.ReadJson(nodeJson);
                workspace._nodes.Add(node);
            }

            var ports = workspace._nodes.SelectMany(n => n.InPorts.Concat(n.OutPorts)).ToDictionary(p => p.GUID);
            foreach (var connector in graph["Connectors"] ?? new JArray())
            {
                if (ports.TryGetValue(Guid.Parse((string)connector["Start"]), out var start) && ports.TryGetValue(Guid.Parse((string)connector["End"]), out var end))
                {
                    workspace.Connectors.Add(new ConnectorModel { Start = start, End = end });
                }
            }

            return workspace;
        }

        public void UpdateWithExtraWorkspaceViewInfo(ExtraWorkspaceViewInfo info)
        {
            if (info == null)
            {
                return;
            }

            Camera = info.Camera as JToken;
            foreach (var view in info.NodeViews ?? new JArray())
            {
                var node = FindNode((string)view["Id"]);
                if (node != null)
                {
                    node.Name = (string)view["Name"] ?? node.Name;
                    node.IsSetAsInput = (bool?)view["IsSetAsInput"] ?? false;
                    node.IsSetAsOutput = (bool?)view["IsSetAsOutput"] ?? false;
                    node.IsVisible = (bool?)view["ShowGeometry"] ?? true;
                }
            }

            _notes.Clear();
            _notes.AddRange((info.Annotations ?? new JArray()).Select(a => new NoteModel { Text = (string)a["Title"], PinnedNode = FindNode((string)a["PinnedNode"]) }));
        }

        private NodeModel FindNode(string id)
        {
            return Guid.TryParse(id, out var guid) ? _nodes.FirstOrDefault(n => n.GUID == guid) : null;
        }

        public string ToJson(EngineController engine)
        {
            var json = JObject.Parse(JsonConvert.SerializeObject(this, new JsonSerializerSettings
            {
                Converters = { new ConnectorConverter(null), new WorkspaceWriteConverter(engine), new DummyNodeWriteConverter() }
            }));
            foreach (JObject node in json["Nodes"])
            {
                node["ConcreteType"] = node["$type"];
                node.Remove("$type");
            }

            return json.ToString();
        }
    }

    public class HomeWorkspaceModel : WorkspaceModel
    {
        public EngineController EngineController => Owner?.EngineController;

        /// <summary>
        /// Evaluates every node in dependency order. A node that cannot be evaluated is left in
        /// Warning, one whose computation throws in Error, each with a message.
        /// </summary>
        public void Run()
        {
            // Nodes are evaluated at once and in place, using this stub's Evaluate methods. The
            // host's Run hands the graph to its engine and scheduler instead.
            var done = new HashSet<NodeModel>();
            var pending = Nodes.ToList();
            while (pending.Any())
            {
                var ready = pending.Where(n => Sources(n).All(s => s == null || done.Contains(s))).ToList();
                if (!ready.Any())
                {
                    ready = pending.ToList();
                }

                foreach (var node in ready)
                {
                    var inputs = Sources(node).Select(s => s?.CachedValue).ToList();
                    try
                    {
                        node.CachedValue = new MirrorData(node.Evaluate(inputs));
                        node.SetState(ElementState.Active);
                    }
                    catch (Exception e)
                    {
                        node.CachedValue = null;
                        node.SetState(e is InvalidOperationException ? ElementState.Warning : ElementState.Error, e.Message);
                    }

                    done.Add(node);
                    pending.Remove(node);
                }
            }
        }

        private IEnumerable<NodeModel> Sources(NodeModel node)
        {
            return node.InPorts.Select(p => Connectors.FirstOrDefault(c => c.End == p)?.Start.Owner);
        }
    }

    /// <summary>Writes a workspace as graph JSON, each node with its type under "$type" and its current value.</summary>
    public class WorkspaceWriteConverter : JsonConverter
    {
        /// <summary>
        /// The engine is ignored, so "Bindings" is always written as an empty array. The host's
        /// writer fills it with trace data taken from the engine.
        /// </summary>
        public WorkspaceWriteConverter(EngineController engine)
        {
        }

        public override bool CanConvert(Type objectType) => typeof(WorkspaceModel).IsAssignableFrom(objectType);
        public override bool CanRead => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var workspace = (WorkspaceModel)value;
            var nodes = workspace.Nodes.Select(n => serializer.Converters.Any(c => c.CanConvert(n.GetType())) ? JToken.FromObject(n, serializer) : WriteNode(n));
            new JObject
            {
                ["Uuid"] = workspace.Uuid,
                ["Name"] = workspace.Name,
                ["Description"] = workspace.Description,
                ["Author"] = workspace.Author,
                ["Thumbnail"] = workspace.Thumbnail,
                ["GraphDocumentationURL"] = workspace.GraphDocumentationURL?.ToString(),
                ["ExtensionWorkspaceData"] = JArray.FromObject(workspace.ExtensionData),
                ["NodeLibraryDependencies"] = workspace.NodeLibraryDependencyData ?? new JArray(),
                ["Nodes"] = new JArray(nodes),
                ["Connectors"] = new JArray(workspace.Connectors.Select(c => JToken.FromObject(c, serializer))),
                ["Inputs"] = new JArray(workspace.Nodes.Where(n => n.IsSetAsInput).Select(n => new JObject { ["Id"] = n.GUID, ["Name"] = n.Name, ["Type"] = n.GetType().Name })),
                ["Bindings"] = new JArray(),
                ["View"] = new JObject
                {
                    ["Dynamo"] = new JObject { ["Version"] = Dynamo.Models.DynamoModel.Version },
                    ["Camera"] = workspace.Camera,
                    ["NodeViews"] = new JArray(workspace.Nodes.Select(n => new JObject
                    {
                        ["Id"] = n.GUID, ["Name"] = n.Name, ["IsSetAsInput"] = n.IsSetAsInput, ["IsSetAsOutput"] = n.IsSetAsOutput, ["ShowGeometry"] = n.IsVisible
                    })),
                    ["Annotations"] = new JArray(workspace.Notes.Select(a => new JObject { ["Title"] = a.Text, ["PinnedNode"] = a.PinnedNode?.GUID.ToString() }))
                }
            }.WriteTo(writer);
        }

        private static JObject WriteNode(NodeModel node)
        {
            var json = new JObject
            {
                ["$type"] = node.GetType().FullName + ", " + node.GetType().Assembly.GetName().Name,
                ["Id"] = node.GUID,
                ["Inputs"] = new JArray(node.InPorts.Select(p => new JObject { ["Id"] = p.GUID })),
                ["Outputs"] = new JArray(node.OutPorts.Select(p => new JObject { ["Id"] = p.GUID }))
            };
            node.WriteJson(json);
            return json;
        }
    }

    public class DummyNodeWriteConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(DummyNode);
        public override bool CanRead => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var content = (JObject)((DummyNode)value).OriginalNodeContent.DeepClone();
            content["$type"] = content["ConcreteType"];
            content.Remove("ConcreteType");
            content.WriteTo(writer);
        }
    }

    /// <summary>The stand-in's nodes carry no typed parameters, so this converter takes no type.</summary>
    public class TypedParameterConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>Resolves references by the objects' ids.</summary>
    public class IdReferenceResolver : Newtonsoft.Json.Serialization.IReferenceResolver
    {
        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();

        public void AddReference(object context, string reference, object value) => _objects[reference] = value;
        public string GetReference(object context, object value) => value is NodeModel n ? n.GUID.ToString() : value.GetHashCode().ToString();
        public bool IsReferenced(object context, object value) => _objects.ContainsValue(value);
        public object ResolveReference(object context, string reference) => _objects.TryGetValue(reference, out var value) ? value : null;
    }
}
