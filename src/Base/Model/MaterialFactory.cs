/*
 * Creates and caches derived Unity materials (flashing, selection stencil, ghost, ABS surface,
 * paint and decoration variants) from base materials held in AssetCache. Each Construct method
 * first looks up a string key in AssetCache. On a miss it clones a source or template material,
 * adjusts shader properties and keywords, names the clone after the key and registers it as
 * non-permanent, so later calls with the same key get that same instance. The cache is keyed only
 * by that string, so a second call with a known key returns the first result even if its other
 * arguments differ.
 */
using System;
using LEGO.Base.Assets;
using UnityEngine;

namespace LEGO.Base.Model
{
    public class MaterialFactory
    {
        /// <summary>
        /// Values are 0 to 3 in declaration order; ConstructABSMaterial gets a BlendMode by casting
        /// the float stored under SHADER_MODE.
        /// </summary>
        public enum BlendMode
        {
            Opaque,
            Cutout,
            Fade,
            Transparent
        }

        private static MaterialFactory _instance;

        public static MaterialFactory Instance
        {
            get
            {
                // Created lazily on first access and reused after that.
                if (_instance == null)
                {
                    _instance = new MaterialFactory();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to get an object.
        /// </summary>
        private MaterialFactory()
        {
        }

        public static Material GetMaterialResource(string id)
        {
            Material mat = AssetCache.GetResourceEntity<Material>(id);
            // On a miss the material with id "1" is returned instead; if that is also absent the
            // result is null.
            if (mat == null)
            {
                LEGOLogger.LogWarning("Couldn't find material {0}", id);
                return AssetCache.GetResourceEntity<Material>("1");
            }
            return mat;
        }

        public Material ConstructFlashingMaterial(Material original, string identifier)
        {
            Material flashing = AssetCache.GetResourceEntity<Material>(identifier);

            if (flashing == null)
            {
                // Copies the original, so the original's own "_Flashing" value is left as it was.
                flashing = new Material(original);
                flashing.SetFloat("_Flashing", 1);
                flashing.name = identifier;
                AssetCache.AddResourceEntity(flashing, permanent: false);
            }

            return flashing;
        }

        public Material ConstructSelectionStencilMaterial(Material original, string identifier)
        {
            Material selectionStencil = AssetCache.GetResourceEntity<Material>(identifier);

            if (selectionStencil == null)
            {
                // Starts from a full copy of the original, so only the stencil values and the name
                // differ from it.
                selectionStencil = new Material(original);

                // making original material apply stencil with special ID value to mask selection outline
                selectionStencil.SetFloat(Constants.SHADER_STENCIL_MASK, Constants.SELECTION_STENCIL_ID);
                selectionStencil.SetFloat(Constants.SHADER_STENCIL_OP, 2);
                selectionStencil.name = identifier;

                AssetCache.AddResourceEntity(selectionStencil, permanent: false);
            }

            return selectionStencil;
        }

        public Material ConstructGhostMaterial(Material original, string identifier)
        {
            Material ghostMaterial = AssetCache.GetResourceEntity<Material>(identifier);

            if (ghostMaterial == null)
            {
                // The "Ghost" template must already be cached; its shader and properties form the
                // base, and only selected values come from the original.
                Material ghostBase = AssetCache.GetResourceEntity<Material>("Ghost");
                ghostMaterial = new Material(ghostBase.shader);
                ghostMaterial.CopyPropertiesFromMaterial(ghostBase);

                // CopyTextureProperty changes the wrap mode on the shared texture object, so the
                // original's main, bump and paint textures change too.
                CopyTextureProperty(original, ghostMaterial, Constants.SHADER_MAIN_TEX, TextureWrapMode.Clamp);
                CopyTextureProperty(original, ghostMaterial, Constants.SHADER_BUMP_MAP, TextureWrapMode.Repeat);
                CopyTextureProperty(original, ghostMaterial, Constants.SHADER_PAINT_MAP, TextureWrapMode.Clamp);

                if (original.HasProperty(Constants.SHADER_COLOR))
                {
                    // Keeps the original RGB and replaces only alpha, e.g. a red (1,0,0,1) becomes
                    // (1,0,0,N_GHOST_ALPHA).
                    Color c = original.GetColor(Constants.SHADER_COLOR);
                    c.a = Constants.N_GHOST_ALPHA;
                    ghostMaterial.SetColor(Constants.SHADER_COLOR, c);
                }

                ghostMaterial.SetInt(Constants.SHADER_OFFSET, -1);

                // Glitter is enabled only when the original has both noise properties; otherwise
                // the template's keyword state stays as it is.
                if (original.HasProperty(Constants.SHADER_NOISE_SIZE) && original.HasProperty((Constants.SHADER_NOISE_DENSITY)))
                {
                    float size = original.GetFloat(Constants.SHADER_NOISE_SIZE);
                    float density = original.GetFloat(Constants.SHADER_NOISE_DENSITY);

                    ghostMaterial.EnableKeyword(Constants.KW_GLITTER);
                    ghostMaterial.SetFloat(Constants.SHADER_NOISE_SIZE, size);
                    ghostMaterial.SetFloat(Constants.SHADER_NOISE_DENSITY, density);
                }

                ghostMaterial.name = identifier;

                AssetCache.AddResourceEntity(ghostMaterial, permanent: false);
            }

            return ghostMaterial;
        }

        public Material ConstructABSMaterial(string matID, DBILib.SurfaceDescription.Shader shader, string tag, Texture2D normalMap)
        {
            // The tag takes part in the key only when a normal map is given, e.g. matID "21" with
            // tag "t" gives "21_<shader>_t", and without a map "21_<shader>".
            string permId = normalMap != null ?
                matID + "_" + shader.ToString() + "_" + tag :
                matID + "_" + shader.ToString();

            Material lookupMaterial = AssetCache.GetResourceEntity<Material>(permId);

            if (lookupMaterial == null)
            {
                // Source of the colour and blend mode; through GetMaterialResource this may be the
                // "1" fallback.
                lookupMaterial = GetMaterialResource(matID);
                // The template path is built from the shader enum's name.
                Material sampleMaterial = AssetCache.GetLazyLoadResourceEntity<Material>("Base/Materials/" + shader);

                if (sampleMaterial != null)
                {
                    Material material = new Material(sampleMaterial.shader);
                    material.CopyPropertiesFromMaterial(sampleMaterial);

                    // Read from the colour source, not the template, so a transparent source
                    // switches a Standard template into transparent blending.
                    BlendMode blendMode = (BlendMode)lookupMaterial.GetFloat(Constants.SHADER_MODE);
                    //Setting default blend mode
                    if (sampleMaterial.shader.name.Contains("Standard"))
                    {
                        if (blendMode == BlendMode.Fade || blendMode == BlendMode.Transparent)
                        {
                            // Fade and Transparent are both set to mode 2, with blend factors 5
                            // and 10 (UnityEngine.Rendering.BlendMode SrcAlpha and
                            // OneMinusSrcAlpha), depth writes off and the transparent render queue
                            // 3000.
                            material.SetFloat(Constants.SHADER_MODE, 2);
                            material.SetInt(Constants.SHADER_SRC_BLEND, 5);
                            material.SetInt(Constants.SHADER_DST_BLEND, 10);
                            material.SetFloat(Constants.SHADER_STENCIL_OP, 0);
                            material.SetInt(Constants.SHADER_Z_WRITE, 0);

                            material.DisableKeyword(Constants.KW_ALPHATEST_ON);
                            material.EnableKeyword(Constants.KW_ALPHABLEND_ON);
                            material.EnableKeyword(Constants.KW_NORMALMAP);
                            material.DisableKeyword(Constants.KW_ALPHAPREMULTIPLY_ON);
                            material.renderQueue = 3000;
                        }
                    }
                    // Apart from the blend setup, only the colour is taken from the source
                    // material.
                    material.color = lookupMaterial.color;
                    lookupMaterial = material;
                    if (normalMap != null)
                    {
                        lookupMaterial.EnableKeyword(Constants.KW_NORMALMAP);
                        // Changes the wrap mode on the caller's texture object itself.
                        normalMap.wrapMode = TextureWrapMode.Repeat;
                        lookupMaterial.SetTexture(Constants.SHADER_BUMP_MAP, normalMap);

                    }

                    lookupMaterial.name = permId;

                    AssetCache.AddResourceEntity(lookupMaterial, permanent: false);
                }
                else
                {
                    LEGOLogger.LogWarning("Can't find physical material '{0}'", shader.ToString());
                    // This fallback copy is neither named nor cached, so every call on this path
                    // makes a new material.
                    lookupMaterial = new Material(lookupMaterial);
                }
            }

            return lookupMaterial;
        }

        public Material CostructPaintMaterial(string matId, Texture2D paintTex, bool copyTexture = false)
        {
            // A null texture contributes an empty name; two textures with the same name share one
            // cached material.
            string matPermId = matId + Constants.MP_PAINT + (paintTex != null ? paintTex.name : string.Empty);
            Material lookupMaterial = AssetCache.GetResourceEntity<Material>(matPermId);

            if (lookupMaterial == null)
            {
                // Uses a direct cache lookup with no "1" fallback, so matId must already be
                // cached.
                Material no_paint_mat = AssetCache.GetResourceEntity<Material>(matId);
                Material material = new Material(no_paint_mat.shader);

                material.CopyPropertiesFromMaterial(no_paint_mat);

                if (paintTex != null)
                {
                    // Wrap and filter settings are applied to the caller's texture before any copy
                    // is made.
                    paintTex.wrapMode = TextureWrapMode.Clamp;
                    paintTex.filterMode = FilterMode.Bilinear;
                    if (copyTexture)
                    {
                        paintTex = Utils.CopyTexture(paintTex);
                    }
                    material.SetTexture(Constants.SHADER_PAINT_MAP, paintTex);
                }
                lookupMaterial = material;
                lookupMaterial.name = matPermId;

                AssetCache.AddResourceEntity(lookupMaterial, permanent: false);
            }
            return lookupMaterial;
        }

        public Material ConstructDecorationMaterial(Texture2D decoTex = null, bool copyTexture = false)
        {
            Material lookupMaterial = null;
            // Without a texture, the MP_SHARED suffix makes every such call share one material.
            string keyToDecoMaterial = Constants.MP_DECORATION + (decoTex != null ? decoTex.name : Constants.MP_SHARED);

            lookupMaterial = AssetCache.GetResourceEntity<Material>(keyToDecoMaterial);

            if (lookupMaterial == null)
            {
                // The "Decoration" template must already be cached.
                Material noDecoMaterial = AssetCache.GetResourceEntity<Material>("Decoration");
                Material material = new Material(noDecoMaterial.shader);

                material.CopyPropertiesFromMaterial(noDecoMaterial);

                if (decoTex != null)
                {
                    decoTex.wrapMode = TextureWrapMode.Clamp;
                    decoTex.filterMode = FilterMode.Bilinear;
                    if (copyTexture)
                    {
                        decoTex = Utils.CopyTexture(decoTex);
                    }
                    material.SetTexture(Constants.SHADER_MAIN_TEX, decoTex);
                    // Specular highlights are turned off only for textured decorations.
                    material.EnableKeyword(Constants.KW_SPECULARHIGHLIGHTS_OFF);
                    material.SetFloat(Constants.SHADER_SPECULAR_HIGHLIGHTS, 0);
                }

                // Cleared on every new decoration material whatever the template holds;
                // ApplyFoilBrickFix can turn them on again.
                material.DisableKeyword(Constants.KW_COLOR_ON_BOTH_SIDES);
                material.DisableKeyword(Constants.KW_FOIL_EFFECT);

                lookupMaterial = material;
                lookupMaterial.name = keyToDecoMaterial;

                AssetCache.AddResourceEntity(lookupMaterial, permanent: false);
            }

            return lookupMaterial;
        }

        /// <summary>
        /// Does nothing when the property is missing or holds no texture; when it copies, the
        /// texture is shared, not duplicated.
        /// </summary>
        private void CopyTextureProperty(Material source, Material target, int textureId, TextureWrapMode wrapMode)
        {
            if (source.HasProperty(textureId))
            {
                Texture tex = source.GetTexture(textureId);
                if (tex != null)
                {
                    tex.wrapMode = wrapMode;
                    target.SetTexture(textureId, tex);
                }
            }
        }
        /// <summary>
        /// Changes the given material in place and does not name or cache it; the double-sided
        /// keyword is enabled in both cases.
        /// </summary>
        public static void ApplyFoilBrickFix(Material mtl, bool makeTransparent, Color shellColor)
        {
            // IMPORTANT! Turn "Render Double-sided" render option ON
            // in order to get foil brick properly rendered in GL
            mtl.EnableKeyword(Constants.KW_COLOR_ON_BOTH_SIDES);

            // foiled outer material (semi-transparency emulation)
            if (makeTransparent)
            {
                mtl.EnableKeyword(Constants.KW_COLOR_ON_BOTH_SIDES);
                mtl.EnableKeyword(Constants.KW_FOIL_EFFECT);
                mtl.SetColor(Constants.SHADER_FOIL_COLOR, shellColor);

                // Uses the same alpha-blend factors, stencil value, depth-write setting and render
                // queue as the transparent branch of ConstructABSMaterial, but leaves SHADER_MODE
                // unchanged.
                mtl.SetInt(Constants.SHADER_SRC_BLEND, 5);
                mtl.SetInt(Constants.SHADER_DST_BLEND, 10);
                mtl.SetFloat(Constants.SHADER_STENCIL_OP, 0);
                mtl.SetInt(Constants.SHADER_Z_WRITE, 0);
                mtl.renderQueue = 3000;
            }
        }
    }
}
