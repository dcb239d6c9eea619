/*
 * Wraps a node whose type derives from the generic SelectionBase and reaches its Selection, Text
 * and Select members by reflection, so callers need not know the type arguments. Cast and TryCast
 * are the only ways to get a wrapper, and they give null or false for any other node. IsSubclassOf
 * walks the base-type chain, comparing generic definitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CoreNodeModels;
using Dynamo.Graph.Nodes;

namespace DynamoPlayer
{
    public class SelectionBaseNodeHandler
    {
        private readonly NodeModel _node;

        private SelectionBaseNodeHandler(NodeModel node)
        {
            _node = node;
        }

        public IEnumerable<object> Selection
        {
            get
            {
                const string Selection = "Selection";
                // The property value is treated as a non-generic IEnumerable so any element type
                // works, and each element comes back as object.
                var selection = _node.GetType().GetProperty(Selection).GetValue(_node) as System.Collections.IEnumerable;
                return selection.Cast<object>();
            }
        }

        public string Text
        {
            get
            {
                const string Text = "Text";
                return _node.GetType().GetProperty(Text).GetValue(_node) as string;
            }
        }

        /// <summary>
        /// Function to create node instance.
        /// </summary>
        /// <param name="node">Node to convert.</param>
        /// <returns>Returns Node or null if the node given is not subclass of SelectionBase.</returns>
        public static SelectionBaseNodeHandler Cast(NodeModel node)
        {
            if (IsSubclassOf(node.GetType(), typeof(SelectionBase<,>)))
            {
                return new SelectionBaseNodeHandler(node);
            }

            return null;
        }

        public static bool TryCast(NodeModel node, out SelectionBaseNodeHandler selectionBaseNodeHandler)
        {
            selectionBaseNodeHandler = Cast(node);
            return selectionBaseNodeHandler != null;
        }

        public void Select(object parameters)
        {
            const string Select = "Select";

            // Looks up the Select overload that takes a single object parameter and passes the
            // argument through unchanged.
            _node.GetType()
                .GetMethod(Select, new[] { typeof(object) })
                .Invoke(_node, new[] { parameters });
        }

        /// <summary>
        /// A closed type such as SelectionBase&lt;A,B&gt; only equals the open definition after
        /// GetGenericTypeDefinition, so each generic type in the chain is reduced before comparing;
        /// the walk stops at object or a null base.
        /// </summary>
        private static bool IsSubclassOf(Type toCheck, Type generic)
        {
            while (toCheck != null && toCheck != typeof(object))
            {
                var current = toCheck.IsGenericType ? toCheck.GetGenericTypeDefinition() : toCheck;
                if (generic == current)
                {
                    return true;
                }

                toCheck = toCheck.BaseType;
            }

            return false;
        }
    }
}
