/*
 * A value type pairing a sticker sheet identifier with a decoration description.
 */
namespace LEGO.DBILib
{
    public struct StickerDescription
    {
        public Identifier StickerSheet{ get; internal set; }
        public DecorationDescription Decoration { get; internal set; }
    }

}
