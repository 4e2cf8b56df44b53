using LEGO.AB.Model;
using LEGO.Base;
using LEGO.Base.Assets;
using System.Xml;
using UnityEngine;

namespace LEGO.AB
{
    public class ModelCreator
    {
        private static ModelCreator instance;

        private ModelCreator()
        {
        }

        public static Shader overloadVertexLitShader;
        public static Material DecoCutoutMaterial;

        /// <summary>
        /// The instance is created on first access. The private constructor makes this the only way
        /// to get one.
        /// </summary>
        public static ModelCreator Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ModelCreator();
                }
                return instance;
            }
        }

        public GameObject InstantiateLxfml(Lxfml lxfml, bool useAssetCache)
        {
            // The model starts as an empty object that only groups the bricks.
            GameObject model = new GameObject { }; //We spawn the new model with a dummy object.
            ItemBrick[] itemBricks = new ItemBrick[lxfml.bricks.Length]; //We hold all the bricks inside the lxfml structure for customization purposes.

            for (int brickIndex = 0; brickIndex < itemBricks.Length; brickIndex++)
            {
                Lxfml.Brick brick = lxfml.bricks[brickIndex];
                bool positioned = false;

                GameObject itemBrickObject = new GameObject(brick.designId);//We create a new empty gameObject for the item brick.
                ItemBrick itemBrick = itemBrickObject.AddComponent<ItemBrick>();
                itemBrick.parts = new ItemPart[brick.parts.Length];
                for (int partIndex = 0; partIndex < brick.parts.Length; partIndex++)
                {
                    Lxfml.Brick.Part part = brick.parts[partIndex];                       // Loop through every part on the brick.
                    string designID = part.designId;

                    GameObject loadedPart = null;

                    if (useAssetCache)
                    {
                        BrickGeometryAsset itemAsset = AssetCache.GetAsset<BrickGeometryAsset>(designID);
                        loadedPart = itemAsset.FbxGeom;

                        if (loadedPart == null)
                        {
                            // If no part was found, skip.                   
                            LEGOLogger.LogInfo("Missing FBX from Geometry Bundle -> " + designID);
                            // Skipping leaves this slot of itemBrick.parts null, so the array
                            // length always equals brick.parts.Length and indexes still match the
                            // LXFML part order.
                            continue;
                        }
                    }
                    else
                    {
                        // Load it from the local to test LXFML files.
                        loadedPart = Base.Utils.LoadObjectFromResources<GameObject>(@"FbxGeometry/" + designID, false);
                        if (loadedPart == null)
                        {
                            // If no part was found, skip.                   
                            LEGOLogger.LogInfo("Missing FBX from Resources -> " + designID);
                            continue;
                        }
                    }

                    //Instantiating imported FBXs
                    GameObject spawnedItemBrickPart = GameObject.Instantiate(loadedPart);
                    Base.Utils.SanitizeName(spawnedItemBrickPart);

                    //Adding the item part script.
                    ItemPart itemPart = spawnedItemBrickPart.AddComponent<ItemPart>();
                    itemPart.lxfmlPart = part;

                    //Set position and rotation.
                    foreach (Lxfml.Brick.Part.Bone bone in part.bones)
                    {
                        spawnedItemBrickPart.transform.position = bone.position;
                        spawnedItemBrickPart.transform.rotation = bone.rotation;
                        break;
                    }
                    //Setting the first placed part as the origin of the item brick.
                    if (!positioned)
                    {
                        // The brick's origin is the first part actually placed, not part zero. If
                        // every part is skipped, the brick stays at the world origin with no
                        // rotation.
                        itemBrickObject.transform.position = spawnedItemBrickPart.transform.position;
                        itemBrickObject.transform.rotation = spawnedItemBrickPart.transform.rotation;
                        positioned = true;
                    }

                    // Put them as children of the brick object
                    spawnedItemBrickPart.transform.parent = itemBrickObject.transform;

                    // Add current part to current ItemBrick.
                    itemBrick.parts[partIndex] = itemPart;
                }
                itemBricks[brickIndex] = itemBrick;    //Add current itemBick to the list of itemBricks.
            }

            // The model takes the first brick's pose as its origin; every brick keeps its world
            // placement when reparented below.
            model.transform.position = itemBricks[0].transform.position;
            model.transform.rotation = itemBricks[0].transform.rotation;

            //Parenting all item bricks under the new model obj.
            foreach (ItemBrick itemBrick in itemBricks)
            {
                itemBrick.transform.parent = model.transform;
            }

            return model;
        }

        public static void LoadLxfmlFromResources(string lxfmlAssetName)
        {
            LoadLxfmlAsset(AssetFactory<XmlLoader>.Create(new AssetArgs { baseUrl = lxfmlAssetName }, LoadMethod.RESOURCES) as XmlAsset, false);
        }

        public static GameObject LoadLxfmlStringFromAssetCache(string lxfmlString)
        {
            return LoadLxfmlAsset(new XmlAsset(null, lxfmlString), true);
        }

        /// <summary>
        /// Returns null when the XML cannot be read as LXFML, so callers must check before use.
        /// </summary>
        private static GameObject LoadLxfmlAsset(XmlAsset xmlAsset, bool useAssetCache)
        {
            XmlDocument document = xmlAsset.XmlText.GetXmlDocument();
            Lxfml lxfml = new Lxfml();
            if (LxfmlReader.ReadLxfml(document, ref lxfml, false, false))
            {
                return Instance.InstantiateLxfml(lxfml, useAssetCache);
            }
            return null;
        }
    }
}
