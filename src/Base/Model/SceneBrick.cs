/*
 * Builds the scene representation of one Brick under this component's root transform. Setup must
 * run first: for each part it instantiates the geometry held in the BrickDraft, swaps dummy
 * markers for shared common parts, and turns off shadows, probes and motion vectors. It then
 * applies colours and decorations (or a sticker decoration) and poses the part from its bones.
 * Afterwards every part is parented under the root and a world bounding box is computed. Renderers
 * and PartsRenderers are the shared state that CreatePart, AddParts, ReplaceRenderers and
 * CalculateBounds read and update.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LEGO.Base.Assets;
using LEGO.DBILib;

namespace LEGO.Base.Model
{
    public class SceneBrick : MonoBehaviour
    {
        public BrickDraft BrickDraft { get; private set; }
        /// <summary>
        /// The first value enumerated from BrickParts; Construct aligns the root to this part. Linq
        /// First throws on an empty dictionary, so a Brick with no parts fails in Construct.
        /// </summary>
        protected virtual Transform MainPart { get { return BrickParts.Values.First(); } }
        public Brick Brick { get; private set;  }
        /// <summary>
        /// Flat list of every renderer of every part, the input of CalculateBounds; kept in step
        /// with PartsRenderers by Construct, AddParts and ReplaceRenderers.
        /// </summary>
        public List<Renderer> Renderers { get; private set; }
        public Bag Bag { get; set; }
        /// <summary>
        /// Maps each Part of the Brick to the root transform of its instantiated geometry; rebuilt
        /// from scratch by each Construct.
        /// </summary>
        public Dictionary<Part, Transform> BrickParts { get; private set; }
        /// <summary>
        /// Maps each instantiated part root to the renderers found under it at creation, so a
        /// part's renderers can later be removed from Renderers as a group.
        /// </summary>
        public Dictionary<GameObject, List<Renderer>> PartsRenderers;

        /// <summary>
        /// Tells CalculateBounds whether _brickBounds already holds a real renderer box or still
        /// holds the default box.
        /// </summary>
        bool _firstBrickBoundsAdded = false;
        private Bounds _brickBounds;
        public Bounds BrickBounds { get { return _brickBounds; } }

        /// <summary>
        /// Order matters: the renderer collections must exist before Construct fills them, and
        /// bounds can only be measured once all parts are built and parented.
        /// </summary>
        public void Setup(BrickDraft draft, Brick brick, bool isModelBrick = true)
        {
            BrickDraft = draft;
            Brick = brick;
            Renderers = new List<Renderer>();
            PartsRenderers = new Dictionary<GameObject, List<Renderer>>();
            Construct(isModelBrick);
            CalculateBounds();
        }

        /// <summary>
        /// Both parts must already be keys of PartsRenderers, otherwise the indexer throws.
        /// PartsRenderers itself and the bounds are left unchanged, so call CalculateBounds
        /// afterwards if the box must reflect the swap.
        /// </summary>
        public void ReplaceRenderers(GameObject removePart, GameObject addPart)
        {
            foreach (var r in PartsRenderers[removePart])
            {
                Renderers.Remove(r);
            }
            
            Renderers.AddRange(PartsRenderers[addPart]);
        }

        public void ToggleVisible(bool visible)
        {
            // Every part is parented under this object by Construct, so deactivating the root
            // hides the whole brick.
            gameObject.SetActive(visible);
        }

        /// <summary>
        /// Walks the bone hierarchy depth-first in pre-order and gives each transform the world
        /// pose of the bone at the shared idx. Example: root takes bone 0, its first child bone 1,
        /// that child's first child bone 2, and the root's second child bone 3.
        /// </summary>
        private void SetBoneTransformationRecursively(Transform boneT, Bone[] partBones, ref int idx)
        {
            var parent = boneT.parent;
            // Once idx passes the end of partBones, the remaining transforms keep their current
            // pose and are not visited further.
            if(idx < partBones.Length)
            {
                boneT.transform.position = partBones[idx].Transformation.Position.UnityValue.ToUnityVector3();
                boneT.transform.rotation = partBones[idx].Transformation.Rotation.UnityValue.ToUnityQuaternion();
                for (int i = 0; i < boneT.childCount; i++)
                {
                    // idx is passed by ref, so increments made inside deeper calls carry over to
                    // siblings and keep the index unique across the whole walk.
                    ++idx;
                    SetBoneTransformationRecursively(boneT.GetChild(i), partBones, ref idx);
                }
            }
        }

        /// <summary>
        /// Creates, poses and registers every part, then places the root. The parts end up under
        /// the root with their world poses kept.
        /// </summary>
        void Construct(bool isModelBrick)
        {
            BrickParts = new Dictionary<Part, Transform>();

            for (int i = 0; i < Brick.Parts.Count; i++)
            {
                var part = Brick.Parts[i];
                // The instance ID is both the key for the geometry asset in the draft's bundle and
                // the name given to the instantiated part.
                var partId = Brick.GetBrickPartInstanceID(part, isModelBrick);

                var geom = (BrickDraft.GetBundleAssetWithID(partId) as BrickGeometryAsset).FbxGeom;
                var partGO = CreatePart(part, partId, geom);

                // Sticker parts are not posed from bones and keep the pose they were instantiated
                // with.
                if (!Brick.IsStickerBrick())
                {
                    PositionPart(part, partGO, isModelBrick);
                }

                BrickParts.Add(part, partGO.transform);
                // CreatePart has just registered this part's renderers in PartsRenderers, so the
                // lookup cannot miss.
                Renderers.AddRange(PartsRenderers[partGO]);
            }

            var mainP = MainPart;

            // The root takes the main part's world pose first. SetParent with worldPositionStays
            // then leaves the main part with an identity local pose.
            transform.position = mainP.transform.position;
            transform.rotation = mainP.transform.rotation;

            if (!isModelBrick)
            {
                foreach (var p in BrickParts)
                {
                    p.Value.SetParent(transform, true);
                }
                // Moving the root also moves its children, so the main part lands at the origin
                // with no rotation and the other parts keep their offsets to it. Example: main
                // part at (5,0,2) and another at (6,0,2), both unrotated, end at (0,0,0) and
                // (1,0,0).
                transform.position = Vector3.zero;
                transform.rotation = Quaternion.identity;
            }
            else
            {
                // For models, parent all parts to the root of the brick
                foreach (var p in BrickParts)
                {
                    p.Value.SetParent(transform, true);
                }
            }
        }

        /// <summary>
        /// Instantiates one part and prepares it fully. It returns the instance without posing or
        /// parenting it; Construct does that.
        /// </summary>
        public GameObject CreatePart(Part part, string partId, GameObject fbxGeom)
        {
            var newPart = Instantiate(fbxGeom);
            // SetMaterials later uses this name to look up the part's geometry asset and to build
            // its material tags, so it must equal partId.
            newPart.name = partId;

            // Populate common parts
            PopulateCommonParts(newPart.transform);

            // Passing true also collects renderers on inactive objects, such as decoration
            // surfaces that SetDecorations deactivates.
            var renderers = newPart.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                r.receiveShadows = false;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

                var smr = r as SkinnedMeshRenderer;
                if (smr != null)
                {
                    // Skinned bounds are then updated even when off screen, so bone-driven flex
                    // parts report current bounds to CalculateBounds.
                    smr.updateWhenOffscreen = true;
                }
            }

            var rendererList = new List<Renderer>(renderers);
            PartsRenderers.Add(newPart, rendererList);

            // SetMaterials runs before SetDecorations because the legacy paint path reads the
            // materials it assigns. ApplyFoilBrickFix comes last and reads the shell colour set by
            // SetMaterials.
            if (!Brick.IsStickerBrick())
            {
                SetMaterials(newPart, part.Surfaces);
                SetDecorations(newPart, part.Decorations);
                ApplyFoilBrickFix(part, newPart);
            }
            else
            {
                SetupSticker(newPart, part.Sticker.Decoration);
            }

            return newPart;
        }

        /// <summary>
        /// Merges renderer groups built elsewhere into this brick. Dictionary.Add throws if a
        /// GameObject is already registered. Bounds are not recomputed here.
        /// </summary>
        public void AddParts(Dictionary<GameObject, List<Renderer>> partRenderers)
        {
            foreach (var kv in partRenderers)
            {
                PartsRenderers.Add(kv.Key, kv.Value);
                Renderers.AddRange(kv.Value);
            }
        }

        /// <summary>
        /// The part's world pose comes from its first bone, so Bones must be non-empty. Flex parts
        /// also need a child named by Constants.SKELETON_NAME, whose first child is the skeleton
        /// root.
        /// </summary>
        void PositionPart(Part part, GameObject newPart, bool isModelBrick)
        {
            var bones = part.Bones;
            var latestBone = bones[0];

            newPart.transform.position = latestBone.Transformation.Position.UnityValue.ToUnityVector3();
            newPart.transform.rotation = latestBone.Transformation.Rotation.UnityValue.ToUnityQuaternion();

            if(part.PartType == Part.Type.Flex)
            {
                if (isModelBrick) //for models
                {
                    int index = 0;
                    // Models pose each bone from the recipe. Bone 0 is applied both to the part
                    // root above and to the skeleton root here.
                    SetBoneTransformationRecursively(newPart.transform.Find(Constants.SKELETON_NAME).GetChild(0), bones.ToArray(), ref index);
                }
                else //for boxes
                {
                    // Boxes discard the recipe bone poses and snap the skeleton root onto the
                    // part's own pose.
                    Transform skeleton = newPart.transform.Find(Constants.SKELETON_NAME).GetChild(0);
                    skeleton.localPosition = Vector3.zero;
                    skeleton.localRotation = Quaternion.identity;
                }
            }
            
        }

        /// <summary>
        /// Only direct children of the part whose names appear in Constants.COMMON_PARTS_NAMES are
        /// treated as containers. Every descendant of a container is a dummy marking where one
        /// shared common-part prefab goes.
        /// </summary>
        void PopulateCommonParts(Transform parent)
        {
            foreach (var item in parent)
            {
                var it = (Transform)item;
                if (Constants.COMMON_PARTS_NAMES.Contains(it.gameObject.name))
                {
                    var dummies = it.GetComponentsInChildren<Transform>();
                    foreach (var d in dummies)
                    {
                        if (d != it) //Never destroy parent around which we populate the parts and don't destroy a parent that is probably named as the common part name.
                        {
                            var partName = d.gameObject.name;
                            // The resource ID is the dummy name up to its last underscore, e.g. a
                            // dummy named Peg_3 yields Peg. A name without an underscore makes
                            // Substring throw.
                            var id = partName.Substring(0, partName.LastIndexOf('_'));
                            var commonPart = AssetCache.GetLazyLoadResourceEntity<GameObject>("Base/CommonParts/" + id);
                            GameObject ncp = null;
                            if(commonPart != null)
                            {
                                // The common part takes the dummy's world pose and is parented to
                                // the container, not to the dummy, because the dummy is destroyed
                                // next.
                                ncp = Instantiate(commonPart, d.position, d.rotation);
                                ncp.transform.SetParent(it, true);
                            }
                            else
                            {
                                LEGOLogger.LogWarning("Common part '{0}' cannot be loaded and parented to '{1}'", id, parent.name);
                            }
                        
                            // The dummy is removed even when loading failed, so a missing resource
                            // leaves a gap rather than a placeholder.
                            DestroyImmediate(d.gameObject);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a single material and assigns it to the MeshRenderer of each direct child of the
        /// container.
        /// </summary>
        void ApplyCommonPartsMat(Transform commonParent, string matId, SurfaceDescription.Shader shader, string tag, Texture2D commonNormals)
        {
            var m = MaterialFactory.Instance.ConstructABSMaterial(matId, shader, tag, commonNormals);
            foreach (var item in commonParent)
            {
                var i = (Transform)item;
                var mf = i.GetComponent<MeshRenderer>();
                mf.material = m;
            }
        }

        /// <summary>
        /// Entry 0 of the surface list colours the Shell. Entry i ≥ 1 colours
        /// ColourChangeSurfaces/Exp_ColorChange_i. A null list only logs a warning and leaves the
        /// imported materials.
        /// </summary>
        void SetMaterials(GameObject partGO, List<SurfaceDescription> surfaceDescriptions)
        {
            Texture2D commonNormals = null;

            if (surfaceDescriptions != null)
            {
                var surfaceDescList = new List<SurfaceDescription>(surfaceDescriptions);

                // add default entries to list if required
                var colourChangeSurfacesTransform = partGO.transform.Find("ColourChangeSurfaces");
                if (colourChangeSurfacesTransform != null)
                {
                    // The list needs one entry for the shell plus one per colour-change child.
                    // Example: 3 children and 2 descriptions give 3 - 2 + 1 = 2 defaults, making 4
                    // entries. Surplus descriptions give a negative count, clamped to 0.
                    var missingDescriptionCount = colourChangeSurfacesTransform.childCount - surfaceDescList.Count+1;
                    if (missingDescriptionCount < 0)
                    {
                        missingDescriptionCount = 0;
                    }

                    for (int i = 0; i < missingDescriptionCount; ++i)
                    {
                        var surface = new SurfaceDescription();
                        surface.ColorId = 1;
                        surface.ShaderId = SurfaceDescription.Shader.ShinyPlastic;
                        surfaceDescList.Add(surface);
                    }
                }

                // apply
                commonNormals = (BrickDraft.GetBundleAssetWithID(partGO.name) as BrickGeometryAsset).ShellNormalMap;
                // All surfaces share the shell normal map from the part's geometry asset; knobs,
                // tubes and pins get their own normal maps below.
                for (int i = 0; i < surfaceDescList.Count; i++)
                {
                    var id = surfaceDescList[i].ColorId.ToString();
                    var shader = surfaceDescList[i].ShaderId;
                    if (i == 0)   //SHELL
                    {
                        var shell = partGO.transform.Find("Shell");
                        if (shell != null)
                        {
                            var renderer_ = shell.GetComponent<Renderer>();
                            var m = MaterialFactory.Instance.ConstructABSMaterial(id, shader, partGO.name + Constants.MP_SHELL, commonNormals);
                            if (renderer_ != null)
                            {
                                var mats = renderer_.materials;
                                // Every submesh slot receives the same shell material, so
                                // multi-submesh shells come out in one colour.
                                if (mats.Length > 1)
                                {
                                    LEGOLogger.LogWarning("Part '{0}' has more than 1 submesh", partGO.name);
                                    for (int j = 0; j < mats.Length; j++)
                                    {
                                        mats[j] = m;
                                    }
                                    renderer_.materials = mats;
                                }
                                else
                                {
                                    renderer_.material = m;
                                }

                                // assign the common parts materials (if we have any...)
                                Texture2D common_normals = null;
                                var nm = "Base/NormalMaps/";
                                // Knobs, tubes and pins are direct children of the part and take
                                // the shell's colour and shader with their own normal maps. They
                                // are only coloured when the shell renderer exists.
                                foreach (Transform child in partGO.transform)
                                {
                                    switch (child.gameObject.name)
                                    {
                                        case "Knobs":
                                            common_normals = AssetCache.GetLazyLoadResourceEntity<Texture2D>(nm + "Knobs_N_L");
                                            ApplyCommonPartsMat(child, id, shader, Constants.MP_KNOBS, common_normals);
                                        break;
                                        case "Tubes":
                                        case "Pins":
                                            common_normals = AssetCache.GetLazyLoadResourceEntity<Texture2D>(nm + "TubesPins_N_L");
                                            ApplyCommonPartsMat(child, id, shader, Constants.MP_TUBES_PINS, common_normals);
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                LEGOLogger.LogWarning("Can't find a renderer component in Shell for ID '{0}'", partGO.name);
                            }
                        }
                        else
                        {
                            LEGOLogger.LogWarning("Can't find Shell transform on part '{0}'", partGO.name);
                        }
                    }
                    else    //ADDITIONAL SURFACE MAT
                    {
                        // A surface index without a matching child is skipped without a warning.
                        var surface = partGO.transform.Find("ColourChangeSurfaces/Exp_ColorChange_" + i);
                        if (surface != null)
                        {
                            var m = MaterialFactory.Instance.ConstructABSMaterial(id, shader, partGO.name + Constants.MP_SURFACE + i, commonNormals);
                            var renderer_ = surface.GetComponent<Renderer>();
                            renderer_.material = m;
                        }
                    }
                }
            }
            else
            {
                LEGOLogger.LogWarning("No materials found on brick '{0}'", partGO.name);
            }
        }

        /// <summary>
        /// Every decoration surface first gets a blank decoration material and is hidden. Only
        /// surfaces named by a description are shown again, so undecorated surfaces stay hidden.
        /// </summary>
        public void SetDecorations(GameObject partGO, List<DecorationDescription> decorationDescriptions)
        {
            var decoSurfacesTransform = partGO.transform.Find("DecorationSurfaces");

            if (decoSurfacesTransform != null)
            {
                foreach (Transform item in decoSurfacesTransform)
                {
                    item.gameObject.GetComponent<Renderer>().material = MaterialFactory.Instance.ConstructDecorationMaterial();
                    item.gameObject.SetActive(false);
                }
            }

            // Decorations need both descriptions and a non-zero DecorationBrief ID, which keys the
            // compound decoration asset in the draft's bundle.
            if (decorationDescriptions != null && Brick.DecorationBrief.Id != 0)
            {
                CompoundDecorationAsset deco = BrickDraft.GetBundleAssetWithID(Brick.DecorationBrief.Id.ToString()) as CompoundDecorationAsset;
                if (deco != null)
                {
                    foreach (var decoDesc in decorationDescriptions)
                    {
                        var t = deco.GetAtomicDeco(decoDesc.ImageId);
                        if (t != null)
                        {
                            // The legacy path applies only when the part has no DecorationSurfaces
                            // container, there is exactly one description, and its surface name
                            // contains paint in any case. It repaints the shell and colour-change
                            // surfaces instead of showing a decal.
                            if (decoSurfacesTransform == null && decorationDescriptions.Count == 1 && decoDesc.SurfaceName.ToLower().Contains("paint")) //legacy paint handling
                            {
                                var shellTransform = partGO.transform.Find("Shell");
                                if (shellTransform != null)
                                {
                                    // The paint material is derived from the name of the material
                                    // the surface already carries, which SetMaterials has
                                    // assigned.
                                    var shellCleanName = shellTransform.gameObject.GetComponent<Renderer>().sharedMaterial.CleanName();
                                    var nmat = MaterialFactory.Instance.CostructPaintMaterial(shellCleanName, t);
                                    shellTransform.gameObject.GetComponent<Renderer>().material = nmat;
                                }
                                var colorChangeSurf = partGO.transform.Find("ColourChangeSurfaces");
                                if (colorChangeSurf != null)
                                {
                                    foreach (Transform item in colorChangeSurf.transform)
                                    {
                                        var colorChangeCleanName = item.gameObject.GetComponent<Renderer>().material.CleanName();
                                        var nmat = MaterialFactory.Instance.CostructPaintMaterial(colorChangeCleanName, t);
                                        item.gameObject.GetComponent<Renderer>().material = nmat;
                                    }
                                }
                                if (shellTransform != null)
                                {
                                    var mesh = shellTransform.gameObject.GetComponent<MeshFilter>().sharedMesh;
                                    // Tangents are recalculated on the shared mesh, so every
                                    // instance using that mesh is affected.
                                    mesh.RecalculateTangents();
                                }
                            }
                            else
                            {
                                // The decoration surface is found by the description's surface
                                // name; a name with no matching child is ignored.
                                var decorationTransform = partGO.transform.Find("DecorationSurfaces/" + decoDesc.SurfaceName);
                                if (decorationTransform != null)
                                {
                                    var nmat = MaterialFactory.Instance.ConstructDecorationMaterial(t);
                                    var rend = decorationTransform.gameObject.GetComponent<Renderer>();
                                    rend.material = nmat;
                                    decorationTransform.gameObject.SetActive(true);
                                }
                            }
                        }
                        else
                        {
                            LEGOLogger.LogWarning("Missing decoration {0} at surface {1}", decoDesc.ImageId, decoDesc.SurfaceName);
                        }
                    }
                }
                else
                {
                    LEGOLogger.LogWarning("Brick {0} missing its CompoundDecoration {1}", Brick.Design.ToString(), Brick.DecorationBrief.Id.ToString());
                }
            }
        }

        /// <summary>
        /// A sticker's decoration image is looked up in the draft's bundle by ImageId and applied
        /// to the Shell; the asset must exist and be a DecorationAsset.
        /// </summary>
        public void SetupSticker(GameObject partGO, DecorationDescription decorationDescriptions)
        {
            var shellTransform = partGO.transform.Find("Shell");

            if (shellTransform != null)
            {
                var deco = BrickDraft.GetBundleAssetWithID(decorationDescriptions.ImageId) as DecorationAsset;
                var nmat = MaterialFactory.Instance.ConstructDecorationMaterial(deco.Decoration);
                shellTransform.GetComponent<Renderer>().material = nmat;
            }
            else
            {
                LEGOLogger.LogWarning("Can't find Shell transform on sticker '{0}'", partGO.name);
            }
        }

        /// <summary>
        /// Produces a world-space box around all renderers in Renderers. It only reflects the
        /// current poses and renderer set, so it must run again after parts move or are swapped.
        /// </summary>
        public void CalculateBounds()
        {
            _brickBounds = new Bounds();
            _firstBrickBoundsAdded = false;

            foreach (var r in Renderers)
            {
                if (_firstBrickBoundsAdded)
                {
                    _brickBounds.Encapsulate(r.bounds);
                }
                else
                {
                    // The first box seeds the result; growing the default box would wrongly
                    // include the origin. With no renderers the result is a zero-size box at the
                    // origin.
                    _brickBounds = r.bounds;
                    _firstBrickBoundsAdded = true;
                }
            }
            
        }

        void OnDrawGizmos()
        {
        }

        /// <summary>
        /// Applies only to parts with exactly one surface and two decorations whose Shell has a
        /// MeshRenderer. The part root must have exactly two children: the Shell and a node holding
        /// a backdrop (index 0) and a foil (index 1).
        /// </summary>
        private void ApplyFoilBrickFix(Part part, GameObject newObject)
        {
            if (part.Surfaces.Count == 1 && part.Decorations.Count == 2)
            {
                var goTransform = newObject.transform.Find("Shell");
                MeshRenderer backdropMesh, foilMesh;
                MeshRenderer shellMesh = goTransform?.GetComponent<MeshRenderer>();
                if (shellMesh == null) { return; }
                
                // From here goTransform is the part root, because Find returned a direct child.
                goTransform = goTransform.parent;

                if (goTransform.childCount == 2)
                {
                    var child = goTransform.GetChild(0);

                    if (child.name == "Shell")
                    {
                        shellMesh = child.GetComponent<MeshRenderer>();
                        child = goTransform.GetChild(1);
                    }
                    else
                    {
                        // When the first child is not the Shell, the Shell is assumed to be child
                        // 1 and child 0 is the backdrop/foil node.
                        shellMesh = goTransform.GetChild(1).GetComponent<MeshRenderer>();
                    }

                    if (child.childCount == 2)
                    {
                        var shellColor = shellMesh.sharedMaterial.color;
                        // The shell colour is read before the shell is hidden and is passed to
                        // both layers; true marks the foil layer, false the backdrop.
                        shellMesh.enabled = false;
                        backdropMesh = child.GetChild(0).GetComponent<MeshRenderer>();
                        foilMesh = child.GetChild(1).GetComponent<MeshRenderer>();

                        MaterialFactory.ApplyFoilBrickFix(backdropMesh.material, false, shellColor);
                        MaterialFactory.ApplyFoilBrickFix(foilMesh.material, true, shellColor);
                    }
                }
            }
        }
    }
}
