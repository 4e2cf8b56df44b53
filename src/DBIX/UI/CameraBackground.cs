/*
 * Loads a named background texture from the asset cache under the app's background folder and
 * shows it on the renderer. A new material copies the template's shader and properties, so the
 * serialized template material itself is never changed.
 */
using LEGO.Base;
using UnityEngine;

namespace LEGO.DBIX.UI
{
    public class CameraBackground : MonoBehaviour
    {
        [SerializeField] private Material backgroundMaterial;
        [SerializeField] public MeshRenderer backgroundRenderer;
        public Texture2D texture;
        private Camera myCamera;

        public void SetTexture(string textureName)
        {
            texture = LEGO.Base.Assets.AssetCache.GetLazyLoadResourceEntity<Texture2D>(DbixApplication.Instance.AppName + "/FranchiseBackgrounds/"+textureName);
            Material mat = new Material(backgroundMaterial.shader);
            mat.CopyPropertiesFromMaterial(backgroundMaterial);
            mat.mainTexture = texture;
            backgroundRenderer.material = mat;
        }
    }
}
