// Stand-in for the engine's download and upload handlers (UnityEngine.Networking): a download
// handler keeps the body of the answer; the texture and bundle handlers read it when asked for their
// content (null when it is not an image or a bundle); an upload handler holds the body to send.
using System;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        volatile byte[] received;

        public byte[] data => received;

        internal void Receive(byte[] body) => received = body;

        internal static T Of<T>(UnityWebRequest www) where T : DownloadHandler =>
            www.downloadHandler as T ?? throw new InvalidOperationException("The request's download handler is not a " + typeof(T).Name);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D texture;

        public static Texture2D GetContent(UnityWebRequest www)
        {
            var handler = Of<DownloadHandlerTexture>(www);
            if (handler.texture == null && handler.data != null) handler.texture = ImageCodec.Load(handler.data);
            return handler.texture;
        }
    }

    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        readonly string bundleName;
        AssetBundle assetBundle;

        internal DownloadHandlerAssetBundle(string bundleName) { this.bundleName = bundleName; }

        public static AssetBundle GetContent(UnityWebRequest www)
        {
            var handler = Of<DownloadHandlerAssetBundle>(www);
            if (handler.assetBundle == null && handler.data != null)
            {
                handler.assetBundle = AssetBundle.LoadFromMemory(handler.data);
                if (handler.assetBundle != null) handler.assetBundle.name = handler.bundleName;
            }
            return handler.assetBundle;
        }
    }

    public class UploadHandler
    {
        internal byte[] data;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
