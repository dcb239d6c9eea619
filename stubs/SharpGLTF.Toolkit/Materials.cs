// Replaces part of SharpGLTF.Toolkit (material builder), written from src/GLTF.cs's calls, not from the toolkit's source.
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;

namespace SharpGLTF.Materials
{
    // Named as the channels of SharpGLTF.Schema2.Material.
    public enum KnownChannel
    {
        /// <summary>
        /// Only these two channels exist here; the toolkit's KnownChannel has more, among them
        /// Normal, Occlusion and Emissive.
        /// </summary>
        BaseColor,
        MetallicRoughness
    }

    public enum AlphaMode
    {
        OPAQUE,
        MASK,
        BLEND
    }

    public class MaterialBuilder
    {
        private readonly Dictionary<KnownChannel, ChannelBuilder> _channels = new Dictionary<KnownChannel, ChannelBuilder>();

        public MaterialBuilder(string name = null)
        {
            Name = name;
        }

        public string Name { get; set; }
        public bool DoubleSided { get; private set; }
        public bool Unlit { get; private set; }
        public AlphaMode AlphaMode { get; private set; } = AlphaMode.OPAQUE;
        public IReadOnlyDictionary<KnownChannel, ChannelBuilder> Channels => _channels;

        public MaterialBuilder WithDoubleSide(bool doubleSided)
        {
            DoubleSided = doubleSided;
            return this;
        }

        /// <summary>
        /// The shader choice is only a bool in this stub, where the toolkit's MaterialBuilder keeps
        /// it as a ShaderStyle string.
        /// </summary>
        public MaterialBuilder WithMetallicRoughnessShader()
        {
            Unlit = false;
            return this;
        }

        public MaterialBuilder WithUnlitShader()
        {
            Unlit = true;
            return this;
        }

        public MaterialBuilder WithAlpha(AlphaMode alphaMode)
        {
            AlphaMode = alphaMode;
            return this;
        }

        public MaterialBuilder WithBaseColor(Vector4 color)
        {
            UseChannel(KnownChannel.BaseColor).Parameter = color;
            return this;
        }

        public MaterialBuilder WithMetallicRoughness(float metallic, float roughness)
        {
            UseChannel(KnownChannel.MetallicRoughness).Parameter = new Vector4(metallic, roughness, 0, 0);
            return this;
        }

        public MaterialBuilder WithChannelImage(KnownChannel channel, MemoryImage image)
        {
            UseChannel(channel).Texture = new TextureBuilder { PrimaryImage = image };
            return this;
        }

        public ChannelBuilder UseChannel(KnownChannel channel)
        {
            if (!_channels.TryGetValue(channel, out var builder))
                _channels.Add(channel, builder = new ChannelBuilder());
            return builder;
        }

        public MaterialBuilder Clone()
        {
            var clone = (MaterialBuilder)MemberwiseClone();
            foreach (var channel in _channels.ToList())
            {
                clone._channels[channel.Key] = channel.Value.Clone();
            }
            return clone;
        }
    }

    public class ChannelBuilder
    {
        // Colour for BaseColor; (metallic, roughness, 0, 0) for MetallicRoughness.
        public Vector4? Parameter { get; set; }
        public TextureBuilder Texture { get; set; }

        internal ChannelBuilder Clone()
        {
            var clone = (ChannelBuilder)MemberwiseClone();
            clone.Texture = Texture?.Clone();
            return clone;
        }
    }

    public class TextureBuilder
    {
        public MemoryImage PrimaryImage { get; set; }
        public TextureWrapMode WrapS { get; private set; } = TextureWrapMode.REPEAT;
        public TextureWrapMode WrapT { get; private set; } = TextureWrapMode.REPEAT;
        public TextureMipMapFilter MinFilter { get; private set; } = TextureMipMapFilter.DEFAULT;
        public TextureInterpolationFilter MagFilter { get; private set; } = TextureInterpolationFilter.DEFAULT;

        public TextureBuilder WithSampler(TextureWrapMode wrapS, TextureWrapMode wrapT, TextureMipMapFilter minFilter = TextureMipMapFilter.DEFAULT, TextureInterpolationFilter magFilter = TextureInterpolationFilter.DEFAULT)
        {
            WrapS = wrapS;
            WrapT = wrapT;
            MinFilter = minFilter;
            MagFilter = magFilter;
            return this;
        }

        internal TextureBuilder Clone() => (TextureBuilder)MemberwiseClone();
    }
}
