// Stand-in for the host program's node model and its built-in node classes (inputs, watches,
// drop-downs, selections, function and code block nodes), written from what src/ calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Dynamo.Graph.Nodes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProtoCore.AST.AssociativeAST;
using ProtoCore.Mirror;

namespace Dynamo.Graph
{
    /// <summary>
    /// Imitates the host's node model in a simpler form: each node reads and writes its own fields
    /// of the graph JSON, takes new values as text through UpdateValue, and computes its value in
    /// Evaluate from the MirrorData reaching its inputs.
    /// </summary>
    public enum SaveContext { File, Copy, Save }
}

namespace ProtoCore.AST.AssociativeAST
{
    public class IdentifierNode
    {
        public IdentifierNode(string name)
        {
            Name = name;
            Value = name;
        }

        public string Name { get; }
        public string Value { get; }
    }
}

namespace ProtoCore.Mirror
{
    /// <summary>
    /// A node's computed value; lists (but not strings or dictionaries) are collections.
    /// </summary>
    public class MirrorData
    {
        public MirrorData(object data)
        {
            Data = data;
        }

        public object Data { get; }

        public bool IsCollection => Data is System.Collections.IEnumerable && !(Data is string) && !(Data is System.Collections.IDictionary);

        public IEnumerable<MirrorData> GetElements()
        {
            return IsCollection ? ((System.Collections.IEnumerable)Data).Cast<object>().Select(o => new MirrorData(o)).ToList() : new List<MirrorData>();
        }
    }
}

namespace Dynamo.Graph.Nodes
{
    public enum ElementState { Dead, Active, Warning, PersistentWarning, Error, Info }

    public class NodeInfo
    {
        public NodeInfo(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class PortModel
    {
        public PortModel(Guid guid, NodeModel owner)
        {
            GUID = guid;
            Owner = owner;
        }

        public Guid GUID { get; }
        public NodeModel Owner { get; }
    }

    /// <summary>
    /// Base of every node. Subclasses read and write their value fields of the graph JSON, take
    /// new values from UpdateModelValueCommand and compute their value from their inputs.
    /// </summary>
    public abstract class NodeModel
    {
        private readonly List<NodeInfo> _infos = new List<NodeInfo>();

        public Guid GUID { get; internal set; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool IsSetAsInput { get; set; }
        public bool IsSetAsOutput { get; set; }
        public virtual bool IsInputNode => false;
        public virtual bool IsOutputNode => true;
        public ElementState State { get; set; } = ElementState.Active;
        public IEnumerable<NodeInfo> NodeInfos => _infos;
        public MirrorData CachedValue { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool ShouldDisplayPreview { get; set; } = true;
        public bool IsFrozen { get; set; }
        public List<PortModel> InPorts { get; } = new List<PortModel>();
        public List<PortModel> OutPorts { get; } = new List<PortModel>();

        public IdentifierNode AstIdentifierForPreview => new IdentifierNode("var_" + GUID.ToString("N"));

        public IdentifierNode GetAstIdentifierForOutputIndex(int outputIndex)
        {
            return outputIndex < OutPorts.Count ? new IdentifierNode(AstIdentifierForPreview.Name + "_" + outputIndex) : null;
        }

        public void SetState(ElementState state, string message = null)
        {
            State = state;
            _infos.Clear();
            if (message != null)
            {
                _infos.Add(new NodeInfo(message));
            }
        }

        public XmlElement Serialize(XmlDocument document, SaveContext context)
        {
            // Only the element name, which is the type's full name, and the guid attribute are
            // written here, and subclasses add little beyond that. The host's node XML carries
            // further attributes, such as the node's name and position.
            var element = document.CreateElement(GetType().FullName);
            element.SetAttribute("guid", GUID.ToString());
            SerializeCore(element, context);
            return element;
        }

        protected virtual void SerializeCore(XmlElement element, SaveContext context)
        {
        }

        /// <summary>Reads the node's own fields from its entry in the graph's Nodes.</summary>
        protected internal virtual void ReadJson(JObject json)
        {
        }

        /// <summary>Writes the node's own fields into its entry in the graph's Nodes.</summary>
        protected internal virtual void WriteJson(JObject json)
        {
        }

        /// <summary>Sets a property from text, as UpdateModelValueCommand asks; false when it does not apply.</summary>
        protected internal virtual bool UpdateValue(string name, string value)
        {
            return false;
        }

        /// <summary>Computes the node's value from the values reaching its inputs (null where unconnected).</summary>
        protected internal virtual object Evaluate(IList<MirrorData> inputs)
        {
            throw new InvalidOperationException("This node cannot be evaluated by the host stand-in.");
        }

        protected static object Input(IList<MirrorData> inputs, int index)
        {
            var data = index < inputs.Count ? inputs[index] : null;
            if (data == null)
            {
                throw new InvalidOperationException("Input " + index + " has no value.");
            }

            return data.Data;
        }
    }

    /// <summary>Nodes that give a value of their own and may be set as inputs of a graph.</summary>
    public abstract class InputNode<T> : NodeModel
    {
        public override bool IsInputNode => true;
        public T Value { get; set; }

        protected internal override void ReadJson(JObject json)
        {
            Value = json["InputValue"] is JToken token && token.Type != JTokenType.Null ? token.ToObject<T>() : default;
        }

        protected internal override void WriteJson(JObject json)
        {
            json["InputValue"] = Value == null ? JValue.CreateNull() : JToken.FromObject(Value);
        }

        protected internal override bool UpdateValue(string name, string value)
        {
            if (name != "Value")
            {
                return false;
            }

            Value = Parse(value);
            return true;
        }

        protected virtual T Parse(string text)
        {
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        protected internal override object Evaluate(IList<MirrorData> inputs)
        {
            return Value;
        }
    }

    /// <summary>
    /// The code is stored and written back but never run. Evaluate is inherited from the base
    /// class, so evaluating this node throws, whereas the host compiles and runs the code.
    /// </summary>
    public class CodeBlockNodeModel : NodeModel
    {
        public string Code { get; set; }

        protected internal override void ReadJson(JObject json)
        {
            Code = (string)json["Code"];
        }

        protected internal override void WriteJson(JObject json)
        {
            json["Code"] = Code;
        }
    }
}

namespace Dynamo.Graph.Nodes.ZeroTouch
{
    /// <summary>
    /// Calls the public static .NET method that its FunctionSignature names, such as
    /// "Some.Namespace.Type.Method@double,double".
    /// </summary>
    public class DSFunction : NodeModel
    {
        public string FunctionSignature { get; set; }

        protected internal override void ReadJson(JObject json)
        {
            FunctionSignature = (string)json["FunctionSignature"];
        }

        protected internal override void WriteJson(JObject json)
        {
            json["FunctionSignature"] = FunctionSignature;
        }

        protected internal override object Evaluate(IList<MirrorData> inputs)
        {
            var parts = (FunctionSignature ?? string.Empty).Split('@');
            var dot = parts[0].LastIndexOf('.');
            var typeName = dot > 0 ? parts[0].Substring(0, dot) : parts[0];
            var methodName = parts[0].Substring(dot + 1);
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null)
                ?? throw new InvalidOperationException("Type " + typeName + " not found.");
            var args = Enumerable.Range(0, InPorts.Count).Select(i => Input(inputs, i)).ToArray();
            // Among overloads, the one whose parameter types match the signature's is taken first.
            var typeNames = parts.Length > 1 ? parts[1].Split(',') : new string[0];
            var method = type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .Where(m => m.Name == methodName && m.GetParameters().Length == args.Length)
                .OrderBy(m => m.GetParameters().Zip(typeNames, (p, n) => Matches(p.ParameterType, n.Trim())).All(b => b) ? 0 : 1)
                .FirstOrDefault() ?? throw new InvalidOperationException("Method " + parts[0] + " not found.");
            // Each argument is only converted to its parameter's type. A list reaching a
            // single-value parameter makes Convert.ChangeType throw, unlike the host, which
            // replicates the call over the list's items.
            var parameters = method.GetParameters();
            for (int i = 0; i < args.Length; i++)
            {
                args[i] = ConvertArgument(args[i], parameters[i].ParameterType);
            }

            try
            {
                return method.Invoke(null, args);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        private static bool Matches(Type type, string name)
        {
            var aliases = new Dictionary<string, Type> { ["double"] = typeof(double), ["int"] = typeof(int), ["long"] = typeof(long), ["bool"] = typeof(bool), ["string"] = typeof(string) };
            return name == "var" || type.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || type.FullName == name || aliases.TryGetValue(name, out var alias) && alias == type;
        }

        private static object ConvertArgument(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }

            // A single value reaching a list parameter is passed as a list of one.
            var elementType = type.IsArray ? type.GetElementType()
                : type.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(type) ? type.GetGenericArguments()[0] : null;
            if (elementType != null)
            {
                var items = value is System.Collections.IEnumerable e && !(value is string) ? e.Cast<object>() : new[] { value };
                var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
                foreach (var item in items)
                {
                    list.Add(ConvertArgument(item, elementType));
                }

                return type.IsArray ? list.GetType().GetMethod("ToArray").Invoke(list, null) : list;
            }

            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}

namespace CoreNodeModels.Input
{
    public class DoubleInput : InputNode<string>
    {
        protected override string Parse(string text)
        {
            return text;
        }

        protected internal override object Evaluate(IList<MirrorData> inputs)
        {
            // Only a plain number parses here. The host's number input also accepts range and
            // sequence expressions.
            return double.Parse(Value, CultureInfo.InvariantCulture);
        }
    }

    public class StringInput : InputNode<string>
    {
    }

    public class String : InputNode<string>
    {
    }

    public class BoolSelector : InputNode<bool>
    {
        protected override bool Parse(string text)
        {
            return bool.Parse(text);
        }
    }

    public abstract class FileSystemBrowser : InputNode<string>
    {
        protected FileSystemBrowser()
        {
            Value = string.Empty;
        }

        protected internal override void ReadJson(JObject json)
        {
            base.ReadJson(json);
            Value ??= string.Empty;
        }
    }

    public class Filename : FileSystemBrowser
    {
    }

    public class DirectoryBrowser : FileSystemBrowser
    {
    }

    public abstract class SliderBase<T> : InputNode<T> where T : IComparable<T>
    {
        public T Min { get; set; }
        public T Max { get; set; }
        public T Step { get; set; }

        protected internal override void ReadJson(JObject json)
        {
            base.ReadJson(json);
            Min = json["MinimumValue"].ToObject<T>();
            Max = json["MaximumValue"].ToObject<T>();
            Step = json["StepValue"].ToObject<T>();
        }

        protected internal override void WriteJson(JObject json)
        {
            base.WriteJson(json);
            json["MinimumValue"] = JToken.FromObject(Min);
            json["MaximumValue"] = JToken.FromObject(Max);
            json["StepValue"] = JToken.FromObject(Step);
        }
    }

    public class IntegerSlider : SliderBase<int>
    {
    }

    public class IntegerSlider64Bit : SliderBase<long>
    {
    }

    public class DoubleSlider : SliderBase<double>
    {
    }
}

namespace CoreNodeModels
{
    public class DynamoDropDownItem
    {
        public DynamoDropDownItem(string name, object item)
        {
            Name = name;
            Item = item;
        }

        public string Name { get; }
        public object Item { get; }
    }

    /// <summary>A drop-down whose items come from the graph's "Items" list of names; its value is the selected name.</summary>
    public class DSDropDownBase : NodeModel
    {
        public override bool IsInputNode => true;
        public List<DynamoDropDownItem> Items { get; } = new List<DynamoDropDownItem>();
        public int SelectedIndex { get; set; } = -1;

        protected internal override void ReadJson(JObject json)
        {
            // Here the items come from an "Items" list saved in the graph. The host's drop-downs
            // build their own item lists and do not read them from the graph.
            Items.Clear();
            Items.AddRange((json["Items"] ?? new JArray()).Select(i => new DynamoDropDownItem((string)i, (string)i)));
            SelectedIndex = (int?)json["SelectedIndex"] ?? -1;
        }

        protected internal override void WriteJson(JObject json)
        {
            json["Items"] = new JArray(Items.Select(i => i.Name));
            json["SelectedIndex"] = SelectedIndex;
        }

        protected internal override bool UpdateValue(string name, string value)
        {
            if (name != "Value")
            {
                return false;
            }

            // The client sends the index, alone or as "index:name".
            SelectedIndex = int.Parse(value.Split(':')[0], CultureInfo.InvariantCulture);
            return true;
        }

        protected internal override object Evaluate(IList<MirrorData> inputs)
        {
            return SelectedIndex >= 0 && SelectedIndex < Items.Count ? Items[SelectedIndex].Item : throw new InvalidOperationException("Nothing is selected.");
        }
    }

    /// <summary>A node that selects host elements by id.</summary>
    public abstract class SelectionBase<TSelection, TResult> : NodeModel
    {
        public override bool IsInputNode => true;
        public List<TSelection> Selection { get; } = new List<TSelection>();
        public string Text => Selection.Any() ? string.Join(", ", Selection) : "Nothing selected.";

        public void Select(object parameters)
        {
            Selection.Clear();
            if (parameters is System.Collections.IEnumerable items && !(parameters is string))
            {
                Selection.AddRange(items.Cast<object>().Select(ToSelection));
            }
            else if (parameters != null)
            {
                Selection.Add(ToSelection(parameters));
            }

            SetState(Selection.Any() ? ElementState.Active : ElementState.Warning, Selection.Any() ? null : Text);
        }

        protected abstract TSelection ToSelection(object item);

        protected override void SerializeCore(XmlElement element, Dynamo.Graph.SaveContext context)
        {
            foreach (var item in Selection)
            {
                var instance = element.OwnerDocument.CreateElement("instance");
                instance.SetAttribute("id", item.ToString());
                element.AppendChild(instance);
            }
        }

        protected internal override void ReadJson(JObject json)
        {
            Select(json["InstanceId"]?.ToObject<List<string>>());
        }

        protected internal override void WriteJson(JObject json)
        {
            json["InstanceId"] = new JArray(Selection.Select(s => s.ToString()));
        }

        protected internal override bool UpdateValue(string name, string value)
        {
            if (name != "Value")
            {
                return false;
            }

            // Ids come as a JSON array or as text separated by commas.
            Select(value.TrimStart().StartsWith("[") ? JsonConvert.DeserializeObject<List<string>>(value)
                : value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList());
            return true;
        }

        protected internal override object Evaluate(IList<MirrorData> inputs)
        {
            return Selection.ToList();
        }
    }

    public class ElementSelection : SelectionBase<string, string>
    {
        protected override string ToSelection(object item)
        {
            return item.ToString();
        }
    }

    /// <summary>Passes on what reaches its input.</summary>
    public class Watch : NodeModel
    {
        protected internal override object Evaluate(IList<MirrorData> inputs)
        {
            return Input(inputs, 0);
        }
    }

    public class WatchImageCore : Watch
    {
    }

    /// <summary>Passes on its input; SelectedString names the data type, IsList whether a list is expected.</summary>
    public class DefineData : Watch
    {
        public override bool IsInputNode => true;
        public string SelectedString { get; set; }
        public bool IsList { get; set; }

        protected internal override void ReadJson(JObject json)
        {
            SelectedString = (string)json["SelectedString"];
            IsList = (bool?)json["IsList"] ?? false;
        }

        protected internal override void WriteJson(JObject json)
        {
            json["SelectedString"] = SelectedString;
            json["IsList"] = IsList;
        }
    }
}

namespace Watch3DNodeModels
{
    public class Watch3DCamera
    {
        public double EyeX { get; set; }
        public double EyeY { get; set; }
        public double EyeZ { get; set; }
        public double LookX { get; set; }
        public double LookY { get; set; }
        public double LookZ { get; set; }
    }

    public class Watch3D : CoreNodeModels.Watch
    {
        public Watch3DCamera Camera { get; set; } = new Watch3DCamera();

        protected internal override void ReadJson(JObject json)
        {
            Camera = json["Camera"]?.ToObject<Watch3DCamera>() ?? new Watch3DCamera();
        }

        protected internal override void WriteJson(JObject json)
        {
            json["Camera"] = JObject.FromObject(Camera);
        }
    }
}

namespace UnitsUI
{
    public class UnitInput : InputNode<string>
    {
        protected internal override object Evaluate(IList<MirrorData> inputs)
        {
            return double.Parse(Value, CultureInfo.InvariantCulture);
        }
    }

    public class Measure
    {
        public double UnitValue { get; set; }
    }

    public class LengthFromString : NodeModel
    {
        public override bool IsInputNode => true;
        public Measure Measure { get; } = new Measure();

        protected internal override void ReadJson(JObject json)
        {
            Measure.UnitValue = (double?)json["InputValue"] ?? 0;
        }

        protected internal override void WriteJson(JObject json)
        {
            json["InputValue"] = Measure.UnitValue;
        }

        protected internal override bool UpdateValue(string name, string value)
        {
            if (name != "Value")
            {
                return false;
            }

            Measure.UnitValue = double.Parse(value, CultureInfo.InvariantCulture);
            return true;
        }

        protected internal override object Evaluate(IList<MirrorData> inputs)
        {
            return Measure.UnitValue;
        }
    }
}

namespace Dynamo.Wpf.Properties
{
    public static class Resources
    {
        /// <summary>
        /// This is a fixed English text, where the host reads a localized resource string.
        /// </summary>
        public const string BrowserNodeNoFileSelected = "No file selected.";
    }
}
