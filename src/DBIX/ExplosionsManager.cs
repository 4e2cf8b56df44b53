/*
 * Builds per-step explosion rigs that move selected parts of the model apart and draw arrows for
 * them. At construction each model Part is mapped to its transform, one root per Explode is
 * created under the bricks root at the rig pose, and inactive variant parts are made for exploded
 * parts that name a variant. ProcessExplosions reverts the current step's explosions, then applies
 * the target step's: parts are parented under the explosion root keeping world pose, the root is
 * moved between rig and exploded pose, and the parts are handed back to their parents.
 */
using LEGO.Base;
using LEGO.Base.Assets;
using LEGO.DBILib;
using LEGO.DBIX.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LEGO.DBIX
{
    public class ExplosionsManager
    {
        /// <summary>
        /// One root per Explode across all steps; an Explode met twice makes Dictionary.Add throw.
        /// </summary>
        private Dictionary<Explode, Transform> _explosionRoots;
        private Dictionary<Explode, Dictionary<GameObject, GameObject>> _explosionsVariantMapping;
        private Dictionary<GameObject, GameObject> _activeVariants;

        private BiPlayer _biPlayer;
        private ArrowController _arrowController;

        private Dictionary<Part, Transform> _parts;
        /// <summary>
        /// Scratch map of each exploded part's parent before it is moved under an explosion root,
        /// cleared at the start of every Explode.
        /// </summary>
        private Dictionary<Part, Transform> _originalPartsParents;

        public ExplosionsManager(BiPlayer biPlayer)
        {
            _biPlayer = biPlayer;
            _arrowController = new ArrowController();

            _parts = new Dictionary<Part, Transform>();

            foreach (StepBrick brick in _biPlayer.StepBricksList)
            {
                foreach (var brickPart in brick.BrickParts)
                {
                    // When a Part appears in more than one brick, the first brick's transform is
                    // kept.
                    if (!_parts.ContainsKey(brickPart.Key))
                    {
                        _parts.Add(brickPart.Key, brickPart.Value);
                    }
                }
            }

            _originalPartsParents = new Dictionary<Part, Transform>();

            CreateExplosionsRoots();
        }

        public void Clear()
        {
            // Destroys each explosion root together with everything still under it, including
            // variant parts parented there.
            foreach (var exp in _explosionRoots)
            {
                GameObject.Destroy(exp.Value.gameObject);
            }
        }

        private void CreateExplosionsRoots()
        {
            _explosionsVariantMapping = new Dictionary<Explode, Dictionary<GameObject, GameObject>>();
            _activeVariants = new Dictionary<GameObject, GameObject>();

            _explosionRoots = new Dictionary<Explode, Transform>();

            foreach (Step step in _biPlayer.StepsList)
            {
                foreach (Explode explode in step.Explosions)
                {
                    var expRoot = new GameObject("Explosion_" + explode.Name);
                    // Made a child of the bricks root, so the rig pose set next is relative to it.
                    expRoot.transform.SetParent(_biPlayer.BricksRoot.transform, true);

                    expRoot.transform.localPosition = explode.RigTransformation.Position.UnityValue.ToUnityVector3();
                    expRoot.transform.localRotation = explode.RigTransformation.Rotation.UnityValue.ToUnityQuaternion();

                    _explosionRoots.Add(explode, expRoot.transform);
                }
            }

            foreach (Step step in _biPlayer.StepsList)
            {
                foreach (Explode explode in step.Explosions)
                {
                    var variantMapping = new Dictionary<GameObject, GameObject>();
                    _explosionsVariantMapping.Add(explode, variantMapping);

                    var expRoot = _explosionRoots[explode];
                    foreach (var explodedPart in explode.ExplodedParts)
                    {
                        if (!_parts.ContainsKey(explodedPart.Part))
                            continue;

                        // Parts without a variant get no mapping entry and are moved as they are.
                        if (explodedPart.Variant == null)
                            continue;

                        var part = _parts[explodedPart.Part];
                        var original = part.gameObject;

                        // If the asset found for the variant id is not a BrickGeometryAsset, the
                        // cast yields null and reading FbxGeom throws.
                        var prefab = (_biPlayer.PathDraft.ExplosionDraft.GetBundleAssetWithID(
                            explodedPart.Variant.Value.Id.ToString()) as BrickGeometryAsset).FbxGeom;

                        var variant = CreateVariantPart(explodedPart.Part, prefab);

                        variantMapping[original] = variant;

                        variant.transform.SetParent(expRoot, true);
                    }
                }
            }
        }

        /// <summary>
        /// Revert reads CurrentBiStep and apply reads TargetBiStep, so this must run while the
        /// current step is still the one shown and the target is the next.
        /// </summary>
        public void ProcessExplosions()
        {
            RevertStepExplosions();
            ApplyStepExplosions();

            _arrowController.ShowArrows();
        }

        /// <summary>
        /// Bone i pairs with the i-th transform of a depth-first walk from rootBone, rootBone
        /// itself first, up to the shorter list. Deformed bones take their pose from the
        /// deformation, read relative to the explosion root. Other bones take their rest pose
        /// through the inverse rig matrix and then the explosion root; while that root sits at its
        /// rig pose the two cancel, so the bone lands at its rest place relative to the bricks
        /// root.
        /// </summary>
        private void SetBonesDeformation(Matrix4x4 unexploded, Transform unexplodedRoot, Transform rootBone, Bone[] partBones, IReadOnlyDictionary<Bone, Transformation> deformedBones)
        {
            var transforms = rootBone.GetComponentsInChildren<Transform>(true);

            for (int i = 0; i < partBones.Length && i < transforms.Length; i++)
            {
                if (deformedBones.TryGetValue(partBones[i], out Transformation boneDeformation))
                {
                    transforms[i].rotation = unexplodedRoot.rotation * boneDeformation.Rotation.UnityValue.ToUnityQuaternion();
                    transforms[i].position = unexplodedRoot.TransformPoint(boneDeformation.Position.UnityValue.ToUnityVector3());
                }
                else
                {
                    transforms[i].rotation = unexplodedRoot.rotation * (unexploded.rotation * partBones[i].Transformation.Rotation.UnityValue.ToUnityQuaternion());
                    transforms[i].position = unexplodedRoot.TransformPoint(unexploded.MultiplyPoint3x4(partBones[i].Transformation.Position.UnityValue.ToUnityVector3()));
                }
            }
        }

        /// <summary>
        /// Sets every bone back to its rest pose with the same pairing and mapping as the
        /// undeformed case of SetBonesDeformation; called after the explosion root is back at its
        /// rig pose.
        /// </summary>
        private void RevertBonesDeformation(Matrix4x4 unexploded, Transform explodedRoot, Transform rootBone, Bone[] partBones)
        {
            var transforms = rootBone.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < partBones.Length && i < transforms.Length; i++)
            {
                transforms[i].rotation = explodedRoot.rotation * (unexploded.rotation * partBones[i].Transformation.Rotation.UnityValue.ToUnityQuaternion());
                transforms[i].position = explodedRoot.TransformPoint(unexploded.MultiplyPoint3x4(partBones[i].Transformation.Position.UnityValue.ToUnityVector3()));
            }
        }

        private void ApplyStepExplosions()
        {
            foreach (Explode stepExplode in _biPlayer.TargetBiStep.Explosions)
            {
                _originalPartsParents.Clear();

                var expRoot = _explosionRoots[stepExplode];
                Dictionary<Arrow, Tuple<GameObject, GameObject>> arrowCurveTangents = new Dictionary<Arrow, Tuple<GameObject, GameObject>>();

                foreach (ExplodedPart explodedPart in stepExplode.ExplodedParts)
                {
                    if (!_parts.ContainsKey(explodedPart.Part))
                        continue;

                    foreach (var arrow in explodedPart.Arrows)
                    {
                        // The tail parent is a child of the part, so it travels with the
                        // explosion, while the head parent only copies its world pose and stays
                        // where the part was. Each parent holds one child marking the tangent end.
                        GameObject headTangentParent = new GameObject();
                        GameObject tailTangentParent = new GameObject();
                        GameObject headTangent = new GameObject();
                        GameObject tailTangent = new GameObject();

                        // Indexes _parts; parts missing from the model are skipped above.
                        tailTangentParent.transform.SetParent(_parts[explodedPart.Part].transform, false);
                        // After SetParent with worldPositionStays false the local position starts
                        // at zero, so this places the helper at the arrow position in the part's
                        // local space.
                        tailTangentParent.transform.localPosition += arrow.Position.UnityValue.ToUnityVector3();

                        tailTangent.transform.SetParent(tailTangentParent.transform, false);

                        tailTangent.transform.localPosition = arrow.Tail.Tangent.UnityValue.ToUnityVector3();
                        headTangentParent.transform.position = tailTangentParent.transform.position;
                        headTangentParent.transform.rotation = tailTangentParent.transform.rotation;

                        headTangent.transform.SetParent(headTangentParent.transform, false);
                        headTangent.transform.localPosition = arrow.Head.Tangent.UnityValue.ToUnityVector3();

                        arrowCurveTangents.Add(arrow, new Tuple<GameObject, GameObject>(headTangentParent, tailTangentParent));
                    }
                }

                foreach (ExplodedPart explodedPart in stepExplode.ExplodedParts)
                {
                    if (!_parts.ContainsKey(explodedPart.Part))
                        continue;

                    var currentPart = _parts[explodedPart.Part].gameObject;

                    if (explodedPart.Variant != null)
                    {
                        var variantMapping = _explosionsVariantMapping[stepExplode];
                        // From here on the variant, not the original, is the object moved; the Add
                        // below throws if the same original is varianted twice before
                        // UndoVarianting runs.
                        ReplacePartWithVariant(currentPart, variantMapping[currentPart]);

                        _activeVariants.Add(currentPart, variantMapping[currentPart]);
                        currentPart = variantMapping[currentPart];
                    }

                    _originalPartsParents.Add(explodedPart.Part, currentPart.transform.parent);
                    // World pose is kept here; only moving the root below moves the part.
                    currentPart.transform.SetParent(expRoot, true);
                }

                // Bones are posed while the root is still at its rig pose, which
                // SetBonesDeformation relies on.
                foreach (var explodedPart in stepExplode.ExplodedParts)
                {
                    if (explodedPart.PartDeformation is SkeletalDeformation && _parts.ContainsKey(explodedPart.Part))
                    {
                        var skeletalDeformation = explodedPart.PartDeformation as SkeletalDeformation;

                        var unexplodedMatrix = stepExplode.RigTransformation.ToTRSMatrix4x4().inverse;
                        SetBonesDeformation(unexplodedMatrix, expRoot, _parts[explodedPart.Part].Find(Constants.SKELETON_NAME).GetChild(0), explodedPart.Part.Bones.ToArray(), skeletalDeformation.DeformedBones);
                    }
                }

                // Changing the root's local pose from rig to exploded moves every part parented
                // under it by the same relative amount.
                expRoot.localRotation = stepExplode.ExplodedTransformation.Rotation.UnityValue.ToUnityQuaternion();
                expRoot.localPosition = stepExplode.ExplodedTransformation.Position.UnityValue.ToUnityVector3();

                foreach (var explodedPart in stepExplode.ExplodedParts)
                {
                    if (!_parts.ContainsKey(explodedPart.Part))
                        continue;

                    _parts[explodedPart.Part].SetParent(_originalPartsParents[explodedPart.Part], true);
                }

                // World positions are read after the explosion, so each curve spans the part's old
                // and new places; destroying the two parents also destroys their tangent children.
                foreach (var item in arrowCurveTangents)
                {
                    var arrowCurve = new ArrowCurve(
                        item.Value.Item1.transform.position,
                        item.Value.Item2.transform.position, 
                        item.Value.Item1.transform.GetChild(0).transform.position,
                        item.Value.Item2.transform.GetChild(0).transform.position,
                        item.Key.Head.Offset,
                        item.Key.Tail.Offset,
                        item.Key.Head.Tip == Arrow.TipStyle.Arrow,
                        item.Key.Tail.Tip == Arrow.TipStyle.Arrow);

                    _arrowController.AddArrow(arrowCurve);

                    GameObject.Destroy(item.Value.Item1);
                    GameObject.Destroy(item.Value.Item2);
                }
            }
        }

        private void RevertStepExplosions()
        {
            // Each explosion root is expected to still be at its exploded pose; the parts are
            // attached to it and carried back when its local pose is reset to the rig pose.
            foreach (Explode stepExplode in _biPlayer.CurrentBiStep.Explosions)
            {
                _originalPartsParents.Clear();

                var expRoot = _explosionRoots[stepExplode];

                //We are caching the original parents as GameObjects get arranged in hierarchy
                //as we go through steps. When in same sub build, the order might be incorrect
                foreach (var explodedPart in stepExplode.ExplodedParts)
                {
                    if (!_parts.ContainsKey(explodedPart.Part)) continue;

                    _originalPartsParents.Add(explodedPart.Part, _parts[explodedPart.Part].parent);
                    _parts[explodedPart.Part].SetParent(expRoot, true);
                }

                expRoot.localPosition = stepExplode.RigTransformation.Position.UnityValue.ToUnityVector3();
                expRoot.localRotation = stepExplode.RigTransformation.Rotation.UnityValue.ToUnityQuaternion();

                foreach (var explodedPart in stepExplode.ExplodedParts)
                {
                    if (explodedPart.PartDeformation is SkeletalDeformation && _parts.ContainsKey(explodedPart.Part))
                    {
                        var skeletalDeformation = explodedPart.PartDeformation as SkeletalDeformation;

                        var unexplodedMatrix = stepExplode.RigTransformation.ToTRSMatrix4x4().inverse;
                        RevertBonesDeformation(unexplodedMatrix, expRoot, _parts[explodedPart.Part].Find(Constants.SKELETON_NAME).GetChild(0), explodedPart.Part.Bones.ToArray());
                    }
                }

                foreach (var explodedPart in stepExplode.ExplodedParts)
                {
                    if (!_parts.ContainsKey(explodedPart.Part)) continue;
                    _parts[explodedPart.Part].SetParent(_originalPartsParents[explodedPart.Part], true);
                }

                // Runs once per Explode, but only the first call finds entries, since
                // UndoVarianting empties _activeVariants.
                UndoVarianting();
            }

            _arrowController.ClearArrows();
        }

        /// <summary>
        /// Copies each shown variant's pose onto its original, shows the original, hides the
        /// variant and hands the renderers back to the brick.
        /// </summary>
        private void UndoVarianting()
        {
            foreach (var variant in _activeVariants)
            {
                var original = variant.Key;
                var currentPart = variant.Value;

                original.SetActive(true);
                currentPart.SetActive(false);
                CopyPartTransformation(currentPart.transform, original.transform);


                // The nearest StepBrick on or above the part; indexing [0] throws if there is
                // none.
                StepBrick sb = original.GetComponentsInParent<StepBrick>(true)[0];
                sb.ReplaceRenderers(currentPart, original);
            }

            _activeVariants.Clear();
        }

        private void ReplacePartWithVariant(GameObject original, GameObject variant)
        {
            StepBrick sb = original.GetComponentsInParent<StepBrick>(true)[0];
            if (sb.Ghosted)
            {
                sb.ToggleGhost(false);
            }

            CopyPartTransformation(original.transform, variant.transform);

            // Placing the variant beside the original gives it the same StepBrick above it, which
            // the renderer swap below looks up.
            variant.transform.SetParent(original.transform.parent, true);

            original.SetActive(false);
            variant.SetActive(true);

            StepBrick newSb = variant.GetComponentsInParent<StepBrick>(true)[0];
            newSb.ReplaceRenderers(original, variant);
        }

        /// <summary>
        /// For skinned parts the pose goes through the first child of the skeleton object, the root
        /// bone; otherwise through the part transform itself. Only world position and rotation are
        /// copied.
        /// </summary>
        private void CopyPartTransformation(Transform from, Transform to)
        {
            var fromTracker = from.Find(Constants.SKELETON_NAME);
            var toTracker = to.Find(Constants.SKELETON_NAME);

            if (fromTracker == null)
            {
                fromTracker = from;
            }
            else
            {
                fromTracker = fromTracker.GetChild(0);
            }

            if (toTracker == null)
            {
                toTracker = to;
            }
            else
            {
                toTracker = toTracker.GetChild(0);
            }

            toTracker.transform.position = fromTracker.transform.position;
            toTracker.transform.rotation = fromTracker.transform.rotation;
        }

        private GameObject CreateVariantPart(Part part, GameObject prefab)
        {
            StepBrick owningBrick = null;

            // First brick in the map whose parts include this Part; if none does, owningBrick
            // stays null and the next line throws.
            foreach (var entry in _biPlayer.BricksMap)
            {
                if (entry.Value.BrickParts.ContainsKey(part))
                {
                    owningBrick = entry.Value;
                    break;
                }
            }

            var instanceId = owningBrick.Brick.GetBrickPartInstanceID(part, true);

            var partGameObject = owningBrick.CreatePart(part, instanceId, prefab);
            // The suffix marks the copy in the hierarchy; it stays inactive until swapped in.
            partGameObject.name += "-v";
            partGameObject.SetActive(false);

            return partGameObject;
        }
    }
}
