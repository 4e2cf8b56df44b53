/*
 * Describes a numbered bag and the bricks in it; code outside this assembly can read both but not
 * set them.
 */
namespace LEGO.DBILib
{
    public class Bag
    {
        public Elements Elements { get; internal set; } = new Elements();
        public Bag() { }
        public uint Number { get; internal set; }
    }
}
