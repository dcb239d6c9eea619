// Replaces part of SharpGLTF.Toolkit (scene builder and its conversion to a glTF model), written from src/GLTF.cs's calls, not from the toolkit's source.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using SharpGLTF.Geometry;
using SharpGLTF.Materials;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;

namespace SharpGLTF.Scenes
{
    public class SceneBuilder
    {
        private readonly List<(IMeshBuilder Mesh, Matrix4x4 Transform)> _instances = new List<(IMeshBuilder, Matrix4x4)>();

        /// <summary>
        /// Returns nothing in this stub; the toolkit's AddRigidMesh returns an InstanceBuilder for
        /// the added instance.
        /// </summary>
        public void AddRigidMesh(IMeshBuilder mesh, Matrix4x4 transform)
        {
            _instances.Add((mesh ?? throw new ArgumentNullException(nameof(mesh)), transform));
        }

        /// <summary>
        /// Builds a model with one scene and one node per added mesh; a mesh builder added more
        /// than once is written once and shared by its nodes.
        /// </summary>
        public ModelRoot ToGltf2()
        {
            // The toolkit's ToGltf2 takes an optional settings argument, which this stub has no
            // counterpart for.
            var model = ModelRoot.CreateModel();
            var scene = model.DefaultScene = model.UseScene("default");
            var meshes = new Dictionary<IMeshBuilder, Mesh>();
            var materials = new Dictionary<MaterialBuilder, Material>();
            foreach (var (builder, transform) in _instances)
            {
                if (!meshes.TryGetValue(builder, out var mesh))
                    meshes.Add(builder, mesh = CreateMesh(model, builder, materials));
                var node = scene.CreateNode(builder.Name);
                node.LocalMatrix = transform;
                node.Mesh = mesh;
            }
            model.MergeBuffers();
            return model;
        }

        // Empty primitives are left out; a mesh without any is not written (null).
        private static Mesh CreateMesh(ModelRoot model, IMeshBuilder builder, Dictionary<MaterialBuilder, Material> materials)
        {
            var primitives = builder.Primitives.Where(p => p.Indices.Count > 0).ToList();
            if (primitives.Count == 0)
                return null;
            var mesh = model.CreateMesh(builder.Name);
            var formats = new[] { AttributeFormat.Float1, AttributeFormat.Float2, AttributeFormat.Float3, AttributeFormat.Float4 };
            foreach (var source in primitives)
            {
                var primitive = mesh.CreatePrimitive();
                primitive.DrawPrimitiveType = source.VerticesPerPrimitive == 1 ? PrimitiveType.POINTS
                    : source.VerticesPerPrimitive == 2 ? PrimitiveType.LINES : PrimitiveType.TRIANGLES;
                foreach (var column in source.GetVertexColumns())
                {
                    var accessor = model.CreateAccessor(column.Key);
                    var view = model.UseBufferView(ToBytes(column.Value.ToArray()), 0, null, 0, BufferMode.ARRAY_BUFFER);
                    accessor.SetVertexData(view, 0, source.VertexCount, formats[column.Value.Count / source.VertexCount - 1]);
                    primitive.SetVertexAccessor(column.Key, accessor);
                }
                var indices = model.CreateAccessor("indices");
                var indexView = model.UseBufferView(ToBytes(source.Indices.Select(i => (uint)i).ToArray()), 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER);
                indices.SetIndexData(indexView, 0, source.Indices.Count, IndexEncodingType.UNSIGNED_INT);
                primitive.SetIndexAccessor(indices);
                if (!materials.TryGetValue(source.Material, out var material))
                    materials.Add(source.Material, material = CreateMaterial(model, source.Material));
                primitive.Material = material;
            }
            return mesh;
        }

        private static Material CreateMaterial(ModelRoot model, MaterialBuilder builder)
        {
            var material = model.CreateMaterial(builder.Name);
            if (builder.Unlit)
                material.InitializeUnlit();
            else
                material.InitializePBRMetallicRoughness();
            material.DoubleSided = builder.DoubleSided;
            material.Alpha = (Schema2.AlphaMode)Enum.Parse(typeof(Schema2.AlphaMode), builder.AlphaMode.ToString());
            foreach (var source in builder.Channels)
            {
                if (!(material.FindChannel(source.Key.ToString()) is MaterialChannel channel))
                    continue;
                if (source.Value.Parameter is Vector4 parameter)
                {
                    if (source.Key == KnownChannel.BaseColor)
                        channel.Color = parameter;
                    else
                    {
                        channel.SetFactor("MetallicFactor", parameter.X);
                        channel.SetFactor("RoughnessFactor", parameter.Y);
                    }
                }
                if (source.Value.Texture is TextureBuilder texture)
                {
                    channel.SetTexture(0, model.UseImage(texture.PrimaryImage), null, texture.WrapS, texture.WrapT, texture.MinFilter, texture.MagFilter);
                }
            }
            return material;
        }

        private static byte[] ToBytes<T>(T[] values) where T : struct
        {
            var bytes = new byte[System.Buffer.ByteLength(values)];
            System.Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
