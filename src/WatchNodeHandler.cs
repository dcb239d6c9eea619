/*
 * Reads a node's cached runtime value in two shapes: a plain object tree to send as a value, and a
 * ValueStringContainer tree for display. GetNodeValueObject turns collections into lists and
 * dictionaries into string-keyed maps, with leaves as strings unless returnObject is set.
 * GetNodeValueString first flattens the mirror into nested lists and raw data, special-cases empty
 * lists and dictionaries, then lets ProcessWatchTree build labelled containers carrying their key
 * paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CoreNodeModels;
using DesignScript.Builtin;
using Dynamo.Configuration;
using Dynamo.Graph.Nodes;
using DynamoPlayer.Models;
using ProtoCore.Mirror;

namespace DynamoPlayer
{
    internal static class WatchNodeHandler
    {
        /// <summary>
        /// Throws on a null node, but returns null for a node whose cached value is null.
        /// </summary>
        public static object GetNodeValueObject(NodeModel node, bool returnObject = false)
        {
            if (node == null)
            {
                throw new ArgumentNullException(nameof(node));
            }

            return GetNodeValueObject(node.CachedValue, returnObject);
        }

        public static ValueStringContainer GetNodeValueString(NodeModel node)
        {
            if (node == null)
            {
                throw new ArgumentNullException(nameof(node));
            }

            if (node.CachedValue == null)
            {
                return null;
            }

            // Collections are expanded recursively into lists, so an empty top-level collection
            // can be caught by the check below before the tree is built.
            var dataValue = GetNodeValue(node.CachedValue);

            // An empty list yields a container with the text "Empty List" and no Items or Path,
            // instead of a "List" node with no children.
            if (dataValue is IList dataList && dataList.Count == 0)
            {
                return new ValueStringContainer
                {
                    Value = "Empty List"
                };
            }

            if (dataValue is IDictionary dataDict && dataDict.Count == 0)
            {
                return new ValueStringContainer
                {
                    Value = "Empty Dictionary"
                };
            }

            return ProcessWatchTree(dataValue);
        }

        private static object GetNodeValue(MirrorData data)
        {
            if (data == null)
            {
                return null;
            }

            // Nested collections become nested lists while leaf data is kept as its runtime
            // object.
            return data.IsCollection ? data.GetElements().Select(GetNodeValue).ToList() : data.Data;
        }

        private static object GetNodeValueObject(MirrorData data, bool returnObject)
        {
            if (data == null)
            {
                return null;
            }

            // Check if data is a Dictionary
            if (data.Data is Dictionary dictionary)
            {
                // A top-level dictionary is handled before the collection check; its nested values
                // go through GetValueObject, which ignores returnObject and always stringifies
                // leaves, e.g. {a: 1.5} gives a map from "a" to "1.5" even when returnObject is
                // true.
                var dict = new Dictionary<string, object>();
                foreach (var key in dictionary.Keys)
                {
                    var value = dictionary.ValueAtKey(key);
                    if (value is Dictionary)
                    {
                        dict.Add(key, GetValueObject(value));
                    }
                    else if (value is IList values)
                    {
                        dict.Add(key, GetValueObject(values));
                    }
                    else
                    {
                        dict.Add(key, value?.ToString());
                    }
                } 

                return dict;
            }

            // For collections returnObject is passed down to each element, so a list of numbers
            // comes back as raw numbers when it is true and as their text otherwise.
            return data.IsCollection ? data.GetElements().Select(x => GetNodeValueObject(x, returnObject)).ToList() : 
                (returnObject ? data.Data : data.Data?.ToString());
        }

        private static object GetValueObject(object data)
        {
            if (data == null)
            {
                return null;
            }
                
            // Check if data is a Dictionary
            if (data is Dictionary dictionary)
            {
                var dict = new Dictionary<string, object>();
                foreach (var key in dictionary.Keys)
                {
                    var value = dictionary.ValueAtKey(key);
                    if (value is Dictionary)
                    {
                        dict.Add(key, GetValueObject(value));
                    }
                    else if (value is IList values)
                    {
                        dict.Add(key, GetValueObject(values));
                    }
                    else
                    {
                        dict.Add(key, value?.ToString());
                    }
                } 

                return dict;
            }

            // Convert data to a list if data is of type IList
            if (data is IList list)
            {
                // Lists are rebuilt element by element, so dictionaries nested inside lists also
                // become string-keyed maps.
                var result = new List<object>();
                foreach (var item in list)
                {
                    result.Add(GetValueObject(item));
                }

                return result;
            }
            
            return data.ToString();
        }

        private static ValueStringContainer ProcessWatchTree(object realItem, 
            List<string> path = null)
        {
            // Each container records its key path from the root, e.g. the second item of the first
            // list sits at ["0","1"]; the root's path is null.
            var item = new ValueStringContainer { Path = path };

            if (realItem == null)
            {
                item.Value = null;
                return item;
            }

            if (realItem is IList list)
            {
                var listLength = list.Count;
                for (var idx = 0; idx < listLength; idx++)
                {
                    if (item.Items == null)
                    {
                        item.Items = new Dictionary<string, ValueStringContainer>();
                    }

                    var key = idx.ToString(CultureInfo.InvariantCulture);
                    // Each child gets its own copy of the path, so sibling paths never share one
                    // list.
                    var itemPath = path == null
                        ? new List<string>()
                        : new List<string>(path);
                    itemPath.Add(key);
                    var childItem = ProcessWatchTree(list[idx], itemPath);

                    item.Items.Add(key, childItem);
                }

                // Items is created only when there is a first element, so a nested empty list gets
                // Value "List" with Items null; dictionaries below follow the same rule.
                item.Value = "List";
                return item;
            }

            if (realItem is Dictionary dictionary)
            {
                foreach (var key in dictionary.Keys)
                {
                    if (item.Items == null)
                    {
                        item.Items = new Dictionary<string, ValueStringContainer>();
                    }

                    var itemPath = path == null ? new List<string>() : new List<string>(path);
                    itemPath.Add(key);
                    var childItem = ProcessWatchTree(dictionary.ValueAtKey(key), itemPath);

                    item.Items.Add(key, childItem);
                }

                item.Value = "Dictionary";
                return item;
            }

            try
            {
                item.Value = realItem.ToString();
                // Objects with an Id property get it appended, e.g. text "Wall" with Id 42 becomes
                // "Wall [42]".
                var idProperty = realItem.GetType().GetProperty("Id");
                if (idProperty != null)
                {
                    item.Value = item.Value + $" [{idProperty.GetValue(realItem, null)}]";
                }
            }
            catch
            {
                // A failing ToString or Id read shows "???" and is logged, so one bad leaf does
                // not stop the rest of the tree.
                item.Value = "???";
                DynamoPlayerLogger.Default?.LogError("exception when converting to string for watch");
            }

            return item;
        }
    }
}
