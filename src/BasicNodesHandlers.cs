/*
 * Converts Dynamo graph nodes into player Node records. GetNodeRole sorts each node into input,
 * output or other, and DynamoToPlayerNode sends it to ParseInputNode or ParseOutputNode, then
 * stamps the id, name, type name and any pinned note text onto the result. Input parsing maps each
 * known input node kind to a value schema, a raw Value and a display ValueString, adding slider,
 * dropdown or selection properties where they apply. Output parsing encodes image and 3D watch
 * content as base64 and reads every other node's cached value through WatchNodeHandler. GetIssues
 * separately turns a node's state and info messages into issue records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CoreNodeModels;
using CoreNodeModels.Input;
using Dynamo.Configuration;
using Dynamo.Graph.Nodes;
using Dynamo.Models;
using Dynamo.Wpf.Properties;
using DynamoPlayer.Models;
using Watch3DNodeModels;

namespace DynamoPlayer
{
    internal static class BasicNodesHandlers
    {
        /// <summary>
        /// Input and Output come from the node's own flags, or for Output also the renamed-watch
        /// rule; every other node is Other and ends up as a bare Node with identity fields only.
        /// </summary>
        public enum NodeRole
        {
            Input,
            Output,
            Other
        }

        /// <summary>
        /// A browser counts as empty when its Value is the localized no-file-selected placeholder
        /// or has zero length; ParseInputNode then leaves Value and ValueString unset.
        /// </summary>
        public static bool IsEmptyFileOrDir(FileSystemBrowser fsb)
        {
            return fsb.Value == Resources.BrowserNodeNoFileSelected || fsb.Value.Length == 0;
        }

        /// <summary>
        /// Input needs both that the node kind can be an input and that it is currently marked as
        /// one; input is tested first, so a node meeting both the input and output tests is
        /// reported as Input.
        /// </summary>
        public static NodeRole GetNodeRole(NodeModel node)
        {
            if (node.IsInputNode && node.IsSetAsInput)
            {
                return NodeRole.Input;
            }

            if (IsCurrentNodeAnOutput(node))
            {
                return NodeRole.Output;
            }

            return NodeRole.Other;
        }

        /// <summary>
        /// This function could be method of a dynamo node however those
        /// classes are not built as POCOs and not convertible to JSON properly.
        /// </summary>
        public static Node DynamoToPlayerNode(NodeModel dynamoNode, DynamoModel dynamoModel,
            IDynamoPlayerLogger logger, bool getValues)
        {
            var role = GetNodeRole(dynamoNode);
            Node clientNode = null;

            switch (role)
            {
                case NodeRole.Input:
                    clientNode = ParseInputNode(dynamoNode);
                    break;
                case NodeRole.Output:
                    clientNode = ParseOutputNode(dynamoModel, dynamoNode, logger, getValues);
                    break;
            }

            // Other nodes, and input kinds that ParseInputNode does not recognise (it returns null
            // for them), fall through to a plain Node so every node still gets its identity
            // fields.
            if (clientNode == null)
            {
                clientNode = new Node();
            }

            // The parsers never set these identity fields, so they are filled in here for every
            // branch alike.
            clientNode.Id = dynamoNode.GUID;
            clientNode.Name = dynamoNode.Name;
            clientNode.Type = dynamoNode.GetType().Name;

            // Only the first note pinned to this node is used; the null-conditional chain makes
            // notes without a pinned node evaluate to false instead of throwing.
            var note = dynamoModel.CurrentWorkspace.Notes.FirstOrDefault(n => n?.PinnedNode?.GUID.Equals(dynamoNode.GUID) ?? false);
            if (note != null)
            {
                clientNode.Description = note.Text;
            }

            return clientNode;
        }

        /// <summary>
        /// Returns null rather than an empty list for Dead and Active nodes, so callers must
        /// null-check; any other state yields one issue per NodeInfos entry, all sharing one
        /// severity.
        /// </summary>
        public static List<NodeIssue> GetIssues(NodeModel nodeModel)
        {
            if (nodeModel.State == ElementState.Dead || nodeModel.State == ElementState.Active)
            {
                return null;
            }

            // Info is the fallback severity for any state other than the warning and error states
            // tested below.
            var issueType = NodeIssueType.Info;

            if (nodeModel.State == ElementState.Warning || nodeModel.State == ElementState.PersistentWarning)
            {
                issueType = NodeIssueType.Warning;
            }
            else if (nodeModel.State == ElementState.Error)
            {
                issueType = NodeIssueType.Error;
            }

            // If NodeInfos is empty the result is an empty list, not null.
            return nodeModel.NodeInfos.Select(i => new NodeIssue()
            {
                Type = issueType,
                Message = i.Message,
                NodeId = nodeModel.GUID,
                NodeName = nodeModel.Name
            }).ToList();
        }

        /// <summary>
        /// Checks the image watch first, then the 3D watch, then a node whose runtime type name is
        /// DefineData, and treats anything else as a generic watch; when getValues is false the
        /// image and 3D nodes carry only their schema, plus the camera for 3D.
        /// </summary>
        private static Node ParseOutputNode(DynamoModel dynamoModel, NodeModel node,
            IDynamoPlayerLogger logger, bool getValues)
        {
            if (node is WatchImageCore imageWatchNode)
            {
                var imageNode = new Node()
                {
                    ValueSchema = new ValueSchema(ForgeDataSchemaType.STRING)
                    {
                        Format = ValueSchemaFormat.URI_DATA.ToSerializedValue()
                    }
                };

                if (getValues)
                {
                    // Only a Bitmap cached value is encoded: it is saved as PNG bytes and stored
                    // as plain base64 text, with no data-URI prefix added here even though the
                    // schema format marks it as a data URI.
                    if (imageWatchNode.CachedValue?.Data is System.Drawing.Bitmap bitmap)
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                            byte[] imageData = memoryStream.ToArray();
                            imageNode.Value = Convert.ToBase64String(imageData);
                            imageNode.ValueString = Converters.SingleValueContainer("Image");
                        }
                    }
                    else
                    {
                        // Any other cached value, including null, is logged and leaves Value
                        // unset, but the node is still returned with its schema.
                        logger.LogError("A single image was not attached to the image output");
                    }
                }

                return imageNode;
            }

            if (node is Watch3D watch3D)
            {
                var geometryNode = new Node()
                {                
                    ValueSchema = new ValueSchema(ForgeDataSchemaType.STRING)
                    {
                        Format = ValueSchemaFormat.URI_MODEL.ToSerializedValue()                     
                    },                    
                };

                if (getValues)
                {
                    // A new runner with a glTF package factory is built on every call rather than
                    // shared between nodes.
                    var renderPackageRunner = new RenderPackageRunner(dynamoModel, new GLTFRenderPackageFactory());
                    var visual = renderPackageRunner.RequestVisualUpdate(node, true);

                    if (visual != null)
                    {
                        foreach (var package in visual.Packages)
                        {
                            // If converting a package throws, the error is logged and the loop
                            // moves on to the next package; the break below is reached only after
                            // a package passes without throwing, even one that is not a
                            // GLTFRenderPackage.
                            try
                            {
                                if (package is GLTFRenderPackage gltfPackage)
                                {
                                    geometryNode.Value = Convert.ToBase64String(GLTF.RenderPackageToGLTF(gltfPackage));
                                    geometryNode.ValueString = Converters.SingleValueContainer("glTF 3D model");
                                }

                                // NOTE: All packages are copies of the same Watch3d package.
                                // Once we retrieve the first one, we can exit the loop.
                                break;
                            }
                            catch (Exception ex)
                            {
                                logger.LogError(ex, "Error converting render package to GLTF.");
                            }
                        }
                    }
                }

                // Camera eye and look coordinates are copied whether or not getValues is set, so
                // clients get the saved view even without geometry.
                geometryNode.NodeTypeProperties = new Watch3dProperties
                {
                    Camera = new Camera
                    {
                        Position = new Vector()
                        {
                            X = watch3D.Camera.EyeX,
                            Y = watch3D.Camera.EyeY,
                            Z = watch3D.Camera.EyeZ
                        },
                        Look = new Vector()
                        {
                            X = watch3D.Camera.LookX,
                            Y = watch3D.Camera.LookY,
                            Z = watch3D.Camera.LookZ
                        }
                    }
                };

                return geometryNode;
            }

            // The display tree is built before the DefineData check because both the DefineData
            // branch and the generic branch use it.
            var valueString = WatchNodeHandler.GetNodeValueString(node);

            // DefineData is matched by type name, and its SelectedString and IsList properties are
            // read by reflection, so renaming either property would make GetProperty return null
            // and the GetValue call fail.
            if (node.GetType().Name == "DefineData")
            {
                // Passing true keeps leaf values as their runtime objects instead of their
                // ToString text, so StringifyJSON receives the raw objects; IsList true gives an
                // object-collection context, while false or a non-bool gives a single object.
                var data = WatchNodeHandler.GetNodeValueObject(node, true);

                return new Node()
                {
                    Value = DSCore.Data.StringifyJSON(data),
                    ValueSchema = new ValueSchema(node.GetType().GetProperty("SelectedString").GetValue(node) as string)
                    {
                        Context = node.GetType().GetProperty("IsList").GetValue(node) as bool? ?? false
                            ? ValueSchemaContext.OBJECT_COLLECTION
                            : ValueSchemaContext.OBJECT
                    },
                    ValueString = valueString
                };
            }

            // Generic watches get leaves as strings, nested collections as lists and dictionaries
            // as string-keyed maps.
            var nodeValue = WatchNodeHandler.GetNodeValueObject(node);
            return new Node()
            {
                Value = nodeValue,
                ValueString = valueString
            };

        }

        /// <summary>
        /// Tests node kinds in a fixed order and returns the first match, or null when none
        /// matches, which DynamoToPlayerNode turns into a bare Node.
        /// </summary>
        private static Node ParseInputNode(NodeModel node)
        {
            if (node is DoubleInput doubleInputNode)
            {
                var num = new Node()
                {
                    ValueSchema = new ValueSchema(ForgeDataSchemaType.NUMBER_FORGE_ID)
                };
                // A blank or whitespace number field leaves Value and ValueString unset instead of
                // sending the blank text.
                if (!string.IsNullOrWhiteSpace(doubleInputNode.Value))
                {
                    num.Value = doubleInputNode.Value;
                    num.ValueString = Converters.SingleValueContainer(doubleInputNode.Value);
                }
                return num;
            }

            if (node is StringInput stringInputNode)
            {
                return new Node()
                {
                    ValueSchema = new ValueSchema(ForgeDataSchemaType.STRING),
                    Value = stringInputNode.Value,
                    ValueString = Converters.SingleValueContainer(stringInputNode.Value)
                };
            }

            if (node is BoolSelector boolSelector)
            {
                return new Node()
                {
                    ValueSchema = new ValueSchema(ForgeDataSchemaType.BOOLEAN),
                    Value = boolSelector.Value,
                    ValueString = Converters.SingleValueContainer(boolSelector.Value)
                };
            }

            if (node is FileSystemBrowser fileSystemBrowser)
            {
                var nodeJson = new Node()
                {
                    ValueSchema = new ValueSchema(ForgeDataSchemaType.STRING)
                    {
                        Format = (node is Filename ? ValueSchemaFormat.FILE_PATH : ValueSchemaFormat.DIRECTORY_PATH)
                            .ToSerializedValue()
                    }
                };

                if (!IsEmptyFileOrDir(fileSystemBrowser))
                {
                    nodeJson.Value = fileSystemBrowser.Value;
                    nodeJson.ValueString = Converters.SingleValueContainer(fileSystemBrowser.Value);
                }

                return nodeJson;
            }

            // Slider values are written with the invariant culture, so a value of 2.5 is sent as
            // "2.5" and never as "2,5" on a comma-decimal system.
            if (node is SliderBase<int> numberIntSliderInputNode)
            {
                var sliderProperties = GetSliderInfo(numberIntSliderInputNode);
                // The number type is set here because GetSliderInfo only builds the numeric range
                // and does not know which slider kind it was given.
                sliderProperties.NumberType = SliderNumberType.INTEGER;

                return new Node()
                {
                    ValueSchema = new ValueSchema(ForgeDataSchemaType.INTEGER_FORGE_ID),
                    Value = numberIntSliderInputNode.Value.ToString(CultureInfo.InvariantCulture),
                    ValueString = Converters.SingleValueContainer(numberIntSliderInputNode.Value.ToString(CultureInfo.InvariantCulture)),
                    NodeTypeProperties = sliderProperties
                };
            }

            if (node is SliderBase<long> numberLongSliderInputNode)
            {
                var sliderProperties = GetSliderInfo(numberLongSliderInputNode);
                // Long sliders share the INTEGER number type with int sliders but use the long
                // schema type.
                sliderProperties.NumberType = SliderNumberType.INTEGER;

                return new Node()
                {
                    ValueSchema = new ValueSchema(ForgeDataSchemaType.LONG_FORGE_ID),
                    Value = numberLongSliderInputNode.Value.ToString(CultureInfo.InvariantCulture),
                    ValueString = Converters.SingleValueContainer(numberLongSliderInputNode.Value.ToString(CultureInfo.InvariantCulture)),
                    NodeTypeProperties = sliderProperties
                };
            }

            if (node is SliderBase<double> numberDoubleSliderInputNode)
            {
                var sliderProperties = GetSliderInfo(numberDoubleSliderInputNode);
                sliderProperties.NumberType = SliderNumberType.FLOAT;

                return new Node()
                {
                    ValueSchema = new ValueSchema(ForgeDataSchemaType.NUMBER_FORGE_ID),
                    Value = numberDoubleSliderInputNode.Value.ToString(CultureInfo.InvariantCulture),
                    ValueString = Converters.SingleValueContainer(numberDoubleSliderInputNode.Value.ToString(CultureInfo.InvariantCulture)),
                    NodeTypeProperties = sliderProperties
                };
            }

            // A DefineData input carries only its schema, with no Value or ValueString.
            if (node.GetType().Name == "DefineData")
            {
                return new Node
                {
                    ValueSchema = new ValueSchema(node.GetType().GetProperty("SelectedString").GetValue(node) as string)
                    {
                        Context = node.GetType().GetProperty("IsList").GetValue(node) as bool? ?? false
                            ? ValueSchemaContext.OBJECT_COLLECTION
                            : ValueSchemaContext.OBJECT,
                    },
                };
            }

            if (node is DSDropDownBase dropDownNode)
            {
                // Options are the item names in item order, so SelectedIndex indexes straight into
                // this list.
                var dropDownProperties = new DropdownProperties
                {
                    Options = dropDownNode.Items.Select(i => i.Name).ToList()
                };
                
                var playerNode = new Node()
                {
                    ValueSchema = new ValueSchema(ForgeDataSchemaType.STRING),
                    NodeTypeProperties = dropDownProperties
                };

                // A negative SelectedIndex means nothing is selected and Value stays unset;
                // otherwise Value pairs index and name, e.g. index 2 with option "Steel" gives
                // "2:Steel", while ValueString holds just "Steel".
                if (dropDownNode.SelectedIndex >= 0)
                {
                    var value = dropDownProperties.Options[dropDownNode.SelectedIndex];
                    
                    playerNode.Value = $"{dropDownNode.SelectedIndex}:{value}";
                    playerNode.ValueString = Converters.SingleValueContainer(value);
                }

                return playerNode;
            }

            // Value is assigned even when it is null, but ValueString is set only when there is a
            // value.
            if (node is UnitsUI.UnitInput unitNode)
            {
                var playerNode = new Node()
                {
                    Value = unitNode.Value,
                    ValueSchema = new ValueSchema(ForgeDataSchemaType.STRING)
                };
                if (unitNode.Value != null)
                {
                    playerNode.ValueString = Converters.SingleValueContainer(unitNode.Value);
                }

                return playerNode;
            }

            // Only the numeric unit value is sent, formatted with the invariant culture, with no
            // schema or ValueString.
            if (node is UnitsUI.LengthFromString lengthNode)
            {
                return new Node()
                {
                    Value = lengthNode.Measure.UnitValue.ToString(CultureInfo.InvariantCulture)
                };
            }

            // Selection nodes are found by walking their base types rather than by a direct type
            // test, because SelectionBase takes two type parameters that are not fixed here.
            if (SelectionBaseNodeHandler.TryCast(node, out var selection))
            {
                var selectionCount = selection.Selection.Count();

                // The ids come from serializing the node to XML in copy context and collecting the
                // id attribute of each top-level instance element; instance elements without an id
                // are skipped.
                var geometryIds = node.Serialize(new System.Xml.XmlDocument(), Dynamo.Graph.SaveContext.Copy).ChildNodes.Cast<System.Xml.XmlNode>()
                .Where(subNode => subNode.Name == "instance" && subNode.Attributes?["id"] != null)
                .Select(subNode => subNode.Attributes["id"].Value)
                .ToList();

                return new Node()
                {
                    Value = geometryIds,
                    ValueString = Converters.SingleValueContainer(selection.Text),
                    ValueSchema = new ValueSchema(ForgeDataSchemaType.STRING)
                    {
                        Context = ValueSchemaContext.OBJECT_COLLECTION
                    },
                    NodeTypeProperties = new HostSelectionProperties()
                };
            }

            if (node is CoreNodeModels.Input.String textNode)
            {
                return new Node
                {
                    ValueSchema = new ValueSchema(ForgeDataSchemaType.STRING),
                    Value = textNode.Value,
                    ValueString = Converters.SingleValueContainer(textNode.Value)
                };
            }

            return null;
        }

        /// <summary>
        /// Min, Max and Step are converted to double for every slider kind, so an int slider from 0
        /// to 10 with step 1 gives 0.0, 10.0 and 1.0.
        /// </summary>
        private static SliderProperties GetSliderInfo<T>(SliderBase<T> sliderNode) where T : IComparable<T>
        {
            return new SliderProperties
            {
                MinimumValue = Convert.ToDouble(sliderNode.Min, CultureInfo.InvariantCulture),
                MaximumValue = Convert.ToDouble(sliderNode.Max, CultureInfo.InvariantCulture),
                StepValue = Convert.ToDouble(sliderNode.Step, CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// A node flagged as an output always counts; otherwise, with the preference on, a Watch
        /// not set as output counts only when its name differs from "watch" in any casing, so a
        /// Watch renamed "Total Area" becomes an output while one still named "Watch" does not.
        /// </summary>
        private static bool IsCurrentNodeAnOutput(NodeModel node)
        {
            if (node.IsOutputNode && node.IsSetAsOutput)
            {
                return true;
            }

            // Handle renamed watch and group all watches that have no custom name
            return PreferenceSettings.Instance.EnableDynamoPlayerRenamedWatchAsOutput &&
                   !node.IsSetAsOutput && 
                   node is Watch watch &&
                   !node.Name.Equals("watch", StringComparison.OrdinalIgnoreCase);
        }
    }
}
