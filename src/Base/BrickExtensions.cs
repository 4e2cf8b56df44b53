using System.Linq;
using System.Text;
using LEGO.DBILib;

namespace LEGO.Base
{
    /// <summary>
    /// What the apps ask of a parsed brick: its kind, the bundles it loads from, and the tags that
    /// tell which bricks are alike.
    /// </summary>
    public static class BrickExtensions
    {
        public static bool IsStickerBrick(this Brick brick)
        {
            return brick.Parts.Any(p => p.PartType == Part.Type.Sticker);
        }

        public static bool IsFlexBrick(this Brick brick)
        {
            return brick.Parts.Any(p => p.PartType == Part.Type.Flex);
        }

        public static bool IsVariantBrick(this Brick brick)
        {
            return brick.Parts.Any(p => p.Variant.HasValue);
        }

        public static Identifier GetStickerSheet(this Brick brick)
        {
            return brick.Parts.First(p => p.PartType == Part.Type.Sticker).Sticker.StickerSheet;
        }

        public static DecorationDescription GetStickerDecorationDescription(this Brick brick)
        {
            return brick.Parts.First(p => p.PartType == Part.Type.Sticker).Sticker.Decoration;
        }

        /// <summary>
        /// The geometry bundle of a part: a model shows a part's variant, the box its design.
        /// </summary>
        public static string GetBrickPartInstanceID(this Brick brick, Part part, bool isModelBrick)
        {
            return (isModelBrick && part.Variant.HasValue ? part.Variant.Value.Id : part.Design.Id).ToString();
        }

        /// <summary>
        /// Bricks with the same tag load the same bundles and can share one draft; a sticker brick
        /// also needs its own sticker.
        /// </summary>
        public static string ResourceTag(this Brick brick)
        {
            var tag = new StringBuilder(brick.Design.ToString());
            foreach (Part part in brick.Parts)
                tag.Append('|').Append(part.Design).Append('/').Append(part.Variant);
            tag.Append("|deco ").Append(brick.DecorationBrief);
            if (brick.IsStickerBrick())
                tag.Append("|sticker ").Append(brick.PersistentId).Append(' ').Append(brick.GetStickerDecorationDescription().ImageId);
            return tag.ToString();
        }

        /// <summary>
        /// Bricks that look the same in the parts list: design, colours and decorations.
        /// </summary>
        public static string UniqueEOPTag(this Brick brick)
        {
            var tag = new StringBuilder(brick.Design.ToString());
            foreach (Part part in brick.Parts)
            {
                tag.Append('|').Append(part.Design);
                foreach (SurfaceDescription surface in part.Surfaces)
                    tag.Append(' ').Append(surface.ColorId).Append(':').Append(surface.ShaderId);
                foreach (DecorationDescription decoration in part.Decorations)
                    tag.Append(' ').Append(decoration.ImageId).Append(':').Append(decoration.SurfaceName);
                if (part.PartType == Part.Type.Sticker)
                    tag.Append(" sticker ").Append(part.Sticker.Decoration.ImageId);
            }
            return tag.ToString();
        }
    }
}
