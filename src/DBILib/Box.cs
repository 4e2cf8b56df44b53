using System.Numerics;

namespace LEGO.DBILib
{
    /// <summary>
    /// A camera fitting box given by its two corners; an all-zero box means no fitting.
    /// </summary>
    public struct Box
    {
        public Box(Vector3 min, Vector3 max)
        {
            Min = new Position3D(min);
            Max = new Position3D(max);
        }

        public Position3D Min { get; internal set; }

        public Position3D Max { get; internal set; }

        /// <summary>
        /// Corner by corner, t = 0 gives a and t = 1 gives b.
        /// </summary>
        public static Box Lerp(Box a, Box b, float t)
        {
            return new Box(Vector3.Lerp(a.Min.Value, b.Min.Value, t), Vector3.Lerp(a.Max.Value, b.Max.Value, t));
        }
    }
}
