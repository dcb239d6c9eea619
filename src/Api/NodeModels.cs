/*
 * Describes how a node's value is typed and shown. A ValueSchema carries a type name from
 * ForgeDataSchemaType, an optional format string and an optional context. ValueStringContainer is
 * a display tree for the value. NodeTypeProperties subclasses add camera, slider, dropdown and
 * host-selection data.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DynamoPlayer.Models
{
    public class ValueSchema
    {
        /// <summary>
        /// The only constructor takes the type, so Json.NET passes the JSON type member into it by
        /// parameter name.
        /// </summary>
        public ValueSchema(string type)
        {
            Type = type;
        }

        public string Type { get; set; }
        /// <summary>
        /// Format is a string rather than the enum; ToSerializedValue gives its text for a
        /// ValueSchemaFormat, so FILE_PATH gives "file-path".
        /// </summary>
        public string Format { get; set; }
        public ValueSchemaContext? Context { get; set; }
    }

    public static class ForgeDataSchemaType
    {
        public const string STRING = "string";
        public const string NUMBER_FORGE_ID = "number";
        public const string INTEGER_FORGE_ID = "integer";
        public const string LONG_FORGE_ID = "long";
        public const string BOOLEAN = "boolean";
    }

    /// <summary>
    /// This enum has no StringEnumConverter, so serialized directly it would be a number;
    /// ToSerializedValue gives its text form.
    /// </summary>
    public enum ValueSchemaFormat
    {
        URI_DATA,
        URI_MODEL,
        FILE_PATH,
        DIRECTORY_PATH
    }

    public static class ValueSchemaFormatExtensions
    {
        /// <summary>
        /// Lower case with dashes, for example DIRECTORY_PATH gives "directory-path".
        /// </summary>
        public static string ToSerializedValue(this ValueSchemaFormat format) =>
            format.ToString().ToLowerInvariant().Replace('_', '-');
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum ValueSchemaContext
    {
        OBJECT,
        OBJECT_COLLECTION
    }

    /// <summary>
    /// A display tree: each entry has its text, its key path from the root and, for lists and
    /// dictionaries, its children by key.
    /// </summary>
    public class ValueStringContainer
    {
        public string Value { get; set; }
        public List<string> Path { get; set; }
        /// <summary>
        /// Items stays null for a single value, as SingleValueContainer leaves it.
        /// </summary>
        public Dictionary<string, ValueStringContainer> Items { get; set; }
    }

    public class Watch3dProperties : NodeTypeProperties
    {
        public Camera Camera { get; set; }
    }

    public class Camera
    {
        public Vector Position { get; set; }
        public Vector Look { get; set; }
    }

    public class Vector
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public class SliderProperties : NodeTypeProperties
    {
        public double MinimumValue { get; set; }
        public double MaximumValue { get; set; }
        public double StepValue { get; set; }
        public SliderNumberType NumberType { get; set; }
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum SliderNumberType
    {
        INTEGER,
        FLOAT
    }

    public class DropdownProperties : NodeTypeProperties
    {
        public List<string> Options { get; set; }
    }

    public class HostSelectionProperties : NodeTypeProperties
    {
    }
}
