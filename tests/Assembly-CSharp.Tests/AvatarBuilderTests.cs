// Rules of the avatar builder's model that its jobs rest on: the connectome's fields and item
// transformations, the item LXFML, the outfit XML, an item's meta, and an item's collision volumes.
using System;
using System.IO;
using System.Linq;
using System.Xml;
using LEGO.AB;
using LEGO.AB.Model;
using LEGO.AB.Storage;
using LEGO.Base;
using LEGO.Base.Assets;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Checks, on small inline XML and bare objects, the model rules the builder's jobs rest on:
    /// how the connectome makes connection fields for an item's parts and places a connected item,
    /// how LXFML is read into engine coordinates and how a part's written bone reads back, how an
    /// avatar's outfit XML reads back as the same item tree, how an item's meta fills its custom
    /// settings, and how brick meta becomes collision volumes. The constructor makes one
    /// AvatarBuilder for the process, on a fresh data folder, and the static helpers build items,
    /// fields and XML documents without scenes or downloaded bundles. ItemStorage and
    /// ConnectivityDatabase are static and shared by all tests, so the tests that import into them
    /// use ids and names of their own.
    /// </summary>
    public class AvatarBuilderTests
    {
        /// <summary>
        /// A draft whose recipe stage and loaded data the tests reach directly.
        /// </summary>
        class TestDraft : ItemDraft
        {
            /// <summary>
            /// Each TestDraft has the same fixed name, figure type and other constructor arguments;
            /// only its item type varies.
            /// </summary>
            public TestDraft(BaseItem.ItemType type) : base("test", type, AvatarType.Minifigure, false, DateTime.Now, "", "") { }
            /// <summary>
            /// Exposes ReadRecipe, which reads the draft's itemData (LXFML and meta) into its lxfml
            /// and customItemSettings.
            /// </summary>
            public void ReadItemRecipe() => ReadRecipe();
            /// <summary>
            /// Sets the loaded data the draft searches for brick geometry, so a test can hand it an
            /// asset built from an in-memory bundle.
            /// </summary>
            public void SetDataEntities(params Entity[] entities) => dataEntities = entities;
        }

        public AvatarBuilderTests()
        {
            // Only the first test class instance in the process creates the builder; later
            // instances reuse AvatarBuilder.Instance and keep the data folder already set.
            if (AvatarBuilder.Instance == null)
            {
                string data = Path.Combine(Path.GetTempPath(), "abtests", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(data);
                // The GUID-named folder is new and empty, and the builder's data path is pointed
                // at it before the builder component is added.
                Environment.SetEnvironmentVariable("UNITY_DATA_PATH", data);
                new GameObject("AvatarBuilder").AddComponent<AvatarBuilder>();
            }
            // Sets the delayed bundle unload only when no handler is set, so a handler set
            // elsewhere in the process is kept.
            BundleAsset.DelayedBundleUnload ??= bundle => bundle.Unload();
        }

        /// <summary>
        /// Builds item, then one ItemBrick, then one ItemPart per entry, each a child of the one
        /// before; a part's name is its design ID and its position is local to the brick, so a test
        /// can place a part on either side of the item.
        /// </summary>
        static BaseItem Item(ItemDraft draft, params (string name, Vector3 position)[] parts)
        {
            var item = new GameObject("item").AddComponent<BaseItem>();
            item.draft = draft;
            var brick = new GameObject("brick").AddComponent<ItemBrick>();
            brick.transform.parent = item.transform;
            brick.parts = parts.Select(p =>
            {
                var part = new GameObject(p.name).AddComponent<ItemPart>();
                part.transform.parent = brick.transform;
                part.transform.localPosition = p.position;
                return part;
            }).ToArray();
            item.bricks = new[] { brick };
            return item;
        }

        /// <summary>
        /// A bare field with only type and ID set, enough to act as an item's baseConnection when
        /// an outfit is written.
        /// </summary>
        static ConnectionField Field(BaseItem.ItemType type, int id)
        {
            var field = new GameObject("field").AddComponent<ConnectionField>();
            field.Info = new ConnectivityDatabase.ConnectionInfo { itemType = type, ID = id };
            return field;
        }

        /// <summary>
        /// Vector comparisons allow 0.001 of distance for float rounding in transforms.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True(Vector3.Distance(expected, actual) < 1e-3f, $"expected {expected}, got {actual}");

        static XmlDocument Xml(string text)
        {
            var document = new XmlDocument();
            document.LoadXml(text);
            return document;
        }

        [Fact]
        public void ConnectomeGivesPartsTheirFieldsAndItemsTheirTransformations()
        {
            ConnectivityDatabase.PopulateConnectome(new XmlAsset(null, @"<Connectome>
  <FieldConnectome>
    <Part designID=""93814"">
      <Connection ID=""0""><Type>Head</Type><Position UI=""0,1.5,0"" XZ=""10""/></Connection>
      <Connection ID=""1""><Type>HandAccessory</Type><Position UI=""0,0,0""/></Connection>
      <Connection ID=""0""><Type>HandAccessory</Type><Position UI=""0,0,0"" dist=""2""/></Connection>
    </Part>
  </FieldConnectome>
  <ItemConnectome>
    <Item name=""Head_A""><Transformation partID=""93814""><SubField ID=""0"" position=""0,1.2,0"" rotation=""0,90,0""/></Transformation></Item>
    <Item name=""Head_B""><CloneTransformation target=""HEAD_A""/></Item>
  </ItemConnectome>
</Connectome>"));
            // Registers item cb under the name Head_B, so GetDraft finds it and the connectome's
            // CloneTransformation applies to it.
            ItemStorage.ImportInfoList(new XmlAsset(null, @"<Items><Item id=""cb"" name=""Head_B"" type=""Head"" figureType=""Minifigure"" url=""b.bundle""/></Items>"));

            // The part lies at positive x of its item, so only the hand field of side 0 is made.
            BaseItem torso = Item(null, ("93814", new Vector3(0.4f, 0f, 0f)));
            ConnectivityDatabase.CreateFieldsForItem(torso);
            var fields = torso.GetItemConnectionFields();
            Assert.Equal(new[] { "Head_CN_0", "HandAccessory_CN_0" }, fields.Select(f => f.gameObject.name));
            // The head field's XZ of 10 is expected back as 190, and its dist, absent in the file,
            // as 3.5; the hand field keeps the dist of 2 it gives.
            Assert.Equal(190f, fields[0].Info.XZ);
            Assert.Equal(3.5f, fields[0].Info.dist);
            Assert.Equal(2f, fields[1].Info.dist);
            // The field sits at the connection's UI offset taken through the part's transform: (0,
            // 1.5, 0) from a part at (0.4, 0, 0) gives (0.4, 1.5, 0).
            Near(torso.bricks[0].parts[0].transform.TransformPoint(new Vector3(0f, 1.5f, 0f)), fields[0].WorldPosition);

            // Head_B takes Head_A's transformation, looked up by its lowercased name.
            ItemDraft head = ItemStorage.GetDraft("cb");
            // The Head draft may go on the Head field but not on the HandAccessory field.
            Assert.True(head.IsValidForConnection(fields[0]));
            Assert.False(head.IsValidForConnection(fields[1]));
            BaseItem headItem = Item(head);
            // Connecting places the head with the SubField 0 entry for part 93814: local position
            // (0, 1.2, 0) and Euler angles (0, 90, 0).
            fields[0].Connect(headItem);
            Near(new Vector3(0f, 1.2f, 0f), headItem.transform.localPosition);
            Near(new Vector3(0f, 90f, 0f), headItem.transform.localEulerAngles);
        }

        [Fact]
        public void LxfmlReaderReadsAnItemsLxfmlIntoEngineCoordinates()
        {
            var lxfml = new Lxfml();
            Assert.True(LxfmlReader.ReadLxfml(Xml(@"<LXFML versionMajor=""5"" versionMinor=""5"">
  <Bricks>
    <Brick refID=""0"" designID=""3626;1"">
      <Part refID=""0"" designID=""3626;1"" materials=""24:0,0:0"" decoration=""0:base,4711:face"">
        <Bone refID=""0"" transformation=""0,0,-1,0,1,0,1,0,0,1,2,3""/>
      </Part>
    </Brick>
    <Brick refID=""1"" designID=""3624;1"">
      <Part refID=""7"" designID=""3624;1"" materials=""21:0"" materialLocked=""true""><Bone refID=""1"" position=""1,0,0"" rotation=""0,0,0,1""/></Part>
    </Brick>
  </Bricks>
  <GroupSystems><BrickGroupSystem><Group brickRefs=""1,0""/></BrickGroupSystem></GroupSystems>
</LXFML>"), ref lxfml, true));

            // Each material and decoration entry is a pair split on the colon and only its first
            // number is kept: 24:0,0:0 gives 24 and 0; a part with no decoration attribute has
            // null decorations.
            Lxfml.Brick.Part head = lxfml.bricks[0].parts[0], hat = lxfml.bricks[1].parts[0];
            Assert.Equal("3626", lxfml.bricks[0].designId);
            Assert.Equal("3626", head.designId);
            Assert.Equal(new[] { 24, 0 }, head.materials);
            Assert.Equal(new[] { 0, 4711 }, head.decorations);
            Assert.Null(hat.decorations);
            Assert.True(hat.materialLocked);
            Assert.False(head.materialLocked);
            // Mirrored along X: the file's quarter turn about Y turns the engine's x axis to +z.
            Near(new Vector3(-1f, 2f, 3f), head.bones[0].position);
            Near(new Vector3(0f, 0f, 1f), head.bones[0].rotation * Vector3.right);
            // A bone given as position and rotation is mirrored on x like the matrix form: 1,0,0
            // becomes (-1, 0, 0).
            Near(new Vector3(-1f, 0f, 0f), hat.bones[0].position);
            // The group's brickRefs 1,0 are read as the refIDs of those bricks' parts, 7 and 0, in
            // the group's order.
            Assert.Equal(new[] { 7, 0 }, lxfml.groups[0].partRefs);

            // What ItemPart writes for a part's bone reads back as the part's pose.
            var part = new GameObject("3626").AddComponent<ItemPart>();
            part.transform.position = new Vector3(0.5f, 1f, -2f);
            part.transform.rotation = Quaternion.Euler(10f, 70f, -30f);
            // A pose written by GetBoneTransformationString and read back without the true flag
            // must match; the rotation check uses the absolute dot product because q and -q are
            // the same rotation.
            string transformation = part.GetBoneTransformationString(0f);
            Assert.True(LxfmlReader.ReadLxfml(Xml($"<LXFML versionMajor='5'><Bricks><Brick><Part designID='3626'><Bone transformation='{transformation}'/></Part></Brick></Bricks></LXFML>"), ref lxfml, false));
            Near(part.transform.position, lxfml.bricks[0].parts[0].bones[0].position);
            Assert.True(Mathf.Abs(Quaternion.Dot(part.transform.rotation, lxfml.bricks[0].parts[0].bones[0].rotation)) > 0.9999f);

            // Files of major version 4 are refused: ReadLxfml returns false.
            Assert.False(LxfmlReader.ReadLxfml(Xml("<LXFML versionMajor='4'><Bricks/></LXFML>"), ref lxfml, false));
        }

        [Fact]
        public void OutfitXmlWrittenByAnAvatarReadsBackAsTheSameItemTree()
        {
            ItemStorage.ImportInfoList(new XmlAsset(null, @"<Items>
  <Item id=""ot"" name=""Torso1"" type=""Torso"" figureType=""Minifigure"" url=""t""/>
  <Item id=""ol"" name=""Legs1"" type=""Legs"" figureType=""Minifigure"" url=""l""/>
  <Item id=""oh"" name=""Head1"" type=""Head"" figureType=""Minifigure"" url=""h""/>
  <Item id=""oa"" name=""Hat1"" type=""HeadAccessory"" figureType=""Universal"" url=""a""/>
</Items>"));
            // Each item gets a field of its own type with the given ID; the hat is on field 1 so
            // the written FieldID can be checked.
            BaseItem Placed(string id, int fieldId)
            {
                BaseItem item = Item(ItemStorage.GetDraft(id));
                item.baseConnection = Field(item.draft.itemType, fieldId);
                return item;
            }

            var avatar = new GameObject("avatar").AddComponent<MinifigureAvatar>();
            avatar.Outfit = new OutfitDraft(null, "o1", "Mini Figures", AvatarType.Minifigure, false, DateTime.Now, "<OutfitDraft name='Mine'/>", "", false);
            avatar.CurrentSkinMat = 24;
            // Tree shape: the torso at the root, legs and head as its children, the hat under the
            // head.
            avatar.ItemTree = new Node<BaseItem>(Placed("ot", 0));
            var headNode = new Node<BaseItem>(Placed("oh", 0));
            avatar.ItemTree.Add(new Node<BaseItem>(Placed("ol", 0)));
            avatar.ItemTree.Add(headNode);
            headNode.Add(new Node<BaseItem>(Placed("oa", 1)));

            // The name passed here replaces the outfit's own, while theme, figure type and skin 24
            // carry over from the avatar.
            var read = new OutfitDraft(null, "o2", avatar.GenerateOutfitXmlFromItemHierarchy("CustomMinifigure"));

            Assert.Equal("CustomMinifigure", read.Name);
            Assert.Equal("Mini Figures", read.Theme);
            Assert.Equal(AvatarType.Minifigure, read.FigureType);
            Assert.Equal(24, read.OutfitSkinMat);
            Assert.True(read.IsValid());
            Assert.False(read.UnsupportedOutfit);
            // The drafts come back in depth-first order, each parent before its children: torso,
            // legs, head, hat.
            Assert.Equal(new[] { "ot", "ol", "oh", "oa" }, read.GetItemDrafts().Select(d => d.GUID));
            Assert.Equal(new[] { "ol", "oh" }, read.OutfitItemTree.Children.Select(n => n.Value.ItemDraft.GUID));
            var hat = read.OutfitItemTree.Children.Last().Children.Single().Value;
            Assert.Equal("oa", hat.ItemDraft.GUID);
            Assert.Equal(1, hat.FieldID);

            // An outfit naming an item the storage does not hold is not valid.
            Assert.False(new OutfitDraft(null, "o3", "<OutfitDraft type='Minifigure'><Item itemID='ot'><Item itemID='gone'/></Item></OutfitDraft>").IsValid());
        }

        [Fact]
        public void ItemDraftReadsItsMetaEffectsSkinnedParentAndSkinColourChange()
        {
            var draft = new TestDraft(BaseItem.ItemType.HeadAccessory)
            {
                itemData = new ItemAsset(new AssetArgs { ID = "meta" })
                {
                    itemLxfml = new XmlAsset(null, "<LXFML versionMajor='5'><Bricks><Brick designID='3626'><Part refID='0' designID='3626'/></Brick></Bricks></LXFML>"),
                    itemMetaXml = new XmlAsset(null, @"<AvatarBuilderItem>
  <CustomItemEffects>
    <Effect fieldType=""HeadAccessory"" affectsFieldParent=""1"" translate=""0,1,0"" rotate=""0,0,15""/>
    <Effect fieldType=""Head"" affectsFieldParent=""false"" applyEveryFrame=""true"" animRotate=""5,0,0""/>
  </CustomItemEffects>
  <CustomSkinnedParent_2.2 path=""Spine/Neck""/>
  <SkinColorChange lxfmlColorChangeNr=""2"" fbxColorChangeMesh=""Skin""/>
</AvatarBuilderItem>")
                }
            };
            // Reads both the LXFML and the meta XML held by itemData.
            draft.ReadItemRecipe();

            var effects = draft.customItemSettings.transformEffects;
            Assert.Equal(2, effects.Count);
            Assert.Equal(BaseItem.ItemType.HeadAccessory, effects[0].fieldType);
            Assert.True(effects[0].affectsFieldParent);
            // affectsFieldParent="1" reads as true; the translate of 0,1,0 comes back scaled by
            // CollisionItem.Tolerance, while rotate 0,0,15 stays as given.
            Near(new Vector3(0f, CollisionItem.Tolerance, 0f), effects[0].translate);
            Near(new Vector3(0f, 0f, 15f), effects[0].rotate);
            Assert.False(effects[0].applyEveryFrame);
            Assert.Equal(BaseItem.ItemType.Head, effects[1].fieldType);
            Assert.False(effects[1].affectsFieldParent);
            Assert.True(effects[1].applyEveryFrame);
            Near(new Vector3(5f, 0f, 0f), effects[1].animRotate);
            // An effect with no translate gets a zero vector, and one without applyEveryFrame gets
            // false.
            Near(Vector3.zero, effects[1].translate);
            Assert.Equal("Spine/Neck", draft.customItemSettings.customSkinnedParentPath);
            // The skin colour change is kept as a pair of the LXFML colour change number and the
            // FBX mesh name.
            Assert.Equal(new System.Collections.Generic.KeyValuePair<int, string>(2, "Skin"), draft.SkinColorChange);
            Assert.Equal("3626", draft.lxfml.bricks[0].parts[0].designId);
        }

        [Fact]
        public void CollisionItemBuildsBoxesAndSpheresFromTheBrickMetaAndTestsThemAgainstALayer()
        {
            // The brick meta holds a box, an empty Custom element and a sphere; collider names
            // carry each element's index, so the sphere is SphereCollider2.
            byte[] bundle = EngineFixture.Bundle(("93815_meta.txt", @"<LEGOPrimitive><Collision>
  <Box sX=""0.5"" sY=""1"" sZ=""0.25"" angle=""90"" ax=""0"" ay=""1"" az=""0"" tx=""1"" ty=""2"" tz=""3""/>
  <Custom/>
  <Sphere radius=""0.5"" tx=""-1"" ty=""0"" tz=""0""/>
</Collision></LEGOPrimitive>"));
            var draft = new TestDraft(BaseItem.ItemType.Torso);
            // Hands the draft the geometry asset directly from the bundle loaded from memory, so
            // SetupCollisionItem finds the meta for part 93815.
            draft.SetDataEntities(new BrickGeometryAsset(new AssetArgs { ID = "93815" }, AssetBundle.LoadFromMemory(bundle)));
            BaseItem item = Item(draft, ("93815", new Vector3(10f, 0f, 0f)));

            // Builds the volumes under a CollisionPart child of each part.
            item.SetupCollisionItem();

            Transform volumes = item.bricks[0].parts[0].transform.Find("CollisionPart");
            Transform box = volumes.Find("BoxCollider0"), sphere = volumes.Find("SphereCollider2");
            Assert.NotNull(box.GetComponent<BoxCollider>());
            Assert.NotNull(sphere.GetComponent<SphereCollider>());
            // Half sizes doubled, shrunk by the tolerance; x mirrored; the turn re-oriented.
            Near(new Vector3(1f, 2f, 0.5f) * CollisionItem.Tolerance, box.localScale);
            Near(new Vector3(-1f, 2f, 3f), box.localPosition);
            // The box's 90-degree turn about y, mirrored with x, takes the engine's x axis to -z.
            Near(new Vector3(0f, 0f, -1f), box.localRotation * Vector3.right);
            // The sphere's tx of -1 is mirrored to +1.
            Near(new Vector3(1f, 0f, 0f), sphere.localPosition);

            // A unit box collider on layer 21 is moved 0.8 above the box's centre and 0.9 above
            // the sphere's, each overlapping a volume, then far off at (10, 5, 0), where it
            // touches neither.
            var other = new GameObject("other", typeof(BoxCollider)) { layer = 21 };
            other.transform.position = box.position + new Vector3(0f, 0.8f, 0f);
            Assert.True(item.CollisionItem.TestAgainstLayer(21));
            other.transform.position = sphere.position + new Vector3(0f, 0.9f, 0f);
            Assert.True(item.CollisionItem.TestAgainstLayer(21));
            other.transform.position = new Vector3(10f, 5f, 0f);
            Assert.False(item.CollisionItem.TestAgainstLayer(21));
            // With no collider on layer 22, the test on that layer is false wherever the other box
            // lies.
            Assert.False(item.CollisionItem.TestAgainstLayer(22));
            // Destroyed at once, so no later test finds a stray collider on layer 21.
            UnityEngine.Object.DestroyImmediate(other);
        }
    }
}
