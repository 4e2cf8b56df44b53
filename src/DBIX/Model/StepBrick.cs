/*
 * Swaps the renderer materials of a built brick to show it flashing, outlined by a selection
 * stencil or ghosted. Flashing and stencil first record each renderer's shared material in a
 * buffer and later restore it from there, so they must be undone with RestoreMaterials before
 * another backup. Ghosting does not use that buffer; it is undone by loading the standard material
 * whose name is the ghost material's name with the ghost suffix removed.
 */
using System.Collections.Generic;
using System.Linq;
using LEGO.Base;
using LEGO.Base.Model;
using UnityEngine;

namespace LEGO.DBIX.Model
{
    public class StepBrick : SceneBrick
    {
        public delegate void MaterialChangeDelegate(Renderer r);

        /// <summary>
        /// Maps each renderer to the shared material it had before a flashing or stencil swap;
        /// BackupMaterials fills it and RestoreMaterials empties it.
        /// </summary>
        private readonly Dictionary<Renderer, Material> _stepMaterialBuffer = new Dictionary<Renderer, Material>();

        public bool Ghosted { get; private set; }

        protected override Transform MainPart
        {
            get
            {
                // An app config flag chooses whether the first or the last brick part acts as the
                // main transform.
                return DbixApplication.Instance.DbixAppConfig.UseBrickFirstPartTransformation ? BrickParts.Values.First() : BrickParts.Values.Last();
            }
        }

        private void ApplyFlashingMaterial(Renderer renderer)
        { 
            var mtl = renderer.sharedMaterial;
            var mtlName = mtl.CleanName() + Constants.MP_FLASHING; 
            var flashingMtl = MaterialFactory.Instance.ConstructFlashingMaterial(renderer.sharedMaterial, mtlName);
            // Copying the keywords keeps the same shader features enabled on the flashing material
            // as on the original.
            CopyKeywords(flashingMtl, mtl);
            renderer.material = flashingMtl;
        }

        // Replicate shader features
        private void CopyKeywords(Material dstMtl, Material srcMtl)
        {
            // disable all features
            for (int i = dstMtl.shaderKeywords.Length - 1; i >= 0; i--)
                dstMtl.DisableKeyword(dstMtl.shaderKeywords[i]);

            // match features of original
            for (int i = 0; i < srcMtl.shaderKeywords.Length; i++)
                dstMtl.EnableKeyword(srcMtl.shaderKeywords[i]);
        }

        private void ApplySelectionStencilMaterial(Renderer renderer)
        {
            var mtl = renderer.sharedMaterial;
            var mtlName = mtl.CleanName() + Constants.MP_STENCIL;
            var stencilMtl = MaterialFactory.Instance.ConstructSelectionStencilMaterial(renderer.sharedMaterial, mtlName);
            CopyKeywords(stencilMtl, mtl);
            renderer.material = stencilMtl;
        }

        private void ApplyGhostMaterial(Renderer renderer)
        {
            var name = renderer.material.CleanName() + Constants.MP_GHOST;
            var ghostMtl = MaterialFactory.Instance.ConstructGhostMaterial(renderer.material, name);
            // The texture check is taken before the renderer's materials are destroyed.
            var hasNoTex = renderer.material.mainTexture == null;
            for (int i = 0; i < renderer.materials.Length; i++)
                Destroy(renderer.materials[i]);
            // Texture-less ghosts get a second "Depth" material alongside the ghost material;
            // textured ones get only the ghost material.
            if (hasNoTex)
            {
                renderer.materials = new Material[] { ghostMtl, MaterialFactory.GetMaterialResource("Depth") };
            }
            else
            {
                renderer.material = ghostMtl;
            }
        }

        private void RevertMaterial(Renderer renderer)
        {
            // Assumes the ghost naming from ApplyGhostMaterial: removing the ghost suffix gives
            // the resource name of the standard material.
            var mtlName = renderer.material.CleanName().Replace(Constants.MP_GHOST, string.Empty);
            var standardMtl = MaterialFactory.GetMaterialResource(mtlName.Substring(0, mtlName.Length));
            for (int i = 0; i < renderer.materials.Length; i++)
                Destroy(renderer.materials[i]);
            renderer.materials = new Material[] { standardMtl };
        }

        public void ToggleFlashing(bool on)
        {
            if (on)
                BackupMaterials(ApplyFlashingMaterial);
            else
                RestoreMaterials();
        }
        public void ToggleSelectionStencil(bool on)
        {
            if (on)
                BackupMaterials(ApplySelectionStencilMaterial);
            else
                RestoreMaterials();
        }
        public void BackupMaterials(MaterialChangeDelegate mtlChangeDelegate)
        {
            foreach (var renderer in Renderers)
            {
                // The shared material is stored before the delegate runs, so the buffer keeps the
                // original rather than the new instance; a null delegate only records.
                _stepMaterialBuffer[renderer] = renderer.sharedMaterial;
                if (mtlChangeDelegate == null)
                    continue;
                mtlChangeDelegate(renderer);
            }
        }

        public void RestoreMaterials()
        {
            foreach (var renderer in Renderers)
            {
                // destroy any material instance created by the previous shader
                Destroy(renderer.material);

                // The renderer must have been buffered by BackupMaterials, since the dictionary
                // indexer throws for a missing key.
                renderer.material = _stepMaterialBuffer[renderer];
            }
            _stepMaterialBuffer.Clear();
        }

        public void ToggleGhost(bool on)
        {
            // A call with the current state does nothing, so ghost materials are never applied or
            // reverted twice.
            if (Ghosted == on)
                return;
            if (on)
            {
                foreach (var renderer in Renderers)
                {
                    ApplyGhostMaterial(renderer);
                    renderer.gameObject.layer = LayerMask.NameToLayer("GhostBrick");
                }
            }
            else
            {
                foreach (var renderer in Renderers)
                {
                    RevertMaterial(renderer);
                    renderer.gameObject.layer = LayerMask.NameToLayer("Default");
                }
            }

            // Sets Ghosted and passes the same new value on to ToggleVisible.
            ToggleVisible(Ghosted = on);
        }
    }
}
