namespace LEGO.DBILib
{
    public class CameraInfo
    {
        public CameraInfo() { }

        public string Name { get; internal set; }

        public float HorizontalFieldOfView { get; internal set; }
        public float Distance { get; internal set; }
        public Transformation Transformation { get; internal set; }

        public bool Orthographic { get; internal set; }
        public float OrthographicSize { get; internal set; }
        /// <summary>
        /// Calculates the vertical field of view
        /// </summary>
        /// <param name="horizontalFieldOfView">Horizontal field of view in degrees.</param>
        /// <param name="aspectRatio">Viewport aspect ratio.</param>
        /// <returns>Vertical field of view in degrees.</returns>
        public static float GetVerticalFieldOfView(float horizontalFieldOfView, float aspectRatio)
        {
            // Angles at or outside the open range 0 to 180 degrees yield 0 rather than a tangent
            // that blows up or flips sign.
            if (horizontalFieldOfView <= 0 || horizontalFieldOfView >= 180) return 0;

            var horizontalRadians = (horizontalFieldOfView * System.Math.PI) / 180;
            // Halves the angle, scales the tangent by the aspect ratio and doubles back; e.g. 90
            // degrees at aspect 2 gives 2*atan(0.5), about 53.13 degrees.
            var verticalRadians = 2 * System.Math.Atan(System.Math.Tan(horizontalRadians / 2) / aspectRatio);
            var verticalFieldOfView = (verticalRadians * 180) / System.Math.PI;
            return System.Convert.ToSingle(verticalFieldOfView);
        }
    }
}
