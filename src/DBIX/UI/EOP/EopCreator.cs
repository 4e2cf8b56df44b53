/*
 * Builds display copies of a step's bricks and arranges them in rows for the camera passed to
 * Initialize, on the "Eop" layer. Initialize must run first, since it creates the wrapper list and
 * pool, looks up the layer and reads the camera aspect. Create clears the previous result, then
 * either wraps one copy per distinct brick tag with its count, or merges all bricks into one
 * wrapper for a minibuild step. It then lays the wrappers out in centred rows and initializes each
 * one. CleanEopBricks destroys the copies and returns wrappers to the pool, and CleanUp also
 * releases the pool.
 */
using System.Collections.Generic;
using LEGO.Base;
using LEGO.Base.Model;
using LEGO.DBIX.Model;
using UnityEngine;

namespace LEGO.DBIX.UI.EOP
{
    public class EopCreator : MonoBehaviour
    {
        /// <summary>
        /// Degrees of spin about the up axis, given to non-sticker copies and to the merged
        /// minibuild.
        /// </summary>
        [SerializeField] private float brickVerticalAngle = 150.0f;
        /// <summary>
        /// Gaps used by the layout: x between bricks in a row, y between rows vertically, z as the
        /// depth step between rows.
        /// </summary>
        [SerializeField] private Vector3 offset = Vector3.one;
        [SerializeField] private bool centerInRows = true;

        [SerializeField] private StepBrickEop stepBrickEopPrefab;
        [SerializeField] private EopStickerLayer eopStickerLayerPrefab;
        [SerializeField] private Material stickerEopMaterial;

        /// <summary>
        /// Width-to-height target for the layout, replaced by the camera aspect in Initialize; 1.5
        /// is also the threshold that widens sticker gaps.
        /// </summary>
        private float _eopTargetRatio = 1.5f;

        private EopCamera _eopCamera;

        private List<StepBrickEop> _bricks;
        private ObjectPool<StepBrickEop> _eopBricksPool;

        /// <summary>
        /// Layer index from LayerMask.NameToLayer, which is -1 when no layer of that name is
        /// defined.
        /// </summary>
        private int _eopLayer;

        public void Initialize(EopCamera eopCamera)
        {
            _bricks = new List<StepBrickEop>();
            _eopBricksPool = new ObjectPool<StepBrickEop>(stepBrickEopPrefab, 6);

            _eopLayer = LayerMask.NameToLayer("Eop");

            _eopCamera = eopCamera;
            _eopTargetRatio = _eopCamera.Camera.aspect;
        }

        public void CleanUp()
        {
            // Wrappers are unlocked back into the pool before the pool itself is released.
            CleanEopBricks();
            _eopBricksPool.ReleasePool();
            _eopBricksPool = null;
        }

        public void CleanEopBricks()
        {
            // Only the copied bricks and sticker layers are destroyed; the wrappers are
            // deactivated, cleaned and kept in the pool for reuse.
            for (int j = 0; j < _bricks.Count; j++)
            {
                Destroy(_bricks[j].StepBrick.gameObject);
                if (_bricks[j].eopStickerLayer != null)
                {
                    Destroy(_bricks[j].eopStickerLayer.gameObject);
                    _bricks[j].eopStickerLayer = null;
                }
                _bricks[j].gameObject.SetActive(false);
                _bricks[j].CleanUp();
                _eopBricksPool.UnlockObject(_bricks[j]);
            }

            _bricks.Clear();
        }

        /// <summary>
        /// The returned list is the same instance held in _bricks, so the next Create or
        /// CleanEopBricks clears what the caller holds.
        /// </summary>
        public List<StepBrickEop> Create(List<StepBrick> bricksList, bool minibuildStep, Onboarding onboarding)
        {
            CleanEopBricks();

            if (minibuildStep)
            {
                _bricks = CreateMinibuildEop(bricksList, onboarding);
            }
            else
            {
                _bricks = CreateStandardEop(bricksList, onboarding);
            }

            // Wrappers are laid out first, then initialized one by one.
            PlaceBricksInGrid();

            for (int j = 0; j < _bricks.Count; j++)
            {
                _bricks[j].Initialize();
            }

            return _bricks;
        }

        private List<StepBrickEop> CreateStandardEop(List<StepBrick> bricksList, Onboarding onboarding)
        {
            // One wrapper per distinct UniqueEOPTag: three bricks tagged A and one tagged B give
            // two wrappers, with counts 3 and 1.
            var list = CountUniqueBricks(bricksList);
            var uniqueBricksList = list.Values;

            float sf = 1.0f;

            foreach (var uniqueBrickTuple in uniqueBricksList)
            {
                EopStickerLayer newEopStickerLayer = null; 

                int uniqueBrickCount = uniqueBrickTuple.Item2;

                StepBrick newBrick = CreateEOPBrick(uniqueBrickTuple.Item1);
                StepBrickEop newBrickEop = _eopBricksPool.GetFirstAvailable(true);
                newBrickEop.Setup(newBrick, _eopCamera, onboarding, uniqueBrickCount);
                _bricks.Add(newBrickEop);

                // Sticker copies are tilted by 90 minus the camera angle about the left axis, then
                // spun about their own up axis. The spin is the stored designer angle plus 180, or
                // the sticker sheet's diecut orientation delta when no angle is stored.
                if(newBrick.Brick.IsStickerBrick())
                {
                    var sticker = newBrick.BrickDraft as StickerDraft;

                    var stickerSheetId = sticker.GetStickerSheetID();
                    var stickerNumber = sticker.StickerNumber;
                    float angleInDegreesInDesigner = 0f;
                    // GetLocalRotation writes the angle through the ref argument and returns
                    // whether one exists.
                    var angleExists = sticker.GetLocalRotation(stickerSheetId, stickerNumber, ref angleInDegreesInDesigner);
                    if (angleExists)
                    {
                        angleInDegreesInDesigner += 180;
                    }
                    else
                    {
                        angleInDegreesInDesigner = DbixApplication.Instance.GetStickerDiecutOrientationDelta(stickerSheetId, stickerNumber);
                    }

                    newBrickEop.BrickParent.Rotate(Vector3.left, 90.0f - _eopCamera.CameraAngle);
                    newBrickEop.BrickParent.Rotate(Vector3.up * angleInDegreesInDesigner, Space.Self);

                    newEopStickerLayer = Instantiate(eopStickerLayerPrefab);
                }
                else
                {
                    newBrickEop.BrickParent.Rotate(Vector3.up, brickVerticalAngle);
                }
                // The wrapper moves to the copy's bounds centre. The copy's world offset from
                // BrickParent is then reused as its local position, because SetParent with false
                // keeps local values rather than the world pose.
                newBrickEop.transform.position = newBrick.BrickBounds.center;

                var localPositionNewBrick = newBrick.transform.position - newBrickEop.BrickParent.position;
                newBrick.transform.SetParent(newBrickEop.BrickParent, false);
                newBrick.transform.localPosition = localPositionNewBrick;
                // Bounds are recomputed because reparenting and rotation change them, and both the
                // scaling and the layout read them.
                newBrick.CalculateBounds();



                if(newEopStickerLayer != null)
                {
                    newBrickEop.eopStickerLayer = newEopStickerLayer;
                    Bounds stickerBounds = newBrick.BrickBounds;
                    float targetSize = 1.5f;
                    // Sticker copies shorter than 1.5 units are scaled up uniformly, so a height
                    // of 0.5 gives a factor of 3; taller ones keep their size.
                    if (stickerBounds.size.y < targetSize)
                    {
                        sf = targetSize / stickerBounds.size.y;
                        newBrickEop.BrickParent.localScale = new Vector3(sf, sf, sf);
                        newBrick.CalculateBounds();
                    }



                  AssignStickerEopMaterial(newBrick.gameObject);
                }

                SetLayerRecursively(newBrickEop.gameObject, _eopLayer);
            }

            return _bricks;
        }

        private List<StepBrickEop> CreateMinibuildEop(List<StepBrick> bricksList, Onboarding onboarding)
        {
            StepBrickEop eopStepBrick = _eopBricksPool.GetFirstAvailable(true);
            StepBrick stepBrick = null;
            foreach (StepBrick brick in bricksList)
            {
                // Copies keep their transformations, so the parts keep their relative placement
                // when merged.
                StepBrick newBrick = CreateEOPBrick(brick, true);
                if (stepBrick == null)
                {
                    stepBrick = newBrick;
                    continue;
                }

                // Each later copy's parts are moved under the first copy with their world pose
                // kept, their renderers are added to it, and the emptied copy is destroyed.
                foreach (Transform t in newBrick.BrickParts.Values)
                {
                    t.SetParent(stepBrick.transform, true);
                }

                stepBrick.AddParts(newBrick.PartsRenderers);

                Destroy(newBrick.gameObject);
            }

            // The merged brick counts as a single item.
            eopStepBrick.Setup(stepBrick, _eopCamera, onboarding, 1);
            // The merged brick is reset to the origin and spun before its bounds are measured, so
            // the wrapper is centred on the final shape.
            stepBrick.transform.position = Vector3.zero;
            stepBrick.transform.rotation = Quaternion.identity;
            stepBrick.transform.Rotate(Vector3.up, brickVerticalAngle);
            stepBrick.CalculateBounds();

            eopStepBrick.transform.position = stepBrick.BrickBounds.center;

            var localPositionBrick = stepBrick.transform.position - eopStepBrick.BrickParent.position;
            stepBrick.transform.SetParent(eopStepBrick.BrickParent, false);
            stepBrick.transform.localPosition = localPositionBrick;

            SetLayerRecursively(eopStepBrick.gameObject, _eopLayer);
            _bricks.Add(eopStepBrick);
            return _bricks;
        }

        private void PlaceBricksInGrid()
        {
            // Sorts tallest first, with heights closer than Mathf.Epsilon treated as equal.
            _bricks.Sort((a, b) =>
            {
                if (a.StepBrick.BrickBounds.size.y < b.StepBrick.BrickBounds.size.y)
                    return 1;
                else if (Mathf.Abs(a.StepBrick.BrickBounds.size.y - b.StepBrick.BrickBounds.size.y) < Mathf.Epsilon)
                    return 0;
                return -1;
            });

            bool containsSticker = false;
            float averageSize = 0;
            for (int i = 0; i < _bricks.Count; i++)
            {
                var bricksBounds = _bricks[i].StepBrick.BrickBounds;
                averageSize += bricksBounds.size.x;

                if (_bricks[i].StepBrick.Brick.IsStickerBrick())
                {
                    containsSticker = true;
                }
            }
            averageSize /= _bricks.Count;

            // With a sticker present, the vertical gap grows by 1, and the horizontal gap also
            // grows by 1 when the aspect is below 1.5.
            Vector3 currentOffset = offset;
            if(containsSticker && _eopTargetRatio < 1.5f)
            {
                currentOffset.x += 1;
                currentOffset.y += 1;
            }
            else if (containsSticker)
            {
                currentOffset.y += 1;
            }

            // Example: 4 bricks of average width 2, an x gap of 1 and a ratio of 1.5 give (2 + 1)
            // × 2 × 1.5 = 9 units per row.
            float targetWidth = (averageSize + currentOffset.x) * Mathf.Sqrt(_bricks.Count) * _eopTargetRatio;


            Vector3 cursor = Vector3.zero;
            float depth = 0.0f;
            List<List<Transform>> bricksInRows = new List<List<Transform>>();
            List<float> widthRows = new List<float>();
            int row = 0;
            
            bricksInRows.Add(new List<Transform>());
            widthRows.Add(0);

            for (int i = 0; i < _bricks.Count; i++)
            {
                Bounds bounds = _bricks[i].StepBrick.BrickBounds;

                // depth holds the deepest brick of the current row; when the row wraps, z advances
                // by that depth plus the z gap.
                if (bounds.size.z > depth)
                {
                    depth = bounds.size.z;
                }

                if ((cursor.x + bounds.size.x) > targetWidth) //move to next row
                {
                    cursor.x = 0;
                    // The drop uses the height of the brick that opens the new row, which after
                    // the sort is the tallest in that row.
                    cursor.y -= bounds.size.y + currentOffset.y;
                    cursor.z += depth + currentOffset.z;
                    depth = bounds.size.z;

                    bricksInRows.Add(new List<Transform>());
                    widthRows.Add(0);
                    row++;
                }

                // Adding the extents puts the brick's minimum corner at the cursor; z is negated
                // so later rows step toward negative z.
                _bricks[i].transform.position = new Vector3(cursor.x + bounds.extents.x, cursor.y + bounds.extents.y, -cursor.z + bounds.extents.z);
                bricksInRows[row].Add(_bricks[i].transform);
                // Row width includes the trailing gap after the last brick.
                widthRows[row] += (bounds.size.x + currentOffset.x);
                cursor.x += bounds.size.x + currentOffset.x;
            }

            if (centerInRows)
            {
                float widestRow = 0.0f;
                for (int i = 0; i < widthRows.Count; i++)
                {
                    if (widthRows[i] > widestRow)
                        widestRow = widthRows[i];
                }

                for (int i = 0; i < bricksInRows.Count; i++)
                {
                    var currentRow = bricksInRows[i];
                    // Each row is shifted right by half its shortfall from the widest row: widths
                    // 9 and 5 move the narrower row by 2.
                    float moveDelta = (widestRow - widthRows[i]) * 0.5f;
                    if (moveDelta > 0)
                    {
                        for (int j = 0; j < currentRow.Count; j++)
                        {
                            var positionInCurrentRow = currentRow[j].transform.position;
                            positionInCurrentRow.x += moveDelta;
                            currentRow[j].transform.position = positionInCurrentRow;
                        }
                    }
                }
            }
        }

        private StepBrick CreateEOPBrick(StepBrick stepBrick, bool keepTransormations = false)
        {
            // The new object is named after the design Id and given a fresh StepBrick set up from
            // the same draft and brick.
            GameObject go = new GameObject(stepBrick.Brick.Design.Id.ToString());
            var brick = go.AddComponent<StepBrick>();
            brick.Setup(stepBrick.BrickDraft, stepBrick.Brick, keepTransormations);

            return brick;
        }

        private void AssignStickerEopMaterial(GameObject newBrickGO)
        {
            Renderer r = newBrickGO.GetComponentInChildren<Renderer>();

            // Only the shader comes from stickerEopMaterial; the texture is taken from the first
            // child renderer's material. Reading and assigning Renderer.material works on a
            // per-renderer instance.
            Material m = new Material(stickerEopMaterial.shader);
            m.mainTexture = r.material.mainTexture;

            r.material = m;
        }

        private void SetLayerRecursively(GameObject obj, int layer)
        {
            // Depth-first walk applying the layer to the object and every descendant.
            obj.layer = layer;
            for (int i = 0; i < obj.transform.childCount; i++)
            {
                SetLayerRecursively(obj.transform.GetChild(i).gameObject, layer);
            }
        }

        private Dictionary<string, System.Tuple<StepBrick,int>> CountUniqueBricks(List<StepBrick> bricks)
        {
            Dictionary<string, System.Tuple<StepBrick,int>> dict = new Dictionary<string, System.Tuple<StepBrick,int>>();

            foreach (StepBrick brick in bricks)
            {
                string brickTag = brick.Brick.UniqueEOPTag();
                if (!dict.ContainsKey(brickTag))
                {
                    dict[brickTag] = new System.Tuple<StepBrick, int>(brick, 1);
                }
                else
                {
                    // Each repeat replaces the tuple, so the stored brick is the last one seen
                    // with that tag, and the count rises by one.
                    dict[brickTag] = new System.Tuple<StepBrick, int>(brick, dict[brickTag].Item2 + 1);
                }
            }

            return dict;
        }
    }
}
