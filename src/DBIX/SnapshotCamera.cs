/*
 * Renders this object's camera once into a temporary render texture of the requested size and
 * copies the pixels into a new Texture2D. TakeSnapshot sets up and releases the render target,
 * while Snapshot does the render and the readback. The camera is left disabled between calls.
 */
using UnityEngine;

namespace LEGO.DBIX
{
    public class SnapshotCamera : MonoBehaviour
    {
        Camera _camera;

        void Awake()
        {
            _camera = GetComponent<Camera>();
        }

        public Texture2D TakeSnapshot(int resWidth, int resHeight)
        {
            // Activating the object first also runs Awake if it never ran, so _camera is set
            // before Snapshot uses it.
            gameObject.SetActive(true);
            RenderTexture snapshotTex = RenderTexture.GetTemporary(resWidth, resHeight, 16, RenderTextureFormat.ARGB32);
            snapshotTex.Create();
            GetComponent<Camera>().targetTexture = snapshotTex;
            Texture2D snapshot = Snapshot(resWidth, resHeight, snapshotTex);
            snapshotTex.DiscardContents();
            GetComponent<Camera>().targetTexture = null;
            RenderTexture.ReleaseTemporary(snapshotTex);
            return snapshot;
        }

        private Texture2D Snapshot(int w, int h, RenderTexture snapshotTex)
        {
            _camera.enabled = true;
            _camera.Render();
            Texture2D texture = new Texture2D(w, h, TextureFormat.ARGB32, false);
            RenderTexture.active = snapshotTex;
            texture.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
            texture.Apply();
            RenderTexture.active = null;
            GetComponent<Camera>().enabled = false;
            return texture;
        }
    }
}
