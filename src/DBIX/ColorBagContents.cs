/*
 * Colours the bricks inside an opened-bag model to match what a given bag really contains. Awake
 * registers the bag objects with a shared OpenBagData and walks its own hierarchy, collecting
 * objects with a MeshRenderer and objects whose names contain "LegoPieces". ColorBricks counts the
 * colour/shader materials across the bag's ordinary bricks. It then gives each material a share of
 * the mesh bricks in proportion to its count, most common first, and also colours the particle
 * pieces. OnDestroy clears the registered references so OpenBagData does not keep pointing at this
 * instance's objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LEGO.Base;
using LEGO.Base.Model;
using LEGO.DBILib;
using UnityEngine;

namespace LEGO.DBIX
{
    public class ColorBagContents : MonoBehaviour
    {
        [SerializeField]
        private OpenBagData openBagData;
        [SerializeField]
        private GameObject bagOpenInstance;
        [SerializeField]
        private GameObject bagOpenFXInstance;
        [SerializeField]
        public SkinnedMeshRenderer bagRenderer;

        private List<GameObject> bricksList = new List<GameObject>();
        private List<GameObject> explodingBricksList = new List<GameObject>();

        private void Awake()
        {
            openBagData.colorBagContents = this;
            openBagData.bagOpenInstance = bagOpenInstance;
            openBagData.bagOpenFXInstance = bagOpenFXInstance;
            openBagData.bagRenderer = bagRenderer;

            FindBricks(gameObject);
        }

        private void OnDestroy()
        {
            openBagData.colorBagContents = null;
            openBagData.bagOpenInstance = null;
            openBagData.bagOpenFXInstance = null;
            openBagData.bagRenderer = null;
        }

        private void FindBricks(GameObject go)
        {
            // Depth-first over the whole hierarchy, root included; one object can land in both
            // lists.
            if (go.GetComponent<MeshRenderer>() != null)
            {
                bricksList.Add(go);
            }

            if (go.name.Contains("LegoPieces"))
            {
                explodingBricksList.Add(go);
            }

            for (int i = 0; i < go.transform.childCount; i++)
            {
                FindBricks(go.transform.GetChild(i).gameObject);
            }
        }

        public void ColorBricks(uint bagNumber)
        {
            var mpBricks = DbixApplication.Instance.BuildingInstruction.GetBricksForBag(bagNumber);
            var bagSize = 0;
            Dictionary<UnityEngine.Material, int> colorMaterialsMp = new Dictionary<UnityEngine.Material, int>();
            for (int i = 0; i < mpBricks.Count; i++)
            {
                // Sticker, flex and variant bricks are left out of the counts entirely.
                if (!mpBricks[i].IsStickerBrick() && !mpBricks[i].IsFlexBrick() && !mpBricks[i].IsVariantBrick())
                {
                    // Pairs are made distinct per brick: a brick with several red surfaces counts
                    // once for red, but once more for each other colour/shader pair.
                    var bagParts = new List<Tuple<int, SurfaceDescription.Shader>>();
                    for (int k = 0; k < mpBricks[i].Parts.Count; k++)
                    {
                        List<SurfaceDescription> surfaces = mpBricks[i].Parts[k].Surfaces;
                        List<SurfaceDescription> modifiableSurfaceList = new List<SurfaceDescription>(surfaces);
                        for (int l = 0; l < modifiableSurfaceList.Count; l++)
                        {
                            var colorId = modifiableSurfaceList[l].ColorId;
                            var shaderId = modifiableSurfaceList[l].ShaderId;
                            var newPart = new Tuple<int, SurfaceDescription.Shader>(colorId, shaderId);
                            if (!bagParts.Contains(newPart))
                            {
                                bagParts.Add(newPart);
                            }
                        }
                    }

                    for (int k = 0; k < bagParts.Count; k++)
                    {
                        // Keys are Material objects, so counts for a colour merge only if the
                        // factory returns the same instance for repeated requests.
                        UnityEngine.Material colorMaterialMp = MaterialFactory.Instance.ConstructABSMaterial(bagParts[k].Item1.ToString(), bagParts[k].Item2, mpBricks[i].ItemNos + Constants.MP_BAG, null);
                        // bagSize ends up as the sum of all counts and is the denominator below;
                        // if it stays 0, the dictionary is empty and no division happens.
                        bagSize++;
                        if (colorMaterialsMp.ContainsKey(colorMaterialMp))
                        {
                            colorMaterialsMp[colorMaterialMp]++;
                        }
                        else
                        {
                            colorMaterialsMp.Add(colorMaterialMp, 1);
                        }
                    }
                }
            }

            var sortedMaterialsListMpTemp = colorMaterialsMp.OrderByDescending(pair => pair.Value);
            var lastStartIndex = 0;
            var lastExplodeIndex = 0;
            foreach (var item in sortedMaterialsListMpTemp)
            {
                // For example, with bagSize 10 and 25 mesh bricks, a count of 4 gets 10 bricks and
                // a count of 3 gets ceil(7.5) = 8. Rounding up can run past the list, so the
                // bounds check drops the excess for the last colours.
                float percentage = (float) item.Value / bagSize;
                var amount = bricksList.Count * percentage;

                for (int i = 0; i < Mathf.CeilToInt(amount); i++)
                {
                    if (i + lastStartIndex < bricksList.Count)
                    {
                        bricksList[i + lastStartIndex].GetComponent<MeshRenderer>().material = item.Key;
                    }
                }

                lastStartIndex += Mathf.CeilToInt(amount);

                // Each colour gets at least one exploding piece. The loop repeats only once the
                // index passes the colour count - 1, so extra pieces beyond the colour count all take the
                // current colour.
                do
                {
                    if (lastExplodeIndex < explodingBricksList.Count)
                    {
                        explodingBricksList[lastExplodeIndex].GetComponent<ParticleSystemRenderer>().material =
                            item.Key;
                        lastExplodeIndex++;
                    }
                } while (lastExplodeIndex < explodingBricksList.Count && lastExplodeIndex > colorMaterialsMp.Count - 1);
            }
        }
    }
}
