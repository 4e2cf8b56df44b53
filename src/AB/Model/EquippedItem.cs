/*
 * Builds the visible meshes and materials for one equipped avatar item from its draft's geometry
 * and decoration assets and its LXFML part data. PopulateItem picks one of two paths: a custom
 * item instantiates a single FBX under its only part, while a rigid item copies each part's
 * geometry meshes and then assigns materials and decorations to child surfaces found by name
 * ("Material_N", "Decoration_N"). Skinned surfaces take the skin or part colour and may bake
 * decoration textures over a colour through the shared Avatar.BlitColorMat material. Each surface
 * can also get a normal map chosen from a fixed list of reference names.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using LEGO.AB.Storage;
using LEGO.Base.Assets;
using LEGO.Base;

namespace LEGO.AB.Model
{
    public class EquippedItem : MonoBehaviour
    {
        /// <summary>
        /// Normal map names searched by substring in FindNormalMap; order matters because the first
        /// entry that contains the tag wins, and one entry covers several surfaces at once.
        /// </summary>
        private static List<string> NormalMapReferences = new List<string>
        {
            "3626_",
            "3814_Decoration_1",
            "3814_Decoration_2",
            "3814_Material_0",
            "3815_Decoration_1",
            "3815_Decoration_2",
            "3815_Material_0",
            "3816_Decoration_1",
            "3816_Decoration_2",
            "3816_Decoration_3",
            "3816_Material_0",
            "3817_Decoration_1",
            "3817_Decoration_2",
            "3817_Decoration_3",
            "3817_Material_0",
            "3818_Decoration_1_3818_Material_0_3819_Decoration_1_3819_Material_0",
            "3820_"
        };

        /// <summary>
        /// Item whose draft supplies the geometry and decoration assets and whose bricks supply the
        /// custom item's material.
        /// </summary>
        public BaseItem bi;
        /// <summary>
        /// Maps each part GameObject to its LXFML part; the key's name is also used as the geometry
        /// asset ID in SetGeometry.
        /// </summary>
        public Dictionary<GameObject, Lxfml.Brick.Part> lxfmlParts = new Dictionary<GameObject, Lxfml.Brick.Part>();

        /// <summary>
        /// Returns the first entry containing the tag, or an empty string when none does. For
        /// example, the tag "3815_" first matches "3815_Decoration_1", and "3819_Material_0"
        /// matches the combined 3818/3819 entry.
        /// </summary>
        private static string FindNormalMap(string tag)
        {
            foreach (string path in NormalMapReferences)
            {
                if (path.Contains(tag))
                {
                    return path;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Treats the draft's first data entity as a brick geometry asset, and its CustomGeometry
        /// flag decides the path.
        /// </summary>
        public void PopulateItem()
        {
            if ((bi.draft.GetDataEntities()[0] as BrickGeometryAsset).CustomGeometry)
            {
                PopulateCustomItem();
            }
            else
            {
                PopulateRigidItem();
            }
        }

        /// <summary>
        /// Geometry must come first: SetMaterials and SetDecorations look up the child surfaces
        /// that SetGeometry creates from the asset's children.
        /// </summary>
        public void PopulateRigidItem()
        {
            foreach (var lxfmlPart in lxfmlParts)
            {
                SetGeometry(lxfmlPart.Key);
                SetMaterials(lxfmlPart.Key, lxfmlPart.Value.materials);

                SetDecorations(lxfmlPart.Key, lxfmlPart.Value.decorations);
            }
        }

        /// <summary>
        /// Single() throws unless lxfmlParts holds exactly one entry, so a custom item must have
        /// exactly one part.
        /// </summary>
        public void PopulateCustomItem()
        {
            var geometry = (bi.draft.GetDataEntities()[0] as BrickGeometryAsset).FbxGeom;

            var instantiated = Instantiate(geometry, transform.position, transform.rotation);
            // The instance is parented under the part and its local pose is zeroed so that it sits
            // exactly on the part's origin.
            instantiated.transform.parent = lxfmlParts.Single().Key.transform;
            instantiated.transform.localPosition = Vector3.zero;
            instantiated.transform.localEulerAngles = Vector3.zero;

            // GetComponentInChildren also checks this object before its children, so the first
            // renderer found gets a cloned material for the first material ID of the first part of
            // the first brick.
            GetComponentInChildren<Renderer>().material = AssetCache.GetClonedMaterial(bi.bricks[0].parts[0].lxfmlPart.materials[0]);
        }

        /// <summary>
        /// Shares the source's mesh through sharedMesh and adds a renderer; a source without a
        /// MeshFilter adds nothing.
        /// </summary>
        private void CreateMeshComponents(GameObject src, GameObject dst)
        {
            MeshFilter filter = src.GetComponent<MeshFilter>();

            if (filter != null)
            {
                var meshFilter = dst.AddComponent<MeshFilter>();

                meshFilter.sharedMesh = filter.sharedMesh;

                dst.AddComponent<MeshRenderer>();
            }
        }

        /// <summary>
        /// The part GameObject's name is the geometry asset ID; a missing FbxGeom only logs a
        /// warning and leaves the part empty.
        /// </summary>
        private void SetGeometry(GameObject partGO)
        {
            GameObject geometry = (bi.draft.GetBundleAssetWithID(partGO.name) as BrickGeometryAsset).FbxGeom;
            if (geometry == null)
            {
                LEGOLogger.LogWarning("Missing geometry asset {0}", partGO.name);
            }
            else
            {
                // The asset root's own mesh goes on the part itself, then each direct child of the
                // asset becomes a new child at zero local offset and rotation; deeper descendants
                // are not copied.
                CreateMeshComponents(geometry, partGO);
                foreach (Transform mesh in geometry.transform)
                {
                    GameObject newObj = new GameObject(mesh.gameObject.name);
                    Transform newTransform = newObj.transform;

                    newTransform.transform.parent = partGO.transform;
                    newTransform.transform.localPosition = Vector3.zero;
                    newTransform.transform.localRotation = Quaternion.identity;

                    CreateMeshComponents(mesh.gameObject, newObj);
                }
            }
        }

        /// <summary>
        /// An empty ID array changes nothing. Materials are fetched from AssetCache by the ID's
        /// decimal string.
        /// </summary>
        public void SetMaterials(GameObject partGO, int[] matIds)
        {
            int lastMaterialId = 0;

            if (matIds.Length > 0)
            {
                // Several children means separate surfaces that are filled per index; with zero or
                // one child, only the first ID is applied to the part's own renderer.
                if (partGO.transform.childCount > 1)
                {
                    for (int i = 0; i < matIds.Length; i++)
                    {
                        // An ID of 0 reuses the last non-zero ID: {21, 0, 5} gives Material_0 and
                        // Material_1 material 21 and Material_2 material 5. A leading 0 looks up
                        // "0".
                        if (matIds[i] != 0)
                        {
                            lastMaterialId = matIds[i];
                        }

                        Transform surfaceGo = partGO.transform.Find("Material_" + i);
                        if (surfaceGo)
                        {
                            Material mat = AssetCache.GetResourceEntity<Material>(lastMaterialId.ToString());
                            if (mat != null)
                            {
                                surfaceGo.gameObject.GetComponent<Renderer>().material = mat;
                            }
                            else
                            {
                                LEGOLogger.LogWarning("missing material {0} on geometry ID {1}", lastMaterialId.ToString(), partGO.name);
                            }
                        }
                        else
                        {
                            LEGOLogger.LogWarning("missing submesh {0} on item {1}", i.ToString(), partGO.name);
                        }
                    }
                }
                else
                {
                    Material mat = AssetCache.GetResourceEntity<Material>(matIds[0].ToString());
                    if (mat != null)
                    {
                        partGO.GetComponent<Renderer>().material = mat;
                    }
                    else
                    {
                        LEGOLogger.LogWarning("missing material {0}", matIds[0].ToString());
                    }
                }
            }
        }
        /// <summary>
        /// decorations[i] maps to child "Decoration_{i+1}", so names are 1-based. A specTerm of -1
        /// leaves the specular colour untouched (see SetupDecorationMaterial).
        /// </summary>
        public void SetDecorations(GameObject partGO, int[] decorations, float specTerm = -1f)
        {
            if (decorations != null)
            {
                for (int i = 0; i < decorations.Length; i++)
                {
                    Transform pDecoGO = partGO.transform.Find("Decoration_" + (i + 1).ToString());
                    // Indexes that have no matching child are skipped without a warning.
                    if (pDecoGO != null)
                    {
                        if (decorations[i] != 0)
                        {
                            Texture2D texture = (bi.draft.GetBundleAssetWithID(decorations[i].ToString()) as DecorationAsset).Decoration;
                            if (texture != null)
                            {
                                pDecoGO.gameObject.GetComponent<Renderer>().material = SetupDecorationMaterial(texture, specTerm);
                            }
                            else
                            {
                                LEGOLogger.LogWarning("Missing decoration {0}", decorations[i].ToString());
                            }
                        }
                        else
                        {
                            // A decoration ID of 0 means that surface has no decoration, so it is
                            // hidden.
                            pDecoGO.gameObject.SetActive(false);
                        }
                    }
                }
            }
            else
            {
                // A null array hides every direct child whose name starts with "Decoration".
                foreach (Transform deco in partGO.transform)
                {
                    if (deco.gameObject.name.StartsWith("Decoration"))
                    {
                        deco.gameObject.SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// The skin material is looked up by the skinColor number as a string, so the default -1
        /// looks up "-1".
        /// </summary>
        public void SetupSkinnedDecorationSurfaces(GameObject partGO, Lxfml.Brick.Part lxfmlPart, int skinColor = -1)
        {
            int[] matIDs = lxfmlPart.materials;
            int[] decoIDs = lxfmlPart.decorations;

            Material skinMat = AssetCache.GetResourceEntity<Material>(skinColor.ToString());
            Transform partTransform = partGO.transform;
            Material mat = AssetCache.GetResourceEntity<Material>(matIDs[0].ToString());

            // A part with no child surfaces gets one material (the part colour when
            // materialLocked, otherwise skin) and a normal map with an empty surface name, so the
            // tag is designId + "_".
            if (partTransform.childCount == 0)
            {
                var rend = partTransform.GetComponent<Renderer>();
                if (lxfmlPart.materialLocked) rend.material = mat;
                else rend.material = skinMat;
                ApplyNormalMap(rend, lxfmlPart);
                return;
            }

            var blitMat = Avatar.BlitColorMat;
            Texture2D modTex = null;

            // True when there are more decorations than decoration children, meaning decoIDs[0]
            // belongs to Material_0. For example, 3 children and 3 decorations gives true; 3
            // children and 2 decorations gives false.
            bool useDecoTextures = false;
            if(lxfmlPart.decorations != null)
                useDecoTextures = partTransform.childCount - 1 < lxfmlPart.decorations.Length;

            Transform surface = partTransform.Find("Material_0");
            if (surface != null)
            {
                Renderer sRend = surface.GetComponent<Renderer>();
                if (useDecoTextures)
                {
                    Texture2D surfaceDeco = (bi.draft.GetBundleAssetWithID(decoIDs[0].ToString()) as DecorationAsset).Decoration;
                    // Changes the shared decoration texture asset itself, not a copy.
                    surfaceDeco.wrapMode = TextureWrapMode.Clamp;
                    // The tint is white so the baked texture shows unaltered; the part colour is
                    // baked in by blitting the decoration over mat.color.
                    sRend.material.color = Color.white;
                    blitMat.SetColor("_BaseColor", mat.color);
                    Texture2D blittedPartSurfaceTex = Utils.BlitTextureWithColor(surfaceDeco, blitMat);
                    sRend.material.mainTexture = blittedPartSurfaceTex;
                }
                else if (lxfmlPart.materialLocked)
                {
                    sRend.material = mat;
                }
                else
                {
                    sRend.material = skinMat;
                }
                ApplyNormalMap(sRend, lxfmlPart, surface.gameObject.name);
            }
            else
            {
                LEGOLogger.LogWarning("Could not find 'Material_0' surface for part ID '{0}'", lxfmlPart.designId);
            }

            // Index i walks Decoration_1 up to childCount-1, so it assumes that every child after
            // Material_0 is a decoration surface.
            for (int i = 1; i < partTransform.childCount; i++)
            {
                Transform pDecoGO = partTransform.Find("Decoration_" + i);
                Renderer dRend = pDecoGO.GetComponent<Renderer>();

                // As in SetMaterials, a 0 material ID keeps the previous material, so colours
                // carry forward across surfaces.
                if (matIDs[i] != 0) mat = AssetCache.GetResourceEntity<Material>(matIDs[i].ToString());

                if (decoIDs == null)
                {
                    if (lxfmlPart.materialLocked)
                    {
                        dRend.material = mat;
                    }
                    else
                    {
                        dRend.material = skinMat;
                    }
                }
                else
                {
                    // With useDecoTextures, decoIDs lines up 1:1 with children; otherwise it is
                    // shifted: Decoration_1 reads decoIDs[0].
                    int decoID = decoIDs[i - (useDecoTextures ? 0 : 1)];
                    if (decoID != 0)
                    {
                        Texture2D texture = (bi.draft.GetBundleAssetWithID(decoID.ToString()) as DecorationAsset).Decoration;
                        // Copies the skin material so that each decorated surface gets its own
                        // instance rather than changing the shared skin material.
                        Material newMat = new Material(skinMat);

                        Texture2D finalTexture = texture;

                        // Only textures with alpha are baked over a base colour: the mould colour
                        // when applyMouldColor is set, otherwise the skin colour. Opaque textures
                        // are used as they are.
                        if (texture.HasAlpha())
                        {
                            if (!lxfmlPart.applyMouldColor)
                            {
                                // The colour is set on the shared blit material just before each
                                // blit, because that material keeps the last colour set.
                                if (modTex == null) blitMat.SetColor("_BaseColor", skinMat.color);
                            }
                            else
                            {
                                blitMat.SetColor("_BaseColor", mat.color);
                            }
                            finalTexture = Utils.BlitTextureWithColor(texture, blitMat);
                        }
                        finalTexture.wrapMode = TextureWrapMode.Clamp;
                        newMat.mainTexture = finalTexture;
                        newMat.color = Color.white;
                        dRend.material = newMat;
                    }
                    else
                    {
                        if (lxfmlPart.materialLocked)
                        {
                            dRend.material = mat;
                        }
                        else
                        {
                            dRend.material = skinMat;
                        }
                    }
                }

                // Each surface uses its own GameObject name as the normal map suffix, for example
                // designId "3816" plus "Decoration_3".
                ApplyNormalMap(dRend, lxfmlPart, pDecoGO.gameObject.name);
            }
        }

        /// <summary>
        /// Reading renderer.material gives a per-renderer instance, so the keyword and texture
        /// change only this renderer.
        /// </summary>
        public static void ApplyNormalMap(Renderer renderer, Lxfml.Brick.Part lxfmlPart, string surface = "")
        {
            Material material = renderer.material;
            // Without a matching reference, normalMapID is empty and the lookup uses only the
            // NormalMaps folder path.
            string normalMapID = FindNormalMap(lxfmlPart.designId + "_" + surface);
            Texture2D normalMap = AssetCache.GetLazyLoadResourceEntity<Texture2D>(AvatarBuilder.Instance.AppName + "/NormalMaps/" + normalMapID);
            if (normalMap != null)
            {
                // Turns on the shader's normal-map variant; without the keyword the _BumpMap
                // texture is ignored.
                material.EnableKeyword("_NORMALMAP");
                material.SetTexture("_BumpMap", normalMap);
                renderer.material = material;
                return;
            }
            LEGOLogger.LogWarning("Could not find normal map for part '{0}'", normalMapID);

        }

        /// <summary>
        /// Always returns a new copy of ModelCreator.DecoCutoutMaterial, even for a null texture,
        /// in which case the material has no texture.
        /// </summary>
        public static Material SetupDecorationMaterial(Texture2D decoTex, float specTerm = -1f, bool copyTexture = false)
        {
            Material decoMat = new Material(ModelCreator.DecoCutoutMaterial);

            if (decoTex != null)
            {
                // Wrap and filter modes are set on the given texture before any copy, so the
                // caller's texture is changed as well.
                decoTex.wrapMode = TextureWrapMode.Clamp;
                decoTex.filterMode = FilterMode.Bilinear;
                if (copyTexture)
                {
                    decoTex = Utils.CopyTexture(decoTex);
                }
                decoMat.SetTexture("_MainTex", decoTex);
                // -1 is the marker for "no specular". Color * float scales all four channels, so
                // 0.5 gives (0.5, 0.5, 0.5, 0.5).
                if (specTerm != -1f)
                {
                    decoMat.SetColor("_SpecColor", Color.white * specTerm);
                }
            }
            else
            {
                LEGOLogger.LogWarning("Trying to setup a null decoration");
            }
            return decoMat;
        }
    }
}
