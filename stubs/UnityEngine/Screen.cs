// Stand-in for the engine's Screen: a fixed 1080 x 1920 device at 400 dpi that starts in portrait;
// turning it to a landscape side swaps width and height. AutoRotation keeps the side the device is on.
namespace UnityEngine
{
    public enum ScreenOrientation { Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight, AutoRotation }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        const int ShortSide = 1080, LongSide = 1920;
        static ScreenOrientation side = ScreenOrientation.Portrait;

        static bool Landscape => side == ScreenOrientation.LandscapeLeft || side == ScreenOrientation.LandscapeRight;
        public static int width => Landscape ? LongSide : ShortSide;
        public static int height => Landscape ? ShortSide : LongSide;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static float dpi => 400f;

        public static bool autorotateToPortrait { get; set; } = true;
        public static bool autorotateToPortraitUpsideDown { get; set; } = true;
        public static bool autorotateToLandscapeLeft { get; set; } = true;
        public static bool autorotateToLandscapeRight { get; set; } = true;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;

        public static ScreenOrientation orientation
        {
            get => side;
            set { if (value != ScreenOrientation.AutoRotation) side = value; }
        }
    }
}
