/*
 * Defines the data that the player's requests take and return. Targets name the graph to act on;
 * folder, trust, subscription and analytics bodies carry settings; and graph information, run
 * results and node descriptions come back. GraphTarget and CallbackEvent are abstract and used
 * only through subclasses, so reading their JSON needs a type name. Nullable members may be left
 * out, and the example console's writer drops null members. Converters builds a single-leaf
 * display value and the JSON text of an inline graph.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DynamoPlayer.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DynamoPlayer
{
    /// <summary>
    /// The class is abstract, so a reader needs a type hint, such as a $type entry, to choose
    /// PathGraphTarget, JsonGraphTarget or CurrentGraphTarget.
    /// </summary>
    public abstract class GraphTarget
    {
        /// <summary>
        /// The name ends in Path, so the example console makes it a full path, as it does for
        /// PathGraphTarget.Path.
        /// </summary>
        public string DependenciesPath { get; set; }
        public bool? ForceReopen { get; set; }
    }

    public class PathGraphTarget : GraphTarget
    {
        public string Path { get; set; }
    }

    /// <summary>
    /// A graph given inline, either as JSON text (Contents) or as an object (Graph).
    /// </summary>
    public class JsonGraphTarget : GraphTarget
    {
        public string Contents { get; set; }
        public object Graph { get; set; }
    }

    /// <summary>
    /// The class has no members of its own; its type alone selects the target.
    /// </summary>
    public class CurrentGraphTarget : GraphTarget
    {
    }

    public class Body
    {
        /// <summary>
        /// The id is nullable, so a body without a process id can be told apart from id 0.
        /// </summary>
        public int? ProcessId { get; set; }
    }

    public class FolderPath
    {
        public string Path { get; set; }
    }

    public class Response
    {
        public bool IsTrusted { get; set; }
    }

    public class ServerInfo
    {
        public string ApiVersion { get; set; }
        public string PlayerVersion { get; set; }
        public string DynamoVersion { get; set; }
        public string Host { get; set; }
    }

    public class AnalyticsEvent
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int? Value { get; set; }
        /// <summary>
        /// Attributes starts empty, so it is not null unless a caller sets it to null.
        /// </summary>
        public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();
    }

    public class WebhookSubscription
    {
        public string Url { get; set; }
        public List<string> Events { get; set; }
    }

    /// <summary>
    /// Derived events go out through IPlayerHost.SendToSubscribers, and the example console prints
    /// each one with its type name, as in "event DocumentNameEvent {...}".
    /// </summary>
    public abstract class CallbackEvent
    {
    }

    public class DocumentNameEvent : CallbackEvent
    {
        public string DocumentName { get; set; }
    }

    /// <summary>
    /// Every flag and Order are nullable, so a folder body may carry only some of them.
    /// </summary>
    public class GraphFolder
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Path { get; set; }
        public bool? IsDefault { get; set; }
        public bool? IsRemovable { get; set; }
        public bool? IsValid { get; set; }
        public int? Order { get; set; }
    }

    public class GraphFolderInfoRequest
    {
        public string Path { get; set; }
        public GraphInfoOptions Data { get; set; }
    }

    public class GraphInfoRequest
    {
        public GraphTarget Target { get; set; }
        public GraphInfoOptions Data { get; set; }
    }

    /// <summary>
    /// Selects the parts of a GraphInfo to fill in.
    /// </summary>
    public class GraphInfoOptions
    {
        public bool? Inputs { get; set; }
        public bool? Outputs { get; set; }
        public bool? Issues { get; set; }
        public bool? Status { get; set; }
        public bool? Dependencies { get; set; }
        public bool? Metadata { get; set; }
    }

    /// <summary>
    /// Every member is a reference or nullable type, so a part that is not filled stays null and is
    /// left out by a writer that ignores nulls, such as the example console's writer.
    /// </summary>
    public class GraphInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<Node> Inputs { get; set; }
        public List<Node> Outputs { get; set; }
        public List<NodeIssue> Issues { get; set; }
        public GraphStatus? Status { get; set; }
        public List<GraphDependency> Dependencies { get; set; }
        public GraphMetadata Metadata { get; set; }
    }

    public class GraphMetadata
    {
        public string Author { get; set; }
        public string Description { get; set; }
        public string DynamoVersion { get; set; }
        public string Thumbnail { get; set; }
        public Uri Url { get; set; }
        public RunEnvironment RunEnvironment { get; set; }
        public IDictionary<string, string> CustomProperties { get; set; }
    }

    public class RunEnvironment
    {
        public RunEnvironmentType Environment { get; set; }
        public bool IsValid { get; set; }
    }

    /// <summary>
    /// As on the other enums here, StringEnumConverter reads and writes member names, so renaming a
    /// member changes the wire format.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum RunEnvironmentType
    {
        GenerativeDesign,
        CdnGenerativeDesign
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum GraphStatus
    {
        ReadyForEval,
        Busy,
        Error,
        RequiredInputMissing
    }

    public class GraphDependency
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public GraphDependencyType Type { get; set; }
        public GraphDependencyState State { get; set; }
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum GraphDependencyType
    {
        Custom,
        Custom3rdParty,
        OOTB,
        PythonEngine,
        PythonStandardLibrary,
        ZeroTouch
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum GraphDependencyState
    {
        Loaded,
        Warning,
        Missing,
        IncorrectVersion,
        RequiresRestart
    }

    public class RunGraph
    {
        public GraphTarget Target { get; set; }
        /// <summary>
        /// Each entry sets one input node, found by NodeId, from a string value.
        /// </summary>
        public List<NodeValue> Inputs { get; set; }
        public bool? IgnoreInputs { get; set; }
        public GraphInfoOptions ResultData { get; set; }
        public bool? GetContents { get; set; }
        public bool? GetGeometry { get; set; }
        public bool? GetImage { get; set; }
    }

    public class NodeValue
    {
        public Guid NodeId { get; set; }
        public string Value { get; set; }
    }

    public class GraphResult
    {
        public GraphInfo Info { get; set; }
        public string Contents { get; set; }
        public List<GeometryData> Geometry { get; set; }
        public string Image { get; set; }
    }

    /// <summary>
    /// One base64 glTF string per render package of the node.
    /// </summary>
    public class GeometryData
    {
        public string Id { get; set; }
        public List<string> GeometryEntries { get; set; }
    }

    public class RunNodeResult
    {
        public Node Node { get; set; }
        public List<NodeIssue> Issues { get; set; }
    }

    public class Node
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Value holds the node's value as an object of any type, while ValueString holds its text
        /// as a display tree.
        /// </summary>
        public object Value { get; set; }
        public ValueStringContainer ValueString { get; set; }
        public ValueSchema ValueSchema { get; set; }
        /// <summary>
        /// The property is declared as the abstract NodeTypeProperties, so the concrete kind, such
        /// as SliderProperties, is known only from the object's runtime type.
        /// </summary>
        public NodeTypeProperties NodeTypeProperties { get; set; }
    }

    /// <summary>
    /// Base of the extra, node-kind specific data sent with a node.
    /// </summary>
    public abstract class NodeTypeProperties
    {
    }

    public class NodeIssue
    {
        public NodeIssueType Type { get; set; }
        public string Message { get; set; }
        public Guid NodeId { get; set; }
        public string NodeName { get; set; }
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum NodeIssueType
    {
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// SingleValueContainer formats with the invariant culture, so 1.5 gives "1.5" whatever the
    /// machine's culture; null gives a leaf whose Value is null, and Path and Items stay null.
    /// ToContentsString treats an empty Contents like a missing one, and if Graph is also null the
    /// result is the JSON text null.
    /// </summary>
    public static class Converters
    {
        /// <summary>
        /// A display tree with one leaf; non-string values get their invariant text.
        /// </summary>
        public static ValueStringContainer SingleValueContainer(object value) => new ValueStringContainer
        {
            Value = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture)
        };

        /// <summary>
        /// Contents wins when set; otherwise the Graph object is serialized.
        /// </summary>
        public static string ToContentsString(JsonGraphTarget target) =>
            string.IsNullOrEmpty(target.Contents) ? JsonConvert.SerializeObject(target.Graph) : target.Contents;
    }
}
