namespace LEGO.DBILib
{
    /// <summary>
    /// An arrow drawn from a bone of an exploded part, with a point at each end.
    /// </summary>
    public class Arrow
    {
        public enum TipStyle
        {
            None,
            Arrow
        }

        public class Point
        {
            public float Offset { get; internal set; }

            public Position3D Tangent { get; internal set; }

            public TipStyle Tip { get; internal set; }
        }

        public class VisualDesign
        {
            public int? Style { get; internal set; }

            public int? ColorId { get; internal set; }
        }

        public Arrow() { }

        public Bone Bone { get; internal set; }

        public Position3D Position { get; internal set; }

        public VisualDesign LocalDesign { get; internal set; }

        public Point Head { get; internal set; }

        public Point Tail { get; internal set; }
    }
}
