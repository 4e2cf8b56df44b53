/*
 * Renders an avatar GameObject into a Texture2D with this object's Camera and can blend the result
 * over a background texture. TakeSnapshot turns off most scene lights and moves the avatar to the
 * "Snapshot" layer. It then places the camera and has Snapshot render into a temporary render
 * texture and copy the pixels out. Afterwards it restores the layer, the lights and the camera's
 * inactive state, and only then does the optional background blend. The caller owns the returned
 * texture.
 */
using System.Collections.Generic;
using UnityEngine;
using LEGO.Base;
using LEGO.AB;

namespace LEGO.AB
{
    public class SnapshotCamera : MonoBehaviour
    {
        /// <summary>
        /// Only Y and the negated Z are used, as the camera's height and depth; the camera's X
        /// always follows the avatar.
        /// </summary>
        public Vector3 Position;
        /// <summary>
        /// Used in place of Position when TakeSnapshot is called with useSecondaryPos true.
        /// </summary>
        public Vector3 SecondaryPosition;
        /// <summary>
        /// Shader for the material that draws the snapshot, bound as _DetailTex, onto the
        /// background.
        /// </summary>
        public Shader blitDecosShader;
        
        /// <summary>
        /// Scaled copy of the last background. It is reused while the incoming background's name
        /// and the target width and height still match.
        /// </summary>
        private Texture2D backgroundTex;

        /// <summary>
        /// Takes a snapshot of the avatar
        /// </summary>
        /// <param name="go">Game object that represents the avatar</param>
        /// <returns>Texture2D that represents a snapshot of the avatar</returns>
        public Texture2D TakeSnapshot(GameObject go, string prefix="", bool useSecondaryPos = false, Texture2D backgroundTexture = null)
        {
            //  Get custom Width/Height
            int width = AvatarBuilder.Instance.AppSettings.GetPrefAsInt("SnapshotCamera/" + prefix + "RenderTargetWidth");
            // Keys are built from the prefix: "Thumb" reads
            // "SnapshotCamera/ThumbRenderTargetWidth", and the empty default reads
            // "SnapshotCamera/RenderTargetWidth".
            int height = AvatarBuilder.Instance.AppSettings.GetPrefAsInt("SnapshotCamera/" + prefix + "RenderTargetHeight");
            
            // Saved so the avatar's own layer can be put back after rendering.
            int layer = go.layer;
            List<KeyValuePair<Light, bool>> prevLightsState = new List<KeyValuePair<Light, bool>>();

            Light[] lights = FindObjectsOfType<Light>();
            foreach(Light light in lights)
            {
                // Only lights that have a parent other than this camera are turned off and
                // recorded; root-level lights and lights under the camera are left as they are.
                if(light.transform.parent != null && light.transform.parent != this.transform)
                {
                    prevLightsState.Add(new KeyValuePair<Light, bool>(light, light.enabled));
                    light.enabled = false;
                }
            }

            // The camera object is kept inactive between snapshots and switched on only for the
            // render.
            gameObject.SetActive(true);

            // Uses a 16-bit depth buffer. The texture comes from Unity's temporary pool and goes
            // back to it at ReleaseTemporary.
            RenderTexture renderTexture = RenderTexture.GetTemporary(width, height, 16, RenderTextureFormat.ARGB32);
            renderTexture.Create();
            GetComponent<Camera>().targetTexture = renderTexture;
            Utils.SetLayer(go, LayerMask.NameToLayer("Snapshot"));

            // Example: Position (0, 1.5, 3) with the avatar at x = 2 puts the camera at (2, 1.5,
            // -3).
            transform.position = new Vector3(go.transform.position.x, useSecondaryPos ? SecondaryPosition.y : Position.y, useSecondaryPos ? -SecondaryPosition.z : -Position.z);
            Texture2D snapshot = Snapshot(width, height, renderTexture);
            renderTexture.DiscardContents();
            // The camera's target is cleared before the texture is released, so the camera never
            // points at a pooled texture.
            GetComponent<Camera>().targetTexture = null;
            RenderTexture.ReleaseTemporary(renderTexture);

            Utils.SetLayer(go, layer);
            gameObject.SetActive(false);

            // Puts back each light's recorded state rather than enabling every light, so lights
            // that were already off stay off.
            foreach (var item in prevLightsState)
            {
                item.Key.enabled = item.Value;
            }

            // Runs after the scene is restored because it works only on the copied pixels.
            if (backgroundTexture != null)
            {
                Material blitMat = new Material(blitDecosShader);
                blitMat.SetTexture("_DetailTex", snapshot);

                //  Check to futher optimize the amount of allocations made
                if (backgroundTex == null || backgroundTex.name != backgroundTexture.name || backgroundTex.width != width || backgroundTex.height != height)
                {
                    // Scaling allocates a new texture, so it happens only on first use, on a new
                    // background name or on a changed size.
                    backgroundTex = Utils.ScaleTexture(backgroundTexture, width, height);
                    backgroundTex.name = backgroundTexture.name;
                }

                Texture2D blitted = Utils.BlitTextures(backgroundTex, blitMat);
                // Once blended, the unblended snapshot is destroyed and only the blitted texture
                // is returned.
                Destroy(snapshot);
                snapshot = blitted;
            }

            return snapshot;
        }

        /// <summary>
        /// Takes a snapshot.
        /// </summary>
        /// <param name="w">Width.</param>
        /// <param name="h">Height.</param>
        /// <param name="snapshotTex">Snapshot tex.</param>
        private Texture2D Snapshot(int w, int h, RenderTexture snapshotTex)
        {
            // The camera renders once on demand and is disabled again at the end of this method.
            GetComponent<Camera>().enabled = true;
            GetComponent<Camera>().Render();
            Texture2D snapshot = new Texture2D(w, h, TextureFormat.ARGB32, false);
            // ReadPixels copies from the active render texture, so the snapshot target must be
            // active first and is reset afterwards.
            RenderTexture.active = snapshotTex;
            snapshot.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
            // Apply uploads the pixels read into the texture's CPU copy.
            snapshot.Apply();
            RenderTexture.active = null;
            GetComponent<Camera>().enabled = false;

            return snapshot;
        }
    }
}
