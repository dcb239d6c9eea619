/*
 * Checks GLTFRenderPackage, which gathers triangles, line strips, points, colours, textures,
 * instances and labels, and GLTF.RenderPackageToGLTF, whose GLB output is parsed back with
 * SharpGLTF. Helper builders fill a package in the host's Z-up frame, Read converts and parses it,
 * and Primitives flattens every mesh so tests can inspect attributes, indices and materials. The
 * expected positions show the frame change: a host point (x, y, z) comes back as (x, z, -y), so
 * the normal (0, 0, 1) becomes (0, 1, 0). Range operations take inclusive vertex indices into the
 * package's triangle vertices.
 */
using System;
using System.Linq;
using System.Numerics;
using Autodesk.DesignScript.Interfaces;
using BigGustave;
using SharpGLTF.Schema2;
using Xunit;
using AlphaMode = SharpGLTF.Schema2.AlphaMode;

namespace DynamoPlayer.Tests
{
    public class GltfTests
    {
        /// <summary>
        /// Colours are R, G, B, A bytes; Glass has alpha 128, which the tests expect to give a
        /// BLEND material.
        /// </summary>
        private static readonly byte[] Red = { 255, 0, 0, 255 }, Blue = { 0, 0, 255, 255 }, Glass = { 0, 255, 0, 128 };

        // One triangle per colour, in the host's Z-up frame: (t, 0, t), (t + 1, 0, t), (t, 1, t).
        private static GLTFRenderPackage Mesh(params byte[][] colors)
        {
            var package = new GLTFRenderPackage();
            for (int t = 0; t < colors.Length; t++)
            {
                foreach (var (x, y) in new[] { (0, 0), (1, 0), (0, 1) })
                {
                    package.AddTriangleVertex(x + t, y, t);
                    package.AddTriangleVertexNormal(0, 0, 1);
                    package.AddTriangleVertexUV(x, y);
                    package.AddTriangleVertexColor(colors[t][0], colors[t][1], colors[t][2], colors[t][3]);
                }
            }
            return package;
        }

        /// <summary>
        /// Adds one strip per count, its n vertices at host (i, n, 0), then records n as that
        /// strip's length; a count of 0 makes an empty strip.
        /// </summary>
        private static GLTFRenderPackage Lines(byte[] color, params int[] counts)
        {
            var package = new GLTFRenderPackage();
            foreach (var n in counts)
            {
                for (int i = 0; i < n; i++)
                {
                    package.AddLineStripVertex(i, n, 0);
                    package.AddLineStripVertexColor(color[0], color[1], color[2], color[3]);
                }
                package.AddLineStripVertexCount(n);
            }
            return package;
        }

        /// <summary>
        /// Three points along the host X axis, all of one colour.
        /// </summary>
        private static GLTFRenderPackage Points(byte[] color)
        {
            var package = new GLTFRenderPackage();
            for (int i = 0; i < 3; i++)
            {
                package.AddPointVertex(i, 0, 0);
                package.AddPointVertexColor(color[0], color[1], color[2], color[3]);
            }
            return package;
        }

        /// <summary>
        /// Elements 12 to 14 hold the translation, as in Matrix4x4's M41 to M43.
        /// </summary>
        private static float[] Translation(float x, float y, float z) => new[] { 1f, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1 };

        /// <summary>
        /// Converts to GLB bytes and parses them back, so each test sees the model as a reader of
        /// the file would.
        /// </summary>
        private static ModelRoot Read(GLTFRenderPackage package) => ModelRoot.ParseGLB(new ArraySegment<byte>(GLTF.RenderPackageToGLTF(package)));

        private static MeshPrimitive[] Primitives(ModelRoot model) => model.LogicalMeshes.SelectMany(m => m.Primitives).ToArray();

        /// <summary>
        /// FindChannel gives a nullable channel; Value throws when the material has no BaseColor
        /// channel.
        /// </summary>
        private static MaterialChannel BaseColor(MeshPrimitive primitive) => primitive.Material.FindChannel("BaseColor").Value;

        [Fact]
        public void UniformTrianglesGiveOneMaterialOfThatColourInYUpFrame()
        {
            // Two triangles of one colour are expected to share a single primitive and carry the
            // colour in the material rather than per vertex.
            var primitive = Assert.Single(Primitives(Read(Mesh(Red, Red))));
            Assert.Equal((new Vector4(1, 0, 0, 1), AlphaMode.OPAQUE), (BaseColor(primitive).Color, primitive.Material.Alpha));
            Assert.Null(primitive.GetVertexAccessor("COLOR_0"));
            var triangles = primitive.GetTriangleIndices().ToList();
            Assert.Equal(2, triangles.Count);
            // Triangle 1's third vertex is host (1, 1, 1), which the frame change turns into (1,
            // 1, -1).
            Assert.Equal(new Vector3(1, 1, -1), primitive.GetVertexAccessor("POSITION").AsVector3Array()[triangles[1].Item3]);
            Assert.Equal(new Vector3(0, 1, 0), primitive.GetVertexAccessor("NORMAL").AsVector3Array()[0]);
            // A null package is expected to convert to a model with no meshes.
            Assert.Empty(Read(null).LogicalMeshes);
        }

        [Fact]
        public void MixedTriangleColoursGoToEachVertex()
        {
            // With differing colours each vertex gets its own COLOR_0 value.
            var primitive = Assert.Single(Primitives(Read(Mesh(Red, Blue))));
            var colors = primitive.GetVertexAccessor("COLOR_0").AsVector4Array();
            var triangles = primitive.GetTriangleIndices().ToList();
            Assert.Equal(new Vector4(1, 0, 0, 1), colors[triangles[0].Item1]);
            Assert.Equal(new Vector4(0, 0, 1, 1), colors[triangles[1].Item1]);
            // The base colour stays white so that, multiplied with the vertex colours, it does not
            // tint them.
            Assert.Equal(Vector4.One, BaseColor(primitive).Color);
        }

        [Fact]
        public void LineStripsGiveSegmentsWithinEachStripOnly()
        {
            // Strips of 3, 0 and 2 vertices: vertices 0 to 2 give segments 0-1 and 1-2, the empty
            // strip gives none, and vertices 3 and 4 give 3-4; no segment joins 2 to 3 across
            // strips.
            var package = Lines(Blue, 3, 0, 2);
            Assert.Equal(new[] { 0, 1, 1, 2, 3, 4 }, package.LineStripIndices);
            var primitive = Assert.Single(Primitives(Read(package)));
            // Lines are expected to use an unlit material.
            Assert.True(primitive.Material.Unlit);
            var positions = primitive.GetVertexAccessor("POSITION").AsVector3Array();
            // Each tuple is (x of first end, x of second end, z) after the frame change; a strip
            // of n vertices sits at host y = n, which becomes z = -n.
            var expected = new[] { (0, 1, -3), (1, 2, -3), (0, 1, -2) }
                .Select(s => (new Vector3(s.Item1, 0, s.Item3), new Vector3(s.Item2, 0, s.Item3)));
            Assert.Equal(expected, primitive.GetLineIndices().Select(l => (positions[l.Item1], positions[l.Item2])));
        }

        [Theory]
        [InlineData("mesh", AlphaMode.BLEND, PrimitiveType.TRIANGLES)]
        [InlineData("point", AlphaMode.BLEND, PrimitiveType.POINTS)]
        [InlineData("line", AlphaMode.BLEND, PrimitiveType.LINES)]
        public void UniformColourGoesToTheMaterialAndBlendsWhenTransparent(string kind, AlphaMode alpha, PrimitiveType type)
        {
            // All three kinds use only the Glass colour, so it is expected in the base colour with
            // alpha 128 / 255 and the material set to BLEND.
            var package = kind == "mesh" ? Mesh(Glass) : kind == "point" ? Points(Glass) : Lines(Glass, 2);
            var primitive = Assert.Single(Primitives(Read(package)));
            Assert.Equal((type, alpha), (primitive.DrawPrimitiveType, primitive.Material.Alpha));
            Assert.Equal(new Vector4(0, 1, 0, 128 / 255f), BaseColor(primitive).Color);
        }

        [Fact]
        public void TextureMapCoversItsRangeOnly()
        {
            var package = Mesh(Red, Red);
            package.AddTextureMapForMeshVerticesRange(0, 2, new byte[] { 255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255, 10, 20, 10, 40 }, 8);
            var primitives = Primitives(Read(package));
            // The textured triangle is split into its own primitive, yet the two primitives
            // together still hold both triangles.
            Assert.Equal(2, primitives.Sum(p => p.GetTriangleIndices().Count()));
            var textured = Assert.Single(primitives, p => p.GetVertexAccessor("TEXCOORD_0") != null);
            var (a, b, _) = textured.GetTriangleIndices().Single();
            Assert.Equal(Vector3.Zero, textured.GetVertexAccessor("POSITION").AsVector3Array()[a]);
            // UV (1, 0) is the second vertex's host UV as given, not flipped.
            Assert.Equal(new Vector2(1, 0), textured.GetVertexAccessor("TEXCOORD_0").AsVector2Array()[b]);
            var channel = BaseColor(textured);
            Assert.Equal((AlphaMode.BLEND, TextureWrapMode.CLAMP_TO_EDGE, TextureInterpolationFilter.LINEAR),
                (textured.Material.Alpha, channel.TextureSampler.WrapT, channel.TextureSampler.MagFilter));
            var png = Png.Open(channel.Texture.PrimaryImage.Content.Content.ToArray());
            // Red equals blue in this pixel: BigGustave 1.0.6 reads FromBgra32Pixels' bytes as R,G,B,A.
            var pixel = png.GetPixel(1, 1);
            // Pixel (1, 1) starts at byte 1 * 8 + 1 * 4 = 12, so it reads 10, 20, 10, 40.
            Assert.Equal((2, 2, 10, 20, 10, 40), (png.Width, png.Height, pixel.R, pixel.G, pixel.B, pixel.A));
        }

        [Fact]
        public void InstancedMeshRangeGivesANodePerMatrix()
        {
            var package = Mesh(Red, Red);
            var id = Guid.NewGuid();
            package.AddInstanceGuidForMeshVertexRange(0, 2, id);
            package.AddInstanceMatrix(Translation(5, 0, 0), id);
            package.AddInstanceMatrix(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 7, 0, 1, id);
            // The instanced range is the first triangle, which becomes its own mesh shared by one
            // node per matrix; the second triangle stays in another mesh.
            var model = Read(package);
            Assert.Equal(2, model.LogicalMeshes.Count);
            var instances = model.LogicalNodes.Where(n => n.Mesh == model.LogicalMeshes[0]);
            // The translations come back as passed, from both the 16-float array and the
            // 16-argument overload.
            Assert.Equal(new[] { new Vector3(5, 0, 0), new Vector3(0, 7, 0) }, instances.Select(n => n.LocalMatrix.Translation));
            // Each mesh holds exactly one triangle, so instancing moved the first triangle out of
            // the plain mesh.
            Assert.Equal(new[] { 1, 1 }, model.LogicalMeshes.Select(m => m.Primitives.Single().GetTriangleIndices().Count()));
        }

        [Theory]
        [InlineData(-1, 1)]
        [InlineData(2, 1)]
        [InlineData(0, 3)]
        public void InvalidRangesAreRefused(int start, int end)
        {
            var package = Mesh(Red);
            // xUnit's Assert.Throws matches the exact type, so these expect System.Exception
            // itself; with three vertices, -1 is below the first index, 2 to 1 runs backwards and
            // 3 is past the last index.
            Assert.Throws<Exception>(() => package.AddInstanceGuidForMeshVertexRange(start, end, Guid.NewGuid()));
            Assert.Throws<Exception>(() => package.UpdateMeshVertexColorForRange(start, end, 0, 0, 0, 0));
            Assert.Throws<Exception>(() => package.AddTextureMapForMeshVerticesRange(start, end, new byte[4], 4));
        }

        [Fact]
        public void RangesAreRegisteredOncePerIdAndWithoutOverlap()
        {
            var package = Mesh(Red, Red);
            var id = Guid.NewGuid();
            // A matrix is refused for an id that has no range yet.
            Assert.Throws<Exception>(() => package.AddInstanceMatrix(Translation(0, 0, 0), id));
            package.AddInstanceGuidForMeshVertexRange(0, 5, id);
            // A second range for the same id is refused.
            Assert.Throws<Exception>(() => package.AddInstanceGuidForMeshVertexRange(0, 2, id));
            package.AddTextureMapForMeshVerticesRange(0, 2, new byte[4], 4);
            // Texture ranges may not overlap each other: 2 to 5 shares vertex 2 with 0 to 2,
            // although both overlap the instance range 0 to 5 without complaint.
            Assert.Throws<Exception>(() => package.AddTextureMapForMeshVerticesRange(2, 5, new byte[4], 4));
            package.UpdateMeshVertexColorForRange(3, 5, 0, 0, 255, 255);
            // Each triangle takes 12 colour bytes, so i % 12 < 4 picks each triangle's first
            // vertex: still red for triangle 0, blue for triangle 1 after the update of vertices 3
            // to 5.
            Assert.Equal(Red.Concat(Blue), package.MeshVertexColors.Where((_, i) => i % 12 < 4));
        }

        [Fact]
        public void LegacyColourOperationsAreRefusedWhenSwitchedOff()
        {
            var package = Mesh(Red);
            package.AllowLegacyColorOperations = false;
            // With the switch off each legacy call is expected to throw, even with a correctly
            // sized array of 12 bytes for three vertices.
            Assert.Throws<LegacyRenderPackageMethodException>(() => package.ApplyMeshVertexColors(new byte[12]));
            Assert.Throws<LegacyRenderPackageMethodException>(() => package.ApplyLineVertexColors(new byte[0]));
            Assert.Throws<LegacyRenderPackageMethodException>(() => package.ApplyPointVertexColors(new byte[0]));
            Assert.Throws<LegacyRenderPackageMethodException>(() => package.SetColors(new byte[0]));
            package.Clear();
            package.SetColors(new byte[] { 1 });
            // After Clear the same SetColors call succeeds and its bytes are stored as given.
            Assert.Equal(new byte[] { 1 }, package.Colors);
        }

        [Fact]
        public void ColourArraysMustMatchTheVerticesTheyColour()
        {
            var package = new GLTFRenderPackage();
            // Runs the same checks for one vertex kind; the three kinds share one package, so each
            // kind must keep its own vertex and colour counts for the later calls to pass.
            void Check(Action addVertex, Action<byte[]> apply, Action<byte[]> append, Func<int> colorCount)
            {
                addVertex();
                addVertex();
                // Apply must cover every vertex of its kind: two vertices need 8 bytes, so 4 is
                // refused.
                Assert.Throws<Exception>(() => apply(new byte[4]));
                apply(new byte[8]);
                addVertex();
                // Appending 8 bytes to the 8 already applied would give four colours for three
                // vertices, so it is refused.
                Assert.Throws<Exception>(() => append(new byte[8]));
                append(new byte[7]);
                Assert.Equal(3, colorCount());
            }
            Check(() => package.AddTriangleVertex(0, 0, 0), package.ApplyMeshVertexColors, package.AppendMeshVertexColorRange, () => package.MeshVertexColorCount);
            Check(() => package.AddLineStripVertex(0, 0, 0), package.ApplyLineVertexColors, package.AppendLineVertexColorRange, () => package.LineVertexColorCount);
            Check(() => package.AddPointVertex(0, 0, 0), package.ApplyPointVertexColors, package.AppendPointVertexColorRange, () => package.PointVertexColorCount);
        }

        [Fact]
        public void PackageGivesBackHostFrameAndColourBytes()
        {
            var package = Mesh(Glass);
            // Vertices come back as doubles in the host frame, before any frame change: (0, 0, 0),
            // (1, 0, 0) and (0, 1, 0).
            Assert.Equal(new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, package.MeshVertices);
            // Colours come back as the bytes given, alpha 128 included.
            Assert.Equal(Glass, package.MeshVertexColors.Take(4));
        }

        [Fact]
        public void LabelsUseOneBasedIndicesAndInstanceMatrices()
        {
            var package = Mesh(Red);
            package.AddPointVertex(1, 2, 3);
            package.AddLabel("point", VertexType.PointVertex, 1);
            package.AddLabel("past the end", VertexType.PointVertex, 2);
            package.AddLabel("xyz", 1, 2, 3);
            var id = Guid.NewGuid();
            package.AddInstanceGuidForMeshVertexRange(0, 2, id);
            package.AddInstanceMatrix(Translation(5, 0, 0), id);
            package.AddInstancedLabel("instance", VertexType.InstancedTriangleVertex, 2, 1, id);
            package.AddInstancedLabel("no such instance", VertexType.InstancedTriangleVertex, 2, 2, id);
            // Labels that point past the last point or the only instance are left out: point index
            // 2 with one point, and instance 2 with one matrix.
            Assert.Equal(new[] { "point", "xyz", "instance" }, package.LabelData.Select(l => l.Item1));
            // Indices are one-based: point 1 is host (1, 2, 3), given as (1, 3, -2) just like the
            // xyz label; triangle vertex 2 is host (1, 0, 0), and instance 1 adds the (5, 0, 0)
            // translation, giving (6, 0, 0).
            Assert.Equal(new[] { 1f, 3, -2, 1, 3, -2, 6, 0, 0 }, package.LabelData.SelectMany(l => l.Item2));
        }
    }
}
