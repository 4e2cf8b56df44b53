using System.Collections.Generic;

namespace LEGO.DBILib
{
    public class Part
    {
        public enum Type
        {
            Rigid,
            Flex,
            Sticker
        }

        public Part() { }

        public Brick Parent { get; internal set; }

        public List<SurfaceDescription> Surfaces { get; internal set; } = new List<SurfaceDescription>();

        public Type PartType { get; internal set; }

        /// <summary>
        /// Set only for a part that is a variant of its design.
        /// </summary>
        public Identifier? Variant { get; internal set; }

        public Identifier Design { get; internal set; }

        public List<DecorationDescription> Decorations { get; internal set; } = new List<DecorationDescription>();

        /// <summary>
        /// Filled in only for parts of type Sticker.
        /// </summary>
        public StickerDescription Sticker { get; internal set; }

        public List<Bone> Bones { get; internal set; } = new List<Bone>();
    }
}
