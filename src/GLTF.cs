/*
 * Converts the triangle, line and point data of a render package, plus its texture maps, into
 * binary glTF (GLB) bytes. Instanced mesh and line ranges are built first, each added once per
 * instance transform, and textured triangle ranges follow; every range consumed this way is
 * recorded. IterateBetweenRanges then walks the vertex indices outside those recorded ranges so
 * the remaining geometry is emitted exactly once. SummarizeColors decides for each geometry kind
 * whether one material colour suffices or per-vertex colours are needed. RgbaToBgra reorders
 * texture bytes for the PNG encoder, and everything collects in one SceneBuilder that is
 * serialized at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using BigGustave;
using DynamoPlayer.Workflows;
using SharpGLTF.Geometry;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;
using SharpGLTF.Scenes;
using SharpGLTF.Transforms;
using AlphaMode = SharpGLTF.Materials.AlphaMode;
using Matrix4x4 = System.Numerics.Matrix4x4;
using Quaternion = System.Numerics.Quaternion;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace DynamoPlayer
{
    internal static class GLTF
    {
        /// <summary>
        /// Order matters: the instanced and textured passes must run before the leftover passes,
        /// because they fill meshRangeTuples, lineRangeTuples and the two vertex totals that decide
        /// what is still left to emit.
        /// </summary>
        public static byte[] RenderPackageToGLTF(GLTFRenderPackage package)
        {
            var scene = new SceneBuilder();

            // A null package fails this pattern match, so the scene stays empty and the method
            // still returns a valid GLB holding no meshes.
            if (package is GLTFRenderPackage gltfPackage)
            {
                // Shared lit material: double-sided, non-metallic, roughness 0.4 and white, so
                // per-vertex colours come through unchanged. Branches below clone it before
                // changing it, which keeps this instance unmodified for later uses.
                var defaultMaterial = new MaterialBuilder()
                                        .WithDoubleSide(true)
                                        .WithMetallicRoughnessShader()
                                        .WithMetallicRoughness(0.0f, 0.4f)
                                        .WithBaseColor(new Vector4(1.0f, 1.0f, 1.0f, 1.0f));

                // Create the default material for lines, which is unlit
                var defaultLineMaterial = new MaterialBuilder()
                                        .WithDoubleSide(true)
                                        .WithUnlitShader()
                                        .WithBaseColor(new Vector4(1.0f, 1.0f, 1.0f, 1.0f));

                // Inclusive vertex index ranges already emitted by the instanced and textured
                // passes; the leftover passes skip them through IterateBetweenRanges.
                var meshRangeTuples = new List<Tuple<int, int>>();
                var lineRangeTuples = new List<Tuple<int, int>>();

                // Counters for vertices and points associated with instancing
                int totalMeshVerticesAssociatedWithInstances = 0;
                // These totals are compared with the full vertex counts later; the leftover pass
                // runs only if some vertices were not claimed here.
                int totalLineVerticesAssociatedWithInstances = 0;

                // Get mesh vertices associated with instancing first
                if (gltfPackage.MeshVertexRangesAssociatedWithInstancing.Any())
                {
                    foreach (var rangeByNode in gltfPackage.MeshVertexRangesAssociatedWithInstancing)
                    {
                        var meshBuilder = new MeshBuilder<VertexPositionNormal>("mesh");
                        var primitive = meshBuilder.UsePrimitive(defaultMaterial);

                        var range = rangeByNode.Value;
                        // Range ends are inclusive and each triangle takes three consecutive
                        // vertices, so range (0,5) gives triangles 0-1-2 and 3-4-5. Item2 is
                        // expected to be the last vertex of a triangle, because i + 1 and i + 2
                        // are read without a bounds check.
                        for (int i = range.Item1; i <= range.Item2; i += 3)
                        {
                            primitive.AddTriangle(new VertexPositionNormal(gltfPackage.MeshPositions[i], gltfPackage.MeshNormalsList[i]),
                                new VertexPositionNormal(gltfPackage.MeshPositions[i + 1], gltfPackage.MeshNormalsList[i + 1]),
                                new VertexPositionNormal(gltfPackage.MeshPositions[i + 2], gltfPackage.MeshNormalsList[i + 2]));
                        }

                        // One mesh node is added for each transform of this node key. If the key
                        // has no transforms, nothing is drawn for the range, yet it is still
                        // recorded below as consumed.
                        if (gltfPackage.InstanceTransforms.TryGetValue(rangeByNode.Key, out List<Matrix4x4> transforms))
                            {
                                foreach (var transform in transforms)
                                {
                                    scene.AddRigidMesh(meshBuilder, transform);
                                }
                            }

                        meshRangeTuples.Add(range.ToTuple());
                        // Inclusive length: range (0,5) adds 6 to the total.
                        totalMeshVerticesAssociatedWithInstances += range.Item2 - range.Item1 + 1;
                    }
                }

                if (gltfPackage.LineVertexRangesAssociatedWithInstancing.Any())
                {
                    foreach (var rangeByNode in gltfPackage.LineVertexRangesAssociatedWithInstancing)
                    {
                        // Each instanced line group gets its own clone of the unlit material, so
                        // changing the colour does not affect the shared default.
                        var lineMaterial = defaultLineMaterial
                            .Clone()
                            .WithBaseColor(new Vector4(0f, 0f, 0f, 1f)); // Set line color to black.

                        var lineBuilder = new MeshBuilder<VertexPosition>("line");
                        // A vertex count of 2 per primitive makes this a line-list primitive
                        // rather than a triangle one.
                        var primitive = lineBuilder.UsePrimitive(lineMaterial, 2);

                        var range = rangeByNode.Value;
                        // A range is treated as one polyline: consecutive vertices are joined, so
                        // range (0,3) gives segments 0-1, 1-2 and 2-3, and the loop stops one
                        // short of Item2 because Item2 is read as i + 1.
                        for (int i = range.Item1; i < range.Item2; i++)
                        {
                            primitive.AddLine(new VertexPosition(gltfPackage.LinePositions[i]),
                                new VertexPosition(gltfPackage.LinePositions[i + 1]));
                        }
                        if (gltfPackage.InstanceTransforms.TryGetValue(rangeByNode.Key, out List<Matrix4x4> transforms))
                        {
                            foreach (var transform in transforms)
                            {
                                scene.AddRigidMesh(lineBuilder, transform);
                            }
                        }

                        lineRangeTuples.Add(range.ToTuple());
                        totalLineVerticesAssociatedWithInstances += range.Item2 - range.Item1 + 1;
                    }
                }

                if (gltfPackage.MeshVerticesRangesAssociatedWithTextureMaps.Any())
                {
                    for (int t = 0; t < gltfPackage.MeshVerticesRangesAssociatedWithTextureMaps.Count; t++)
                    {
                        // Stride is the byte length of one pixel row. With four bytes per pixel, a
                        // stride of 1024 means a width of 256, and 262144 bytes then give a height
                        // of 262144 / 1024 = 256.
                        var stride = gltfPackage.TextureMapsStrideList[t];
                        var pixels = gltfPackage.TextureMapsList[t];

                        // Search the data as it will be encoded to see if any color indicates transparency.
                        // Parallel is slower here and will increase memory usage significantly because the array needs to be copied.
                        bool hasTransparency = pixels.Where((_, i) => i % 4 == 3)
                            .Any(b => b < 255);

                        // The package stores pixels as RGBA, while the encoder takes BGRA, so the
                        // bytes are reordered lazily as they are streamed into the PNG.
                        var pngImage = PngBuilder.FromBgra32Pixels(new EnumerableByteStream(RgbaToBgra(pixels)), stride / 4, pixels.Length / stride, true);
                        var pngBytes = pngImage.Save(new PngBuilder.SaveOptions
                        {
                            AttemptCompression = true
                        });

                        var image = new MemoryImage(pngBytes);

                        // Starts from the unlit white material, so the texture colours are shown
                        // as stored, without lighting or tinting.
                        var textureMaterial = defaultLineMaterial
                            .Clone()
                            .WithChannelImage(KnownChannel.BaseColor, image);

                        if (hasTransparency)
                            textureMaterial.WithAlpha(AlphaMode.BLEND);

                        // Texture wrap and sampling modes should match what Helix expects since we want to match its behavior.
                        textureMaterial.UseChannel(KnownChannel.BaseColor).Texture!.WithSampler(
                            TextureWrapMode.CLAMP_TO_EDGE,
                            TextureWrapMode.CLAMP_TO_EDGE,
                            TextureMipMapFilter.LINEAR,
                            TextureInterpolationFilter.LINEAR);

                        var meshBuilder = new MeshBuilder<VertexPositionNormal, VertexTexture1>("mesh");
                        var primitive = meshBuilder.UsePrimitive(textureMaterial);

                        // Triangles are read in threes from the inclusive range, as in the
                        // instanced pass, with the texture coordinates taken from the same vertex
                        // index.
                        var range = gltfPackage.MeshVerticesRangesAssociatedWithTextureMaps[t];
                        for (int i = range.Item1; i <= range.Item2; i += 3)
                        {
                            primitive.AddTriangle(
                                new VertexBuilder<VertexPositionNormal, VertexTexture1, VertexEmpty>(
                                    new VertexPositionNormal(gltfPackage.MeshPositions[i], gltfPackage.MeshNormalsList[i]),
                                    new VertexTexture1(gltfPackage.MeshTextureCoordinateVectors[i])
                                ),
                                new VertexBuilder<VertexPositionNormal, VertexTexture1, VertexEmpty>(
                                    new VertexPositionNormal(gltfPackage.MeshPositions[i + 1], gltfPackage.MeshNormalsList[i + 1]),
                                    new VertexTexture1(gltfPackage.MeshTextureCoordinateVectors[i + 1])
                                ),
                                new VertexBuilder<VertexPositionNormal, VertexTexture1, VertexEmpty>(
                                    new VertexPositionNormal(gltfPackage.MeshPositions[i + 2], gltfPackage.MeshNormalsList[i + 2]),
                                    new VertexTexture1(gltfPackage.MeshTextureCoordinateVectors[i + 2])
                                )
                            );
                        }
                        // To apply texture we must add to the array a dummy identity matrix representing the AffineTransform.
                        scene.AddRigidMesh(meshBuilder, Matrix4x4.Identity);
                        // Textured vertices are recorded in the same list and total as instanced
                        // meshes, so the leftover mesh pass also skips them.
                        meshRangeTuples.Add(range);
                        totalMeshVerticesAssociatedWithInstances += range.Item2 - range.Item1 + 1;
                    }
                }
                if (gltfPackage.MeshVertexCount > totalMeshVerticesAssociatedWithInstances)
                {
                    // Yields the first index of each remaining triangle. For example, with 15
                    // vertices and the range (3,5) excluded, it yields 0, 6, 9 and 12.
                    var meshVerticesIndicesToAdd = IterateBetweenRanges(gltfPackage.MeshVertexCount, meshRangeTuples, 3); // meshVerticesIndicesToAdd will exclude primitives that are part of instancing.

                    // Each triangle start expands to its three vertex colours. This lazy sequence
                    // is enumerated twice inside SummarizeColors, and then again by the loops
                    // below.
                    var (color, allUniform, hasTransparency) = SummarizeColors(meshVerticesIndicesToAdd.SelectMany(i =>
                    {
                        return new[] { gltfPackage.MeshColors[i], gltfPackage.MeshColors[i + 1], gltfPackage.MeshColors[i + 2] };
                    }));

                    // When every remaining vertex shares one colour, that colour goes into the
                    // material and the vertices carry only position and normal, which makes the
                    // vertex data smaller.
                    if (allUniform)
                    {
                        // If all colors are uniform, we can use a single material.
                        var materialToUse = defaultMaterial.Clone()
                            .WithBaseColor(color);
                        if (hasTransparency)
                            materialToUse.WithAlpha(AlphaMode.BLEND);
                        var meshBuilder = new MeshBuilder<VertexPositionNormal>("mesh");
                        var primitiveToUse = meshBuilder.UsePrimitive(materialToUse);

                        foreach (var i in meshVerticesIndicesToAdd)
                        {
                            primitiveToUse.AddTriangle(
                                new VertexPositionNormal(gltfPackage.MeshPositions[i], gltfPackage.MeshNormalsList[i]),
                                new VertexPositionNormal(gltfPackage.MeshPositions[i + 1], gltfPackage.MeshNormalsList[i + 1]),
                                new VertexPositionNormal(gltfPackage.MeshPositions[i + 2], gltfPackage.MeshNormalsList[i + 2]));
                        }
                        scene.AddRigidMesh(meshBuilder, Matrix4x4.Identity);
                    }
                    else
                    {
                        // Mixed colours are stored per vertex; the material's white base colour
                        // leaves them unchanged.
                        var meshBuilder = new MeshBuilder<VertexPositionNormal, VertexColor1>("mesh");

                        var materialToUse = defaultMaterial.Clone();
                        if (hasTransparency)
                            materialToUse.WithAlpha(AlphaMode.BLEND);

                        var primitiveToUse = meshBuilder.UsePrimitive(materialToUse);

                        foreach (var i in meshVerticesIndicesToAdd)
                        {
                            primitiveToUse.AddTriangle(
                                new VertexBuilder<VertexPositionNormal, VertexColor1, VertexEmpty>(
                                    new VertexPositionNormal(gltfPackage.MeshPositions[i], gltfPackage.MeshNormalsList[i]),
                                    new VertexColor1(gltfPackage.MeshColors[i])),
                                new VertexBuilder<VertexPositionNormal, VertexColor1, VertexEmpty>(
                                    new VertexPositionNormal(gltfPackage.MeshPositions[i + 1], gltfPackage.MeshNormalsList[i + 1]),
                                    new VertexColor1(gltfPackage.MeshColors[i + 1])),
                                new VertexBuilder<VertexPositionNormal, VertexColor1, VertexEmpty>(
                                    new VertexPositionNormal(gltfPackage.MeshPositions[i + 2], gltfPackage.MeshNormalsList[i + 2]),
                                    new VertexColor1(gltfPackage.MeshColors[i + 2])));
                        }
                        scene.AddRigidMesh(meshBuilder, Matrix4x4.Identity);
                    }
                }

                // If there are line vertices... 
                if (gltfPackage.LinePositions.Count > totalLineVerticesAssociatedWithInstances)
                {
                    // The summary covers every entry of LineColors, including those of instanced
                    // line ranges, not only the leftover vertices.
                    var (color, allUniform, hasTransparency) = SummarizeColors(gltfPackage.LineColors);
                    // Stride 1 gives every line vertex index outside the instanced ranges, in
                    // ascending order; for 7 vertices with (2,4) excluded that is 0, 1, 5 and 6.
                    var linePositionsIndicesToAdd = IterateBetweenRanges(gltfPackage.LinePositions.Count, lineRangeTuples, 1).GetEnumerator();

                    // Running sum of strip lengths, so i - 1 is always the index of the last
                    // vertex of the current strip.
                    int i = 0;

                    if (allUniform)
                    {
                        var lineBuilder = new MeshBuilder<VertexPosition>("line");
                        var materialToUse = defaultLineMaterial
                      .Clone()
                      .WithBaseColor(color);
                        if (hasTransparency)
                            materialToUse.WithAlpha(AlphaMode.BLEND);

                        foreach (var count in gltfPackage.LineStripVertexCounts)
                        {
                            if (count == 0)
                                continue; // Skip empty line strips.

                            i += count;
                            var primitiveToUse = lineBuilder.UsePrimitive(materialToUse, 2);

                            // Each index joins the next one until the strip's last vertex is
                            // reached. That vertex is consumed by MoveNext but draws nothing, so
                            // no segment bridges two strips. With counts [3,2]: segments 0-1 and
                            // 1-2, stop at 2; then segment 3-4, stop at 4.
                            while (linePositionsIndicesToAdd.MoveNext() && linePositionsIndicesToAdd.Current != i-1)
                            {
                                primitiveToUse.AddLine(new VertexPosition(gltfPackage.LinePositions[linePositionsIndicesToAdd.Current]),
                                new VertexPosition(gltfPackage.LinePositions[linePositionsIndicesToAdd.Current + 1]));
                            }
                        }

                        scene.AddRigidMesh(lineBuilder, Matrix4x4.Identity);
                    }
                    else 
                    {
                        // Per-vertex colour variant of the strip walk above; each segment takes
                        // the colours of its two end vertices.
                        var lineBuilder = new MeshBuilder<VertexPosition, VertexColor1>("line");
                        var materialToUse = defaultLineMaterial.Clone();
                        if (hasTransparency)
                            materialToUse.WithAlpha(AlphaMode.BLEND);

                        foreach (var count in gltfPackage.LineStripVertexCounts)
                        {
                            if (count == 0)
                                continue; // Skip empty line strips.

                            i += count;

                            var primitiveToUse = lineBuilder.UsePrimitive(materialToUse, 2);

                            while (linePositionsIndicesToAdd.MoveNext() && linePositionsIndicesToAdd.Current != i - 1)
                            {

                                var color1 = gltfPackage.LineColors[linePositionsIndicesToAdd.Current];
                                var color2 = gltfPackage.LineColors[linePositionsIndicesToAdd.Current + 1];
                                primitiveToUse.AddLine(
                                    new VertexBuilder<VertexPosition, VertexColor1, VertexEmpty>(
                                    new VertexPosition(gltfPackage.LinePositions[linePositionsIndicesToAdd.Current]), 
                                    new VertexColor1(color1)),
                                new VertexBuilder<VertexPosition, VertexColor1, VertexEmpty>(
                                    new VertexPosition(gltfPackage.LinePositions[linePositionsIndicesToAdd.Current + 1]), 
                                    new VertexColor1(color2)));
                            }
                        }
                        scene.AddRigidMesh(lineBuilder, Matrix4x4.Identity);
                    }
                }

                // Points have simple geometry so we assume the mesh data is not shared or reused.
                if (gltfPackage.PointVertexCount > 0)
                {
                    // Points are never instanced here, so all of them are summarized and emitted
                    // without range exclusion.
                    var (color, allUniform, hasTransparency) = SummarizeColors(gltfPackage.PointColors);

                    if (allUniform)
                    {
                        var materialToUse = defaultLineMaterial.Clone()
                            .WithBaseColor(color);
                        if (hasTransparency)
                            materialToUse.WithAlpha(AlphaMode.BLEND);
                        var pointBuilder = new MeshBuilder<VertexPosition>("point");
                        // One vertex per primitive makes a point primitive.
                        var primitiveToUse = pointBuilder.UsePrimitive(materialToUse, 1);

                        foreach (var position in gltfPackage.PointPositions)
                        {
                            primitiveToUse.AddPoint(new VertexPosition(position));
                        }
                        scene.AddRigidMesh(pointBuilder, Matrix4x4.Identity);
                    }
                    else
                    {
                        var materialToUse = defaultLineMaterial.Clone();
                        if (hasTransparency)
                            materialToUse.WithAlpha(AlphaMode.BLEND);

                        var pointBuilder = new MeshBuilder<VertexPosition, VertexColor1>("point");
                        var primitiveToUse = pointBuilder.UsePrimitive(materialToUse, 1);

                        // Loops up to PointVertexCount and reads PointPositions and PointColors at
                        // the same index, so both lists must have at least that many entries.
                        for (int i = 0; i < gltfPackage.PointVertexCount; i++)
                        {
                            var color1 = gltfPackage.PointColors[i];
                            primitiveToUse.AddPoint(
                                new VertexBuilder<VertexPosition, VertexColor1, VertexEmpty>(
                                    new VertexPosition(gltfPackage.PointPositions[i]),
                                    new VertexColor1(color1)));
                        }
                        scene.AddRigidMesh(pointBuilder, Matrix4x4.Identity);
                    }
                }
            }

            // Turns the accumulated SceneBuilder into a glTF model, writes it in the binary GLB
            // container, and copies the written bytes into a new array.
            var model = scene.ToGltf2();
            var result = model.WriteGLB();
            return result.ToArray();
        }

        /// <summary>
        /// Yields indices from 0 up to totalCount in steps of stride, skipping every inclusive
        /// range given; ranges are visited in order of their start, so the list may be in any
        /// order.
        /// </summary>
        private static IEnumerable<int> IterateBetweenRanges(int totalCount, IEnumerable<Tuple<int, int>> rangesToExclude, int stride = 1)
        {
            var i = 0;

            foreach (var range in rangesToExclude.OrderBy(r => r.Item1))
            {
                // Emits the gap before this range, stepping by stride from the current index up
                // to, but not including, the range start.
                if (range.Item1 > i)
                {
                    while (i < range.Item1)
                    {
                        yield return i;
                        i += stride;
                    }
                }

                // Jumps to the first stride multiple after the range end. With stride 3 and range
                // (6,11): floor(11 / 3) = 3, so i = (3 + 1) * 3 = 12; with stride 1 and end 4, i =
                // 5.
                i = (int)(Math.Floor((float)range.Item2 / stride) + 1) * stride; 
            }

            // Emits whatever follows the last excluded range; with no ranges it yields every
            // stride step from 0.
            while (i < totalCount)
            {
                yield return i;
                i += stride;
            }
        }

        /// <summary>
        /// Swaps the first and third byte of each 4-byte pixel, so R,G,B,A becomes B,G,R,A, with
        /// alpha staying last. The bytes are produced lazily.
        /// </summary>
        private static IEnumerable<byte> RgbaToBgra(byte[] data)
        {
            // Any trailing bytes that do not fill a whole 4-byte pixel are dropped.
            for (var i = 0; i <= data.Length - 4; i += 4)
            {
                yield return data[i + 2];
                yield return data[i + 1];
                yield return data[i];
                yield return data[i + 3];
            }
        }

        /// <returns>A color which may be used to represent the set; a flag indicating whether the colors are all the same; and a flag indicating whether any alpha component is less than one, indicating transparency.</returns>
        private static (Vector4, bool, bool) SummarizeColors(IEnumerable<Vector4> colors)
        {
            // An empty sequence also yields default here, so the early return below covers both an
            // empty input and a first colour of (0,0,0,0).
            var firstColor = colors.FirstOrDefault();
            if (firstColor == default(Vector4))
            {
                DynamoPlayerLogger.Default?.LogError("Converting RenderPackage to glTF: No colors found to summarize.");
                // Returns a zero colour with both flags false, so callers take the per-vertex
                // colour branch and leave alpha mode unchanged.
                return default;
            }

            var allUniform = true;
            var hasTransparency = false;
            // The first colour is read again here. The loop always runs to the end, but each flag
            // is only assigned once: allUniform turns false at the first colour that differs, and
            // hasTransparency turns true at the first alpha below 1.
            foreach (var color in colors)
            {
                if (allUniform && color != firstColor)
                    allUniform = false;
                if (!hasTransparency && color.W < 1.0f)
                    hasTransparency = true;
            }

            return (firstColor, allUniform, hasTransparency);
        }
    }
}
