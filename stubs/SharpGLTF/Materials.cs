// Stand-in for SharpGLTF.Toolkit (not served here): the material builder Pixy's exporter calls.
using System.IO;
using System.Numerics;
using SharpGLTF.Schema2;

namespace SharpGLTF.Materials
{
    public enum KnownChannel { BaseColor, MetallicRoughness }

    public enum AlphaMode { OPAQUE, MASK, BLEND }

    /// <summary>A metallic-roughness material described before it is written to a model.</summary>
    public class MaterialBuilder
    {
        private readonly ChannelBuilder _baseColor = new ChannelBuilder(KnownChannel.BaseColor) { Parameter = Vector4.One };
        private readonly ChannelBuilder _metallicRoughness = new ChannelBuilder(KnownChannel.MetallicRoughness) { Parameter = new Vector4(1, 1, 0, 0) };

        public MaterialBuilder(string name = null)
        {
            Name = name;
        }

        public string Name { get; set; }
        public bool DoubleSided { get; set; }
        public AlphaMode AlphaMode { get; set; } = AlphaMode.OPAQUE;
        public float AlphaCutoff { get; set; } = 0.5f;

        public MaterialBuilder WithDoubleSide(bool enabled)
        {
            DoubleSided = enabled;
            return this;
        }

        /// <summary>Metallic-roughness is the only shader this builder writes.</summary>
        public MaterialBuilder WithMetallicRoughnessShader() => this;

        public MaterialBuilder WithMetallicRoughness(float metallic, float roughness)
        {
            _metallicRoughness.Parameter = new Vector4(metallic, roughness, 0, 0);
            return this;
        }

        public MaterialBuilder WithBaseColor(Vector4 rgba)
        {
            _baseColor.Parameter = rgba;
            return this;
        }

        /// <summary>Reads the image file now, so an unreadable file fails here.</summary>
        public MaterialBuilder WithChannelImage(KnownChannel channel, string imagePath)
        {
            var image = new Memory.MemoryImage(File.ReadAllBytes(imagePath));
            if (!image.IsValid) throw new InvalidDataException("Not a supported image: " + imagePath);
            UseChannel(channel).Texture = new TextureBuilder(image);
            return this;
        }

        public MaterialBuilder WithAlpha(AlphaMode mode, float cutoff)
        {
            AlphaMode = mode;
            AlphaCutoff = cutoff;
            return this;
        }

        public ChannelBuilder UseChannel(KnownChannel channel)
            => channel == KnownChannel.BaseColor ? _baseColor : _metallicRoughness;

        /// <summary>Writes this material into the model.</summary>
        internal Material WriteTo(ModelRoot model)
        {
            var material = model.CreateMaterial(Name);
            material.InitializePBRMetallicRoughness();
            material.DoubleSided = DoubleSided;
            material.Alpha = (Schema2.AlphaMode)(int)AlphaMode;
            if (AlphaMode == AlphaMode.MASK) material.AlphaCutoff = AlphaCutoff;

            var baseColor = material.FindChannel("BaseColor").Value;
            baseColor.Color = _baseColor.Parameter;
            var texture = _baseColor.Texture;
            if (texture != null)
                baseColor.SetTexture(0, model.UseImage(texture.Image), null,
                    texture.WrapS, texture.WrapT, texture.MinFilter, texture.MagFilter);

            var metallicRoughness = material.FindChannel("MetallicRoughness").Value;
            metallicRoughness.SetFactor("MetallicFactor", _metallicRoughness.Parameter.X);
            metallicRoughness.SetFactor("RoughnessFactor", _metallicRoughness.Parameter.Y);
            return material;
        }
    }

    public class ChannelBuilder
    {
        internal ChannelBuilder(KnownChannel key)
        {
            Key = key;
        }

        public KnownChannel Key { get; }
        public Vector4 Parameter { get; set; }
        public TextureBuilder Texture { get; internal set; }
    }

    public class TextureBuilder
    {
        internal TextureBuilder(Memory.MemoryImage image)
        {
            Image = image;
        }

        public Memory.MemoryImage Image { get; }
        public TextureWrapMode WrapS { get; private set; } = TextureWrapMode.REPEAT;
        public TextureWrapMode WrapT { get; private set; } = TextureWrapMode.REPEAT;
        public TextureMipMapFilter MinFilter { get; private set; } = TextureMipMapFilter.DEFAULT;
        public TextureInterpolationFilter MagFilter { get; private set; } = TextureInterpolationFilter.DEFAULT;

        public TextureBuilder WithSampler(TextureWrapMode ws, TextureWrapMode wt, TextureMipMapFilter min, TextureInterpolationFilter mag)
        {
            WrapS = ws;
            WrapT = wt;
            MinFilter = min;
            MagFilter = mag;
            return this;
        }
    }
}
