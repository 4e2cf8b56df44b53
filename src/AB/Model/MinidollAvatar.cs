/*
 * Builds and dresses the animated rig for the Minidoll avatar type. PopulateNewAnimationRig finds
 * the spine, neck, head and arm transforms and builds cloth colliders. It records the shoulder and
 * neck poses relative to a base prefab, then calls EquipAnimatedItem for each item type in a fixed
 * order. EquipAnimatedItem either parents rigid items to joints or switches skinned meshes and
 * swaps their materials. Items that attach to the neck or a wrist are parented while the joint is
 * briefly moved to its recorded pose and then put back. Head transform effects shift the head mesh
 * and storeNeckPos, and RemoveConcreteEquippedItem reverses that shift.
 */
using LEGO.Base;
using LEGO.Base.Assets;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using static LEGO.AB.Model.BaseItem;
using Object = UnityEngine.Object;

namespace LEGO.AB.Model
{
  public class MinidollAvatar : Avatar
  {
    /// <summary>
    /// Spine joint (J_Spine5) found in PopulateNewAnimationRig; the neck, head and clavicle chains
    /// are all searched beneath it.
    /// </summary>
    private Transform animCenterSpineJoint;

    /// <summary>
    /// The J_Neck/J_Head/Head node whose children named "Head_" plus a design id hold each head
    /// variant.
    /// </summary>
    private Transform _animHeadParent;

    /// <summary>
    /// First child of the body mesh group whose name starts with "Arms"; its renderer gets the hand
    /// material and its rotation orients hand accessories.
    /// </summary>
    private Transform animHandsTransform;

    private Transform bodyMeshGroupT;

    /// <summary>
    /// J_Neck joint: cape and neck accessories are parented to it, and head transform effects move
    /// its J_Head/Head child.
    /// </summary>
    private Transform neckJoint;

    /// <summary>
    /// Shoulder and neck poses are stored in the base prefab's local space (positions) and relative
    /// to its rotation (rotations), so they can be mapped back onto any rig instance.
    /// </summary>
    public Vector3 storeShoulderLEPos;

    public Vector3 storeShoulderRIPos;

    public Quaternion storeShoulderLERot;

    public Quaternion storeShoulderRIRot;

    /// <summary>
    /// Shifted by every non-per-frame head transform effect, so neck-attached items follow the
    /// moved head.
    /// </summary>
    private Vector3 storeNeckPos;

    private Quaternion storeNeckRot;

    /// <summary>
    /// Selects the Minidoll branch wherever code switches on AvatarType.
    /// </summary>
    public override AvatarType AvatarType => AvatarType.Minidoll;

    protected override void Awake()
    {
      base.Awake();
      // Both children must exist, since Find returns null otherwise; each moves 0.72 units along
      // its own local up axis.
      base.transform.Find("OutfitLoadingIndicator").Translate(Vector3.up * 0.72f);
      base.transform.Find("OutfitThumbnail").Translate(Vector3.up * 0.72f);
    }

    /// <summary>
    /// Undoes the head shift that EquipAnimatedItem applied for this item: each non-per-frame Head
    /// effect is translated by its negated vector. For example, an effect of (0, 0.1, 0) that
    /// lifted the head on equip now moves it back by 0.1 and takes 0.1 off storeNeckPos. Items
    /// without an entry in transformEffects do nothing.
    /// </summary>
    protected override void RemoveConcreteEquippedItem(EquippedItem eqItem)
    {
      if (transformEffects.ContainsKey(eqItem.bi))
      {
        foreach (KeyValuePair<GameObject, ItemDraft.TransformEffect> item in transformEffects[eqItem.bi])
        {
          // Per-frame effects are never applied once at equip time, so there is nothing to reverse
          // here.
          if (item.Value.applyEveryFrame)
          {
            continue;
          }
          Vector3 d = -item.Value.translate;
          ItemDraft.TransformEffect value = item.Value;
          ItemType fieldType = value.fieldType;
          if (fieldType != ItemType.Head)
          {
            continue;
          }
          neckJoint.Find("J_Head/Head").Translate(d, Space.Self);
          storeNeckPos += d;
        }
      }
    }

    /// <summary>
    /// Exact string comparison: only these two part names count as the main torso part, and every
    /// other name returns false.
    /// </summary>
    protected override bool IsTorsoMainPartName(string name)
    {
      return name == "92241" || name == "11391";
    }

    /// <summary>
    /// Throws InvalidCastException unless fromAvatar is a MinidollAvatar. The neck and shoulder
    /// poses it copies are what the neck, cape and hand attachment code later reads, so it can
    /// stand in for recording them with recordTransforms.
    /// </summary>
    public override void CopyJointInfo(Avatar fromAvatar)
    {
      MinidollAvatar minidollAvatar = (MinidollAvatar)fromAvatar;
      storeNeckPos = minidollAvatar.storeNeckPos;
      storeNeckRot = minidollAvatar.storeNeckRot;
      storeShoulderLEPos = minidollAvatar.storeShoulderLEPos;
      storeShoulderRIPos = minidollAvatar.storeShoulderRIPos;
      storeShoulderLERot = minidollAvatar.storeShoulderLERot;
      storeShoulderRIRot = minidollAvatar.storeShoulderRIRot;
    }

    /// <summary>
    /// Writes CurrentSkinMat into the LXFML part material arrays, not into any renderer. Head
    /// changes slot 0 of its first part, and Torso changes slot 0 of every part. Legs changes slots
    /// 0 and 2, but only on parts with more than two materials. HeadAccessory changes the slot
    /// given by SkinColorChange, and other types are left as they are.
    /// </summary>
    protected override void ChangeLxfmlItemSkinColor(BaseItem bi)
    {
      switch (bi.draft.itemType)
      {
        case ItemType.Head:
          bi.bricks[0].parts[0].lxfmlPart.materials[0] = CurrentSkinMat;
          break;
        case ItemType.Torso:
          {
            foreach (ItemPart part in bi.bricks[0].parts)
            {
              part.lxfmlPart.materials[0] = CurrentSkinMat;
            }
            break;
          }
        case ItemType.Legs:
          {
            foreach (ItemPart part2 in bi.bricks[0].parts)
            {
              if (part2.lxfmlPart.materials.Length > 2)
              {
                part2.lxfmlPart.materials[0] = CurrentSkinMat;
                part2.lxfmlPart.materials[2] = CurrentSkinMat;
              }
            }
            break;
          }
        case ItemType.HeadAccessory:
          {
            KeyValuePair<int, string>? skinColorChange = bi.draft.SkinColorChange;
            if (skinColorChange.HasValue)
            {
              KeyValuePair<int, string> valueOrDefault = bi.draft.SkinColorChange.GetValueOrDefault();
              // The key is 1-based: a key of 3 writes materials[2].
              bi.bricks[0].parts[0].lxfmlPart.materials[valueOrDefault.Key - 1] = CurrentSkinMat;
            }
            break;
          }
      }
    }

    /// <summary>
    /// Uses the design id of the first Head item to pick the "Head_" node, then puts the texture on
    /// its Decoration_1 renderer. The head node and Decoration_1 must exist, since only the
    /// renderer is checked.
    /// </summary>
    public override void SetFaceDecoration(Texture2D tex2D)
    {
      BaseItem firstItemForItemType = GetFirstItemForItemType(ItemType.Head);
      Transform transform = _animHeadParent.Find("Head_" + firstItemForItemType.bricks[0].designId);
      Transform transform2 = transform.Find("Decoration_1");
      MeshRenderer component = transform2.GetComponent<MeshRenderer>();
      if ((bool)component)
      {
        // Renderer.material gives a per-renderer instance, so the texture change does not reach
        // other renderers sharing the material.
        Material material = component.material;
        material.SetTexture("_MainTex", tex2D);
        component.material = material;
      }
      else
      {
        LEGOLogger.LogError<UnityException>("Couldn't get head mesh renderer -> {0}", _animHeadParent.gameObject.name);
      }
    }

    /// <summary>
    /// Attaches one item to the rig animGO according to its item type. Any head transform effects
    /// are applied first, and translate offsets are added afterwards. If animGO is null or
    /// destroyed, nothing is attached, but TriggerItemEffect still runs, with a null item.
    /// </summary>
    public override void EquipAnimatedItem(BaseItem item, GameObject animGO, bool addMiscComponents = true)
    {
      ItemType itemType = item.draft.itemType;
      EquippedItem equippedItem = null;
      // Set before any branch runs, so the Torso and Legs blits below tint their decorations with
      // the current skin color.
      Avatar.BlitColorMat.SetColor("_BaseColor", skinMat.color);
      if ((bool)animGO)
      {
        // Expects transformEffects to hold an entry for this item whenever TransformEffects() is
        // true, because the indexer throws on a missing key.
        if (item.draft.customItemSettings.TransformEffects())
        {
          foreach (KeyValuePair<GameObject, ItemDraft.TransformEffect> item2 in transformEffects[item])
          {
            if (!item2.Value.applyEveryFrame && item2.Value.fieldType == ItemType.Head)
            {
              Vector3 translate = item2.Value.translate;
              neckJoint.Find("J_Head/Head").Translate(translate, Space.Self);
              storeNeckPos += translate;
            }
          }
        }
        switch (itemType)
        {
          case ItemType.Cape:
            // A cape attach that is still running is stopped, so only the latest cape coroutine
            // finishes. This branch leaves equippedItem null because the coroutine applies the
            // offsets itself.
            if (equipCapeItemCo != null)
            {
              StopCoroutine(equipCapeItemCo);
              equipCapeItemCo = null;
            }
            equipCapeItemCo = StartCoroutine(EquipCapeItemCo(item, animGO, addMiscComponents));
            break;
          case ItemType.Waist:
            LEGOLogger.LogError<UnityException>("Cannot equip 'Waist' item '{0}' on a Minidoll", item.draft.itemName);
            break;
          case ItemType.NeckAccessory:
            {
              // The item is created under TorsoLocator and then moved to the neck joint.
              Transform parent = animGO.transform.Find("Master_Cube/TorsoLocator");
              equippedItem = CreateRigidEquipItem(item, parent);
              equippedItem.PopulateItem();
              Vector3 vector = neckJoint.position;
              Quaternion rotation = neckJoint.rotation;
              // Setting Transform.parent keeps the child's world pose. Placing the neck at its
              // recorded pose first gives the item the local offset it would have in the base
              // pose, whatever pose the rig is in now. The joint is put back straight after.
              neckJoint.position = animGO.transform.TransformPoint(storeNeckPos);
              neckJoint.rotation = animGO.transform.rotation * storeNeckRot;
              equippedItem.transform.parent = neckJoint;
              neckJoint.position = vector;
              neckJoint.rotation = rotation;
              break;
            }
          case ItemType.HeadAccessory_2:
            {
              // Needs the HeadAccessory to be equipped already, because this item is parented to
              // that accessory's equipped transform. PopulateNewAnimationRig equips HeadAccessory
              // first for this reason.
              BaseItem firstItemForItemType = GetFirstItemForItemType(ItemType.HeadAccessory);
              EquippedItem equippedItem2 = GetEquippedItem(animGO, firstItemForItemType);
              if ((bool)equippedItem2)
              {
                equippedItem = CreateRigidEquipItem(item, equippedItem2.transform);
                equippedItem.PopulateRigidItem();
              }
              else
              {
                LEGOLogger.LogWarning("Couldn't find head accessory Transform. This should not happen, cannot equip HeadAccessory_2 item");
              }
              break;
            }
          case ItemType.HeadAccessory:
            {
              BaseItem firstItemForItemType2 = GetFirstItemForItemType(ItemType.Head);
              // The parent is the "Head_" node for the current Head item's design id; for example,
              // design id 1234 resolves to "Head_1234".
              Transform parentT = _animHeadParent.Find("Head_" + firstItemForItemType2.bricks[0].designId);
              equippedItem = CreateRigidEquipItem(item, parentT);
              equippedItem.PopulateRigidItem();
              break;
            }
          case ItemType.Head:
            {
              string designId = item.bricks[0].designId.ToString();
              Transform transform = _animHeadParent.Find("Head_" + designId);
              Transform transform2 = transform.Find("Decoration_1");
              // The chosen head's Decoration_1 object becomes the equipped item.
              equippedItem = DestroyAndAddEquippedItem(transform2.gameObject, item);
              // Hides every head variant and its decoration and removes their facial animation
              // players. Only the chosen head and decoration are shown again below. Disabling a
              // MeshRenderer leaves child objects such as head accessories visible.
              foreach (Transform item3 in _animHeadParent)
              {
                if (item3.gameObject.name.StartsWith("Head_"))
                {
                  item3.GetComponent<MeshRenderer>().enabled = false;
                  Transform transform3 = item3.Find("Decoration_1");
                  RemoveFacialAnimationPlayer(transform3);
                  transform3.GetComponent<MeshRenderer>().enabled = false;
                }
              }
              // A fresh copy of skinMat gets fixed specular, emission and glossiness, so the head
              // does not change the shared skin material.
              Material material = new Material(skinMat);
              material.SetColor("_SpecColor", new Color(0.12529f, 0.12529f, 0.12529f, 1f));
              material.SetColor("_EmissionColor", new Color(0.062f, 0.062f, 0.062f, 1f));
              material.SetFloat("_Glossiness", 0.45f);
              transform.GetComponent<MeshRenderer>().enabled = true;
              transform.GetComponent<MeshRenderer>().material = material;
              transform2.GetComponent<MeshRenderer>().enabled = true;
              // The face player is added only when addMiscComponents is true. Its face material
              // gets the same three shading values as the head.
              if (addMiscComponents)
              {
                FacialExpressionPlayer = transform2.gameObject.AddComponent<FaceDecoPlayer>();
                FacialExpressionPlayer.Init();
                FacialExpressionPlayer.SetFacialExpression((FaceItemDraft)equippedItem.bi.draft);
                Material material2 = FacialExpressionPlayer.SetupFaceMaterial(0.125f);
                material2.SetColor("_SpecColor", new Color(0.12529f, 0.12529f, 0.12529f, 1f));
                material2.SetColor("_EmissionColor", new Color(0.062f, 0.062f, 0.062f, 1f));
                material2.SetFloat("_Glossiness", 0.45f);
              }
              break;
            }
          case ItemType.Torso:
            {
              Transform parentT2 = null;
              // Every "Torso" variant is deactivated, and FindSkinnedGeometryID then returns the
              // one named "Torso_" plus the first part's design id through parentT2, which is
              // switched back on.
              foreach (Transform item4 in bodyMeshGroupT)
              {
                if (item4.gameObject.name.StartsWith("Torso"))
                {
                  item4.gameObject.SetActive(value: false);
                }
              }
              string skinnedGeometryID = FindSkinnedGeometryID(bodyMeshGroupT, "Torso_" + item.draft.lxfml.bricks[0].parts[0].designId, ref parentT2);
              parentT2.gameObject.SetActive(value: true);
              Lxfml.Brick.Part lxfmlPartForID = item.GetLxfmlPartForID(skinnedGeometryID);
              equippedItem = DestroyAndAddEquippedItem(parentT2.gameObject, item);
              // The torso texture is the matching part's first decoration, blitted with the skin
              // color set above and shown on a white-tinted copy of skinMat.
              Texture2D texture2D = ((DecorationAsset)item.draft.GetBundleAssetWithID(lxfmlPartForID.decorations[0].ToString())).Decoration;
              Material material3 = new Material(skinMat);
              material3.mainTexture = Utils.BlitTextureWithColor(texture2D, Avatar.BlitColorMat);
              material3.color = Color.white;
              parentT2.GetComponent<SkinnedMeshRenderer>().material = material3;
              // The hand texture comes from part "92245"'s first decoration or, failing that, part
              // "92244"'s. With neither, the arms use plain skinMat.
              Lxfml.Brick.Part partForID = item.GetLxfmlPartForID("92245");
              Lxfml.Brick.Part partForID2 = item.GetLxfmlPartForID("92244");
              texture2D = null;
              if (partForID.decorations != null)
              {
                texture2D = ((DecorationAsset)item.draft.GetBundleAssetWithID(partForID.decorations[0].ToString())).Decoration;
              }
              else if (partForID2.decorations != null)
              {
                texture2D = ((DecorationAsset)item.draft.GetBundleAssetWithID(partForID2.decorations[0].ToString())).Decoration;
              }
              if ((bool)texture2D)
              {
                Material material4 = new Material(skinMat);
                material4.mainTexture = Utils.BlitTextureWithColor(texture2D, Avatar.BlitColorMat);
                material4.color = Color.white;
                animHandsTransform.GetComponent<SkinnedMeshRenderer>().material = material4;
              }
              else
              {
                animHandsTransform.GetComponent<SkinnedMeshRenderer>().material = skinMat;
              }
              break;
            }
          // A base connection ID of 1 picks the left arm, and any other ID picks the right. The
          // shoulder is moved to its recorded pose and the wrist to the shoulder's
          // WristDeltaLocator. The item is placed and parented to the wrist, and both joints are
          // then restored, so the item's offset matches the base pose.
          case ItemType.HandAccessory:
            {
              Vector3 vector2 = animGO.transform.TransformPoint(storeShoulderLEPos);
              Quaternion rotation3 = animGO.transform.rotation * storeShoulderLERot;
              Vector3 vector3 = animGO.transform.TransformPoint(storeShoulderRIPos);
              Quaternion rotation4 = animGO.transform.rotation * storeShoulderRIRot;
              Transform transform4 = animCenterSpineJoint.transform.Find("J_Clav_LE/J_Shoulder_LE");
              Transform transform5 = transform4.transform.Find("J_Elbow_LE/J_Wrist_LE");
              Transform transform6 = animCenterSpineJoint.transform.Find("J_Clav_RI/J_Shoulder_RI");
              Transform transform7 = transform6.transform.Find("J_Elbow_RI/J_Wrist_RI");
              Transform transform8 = (item.baseConnection.ID == 1) ? transform4 : transform6;
              Transform transform9 = (item.baseConnection.ID == 1) ? transform5 : transform7;
              Vector3 position = (item.baseConnection.ID == 1) ? vector2 : vector3;
              Quaternion rotation5 = (item.baseConnection.ID == 1) ? rotation3 : rotation4;
              Transform transform10 = transform8.Find("WristDeltaLocator");
              Vector3 position2 = transform8.position;
              Quaternion rotation6 = transform8.rotation;
              Vector3 position3 = transform9.position;
              Quaternion rotation7 = transform9.rotation;
              transform8.position = position;
              transform8.rotation = rotation5;
              transform9.position = transform10.transform.position;
              transform9.rotation = transform10.transform.rotation;
              equippedItem = CreateRigidEquipItem(item, null);
              equippedItem.PopulateRigidItem();
              // Position comes from the shoulder and rotation from the arms mesh, with unit scale.
              // MultiplyPoint3x4 carries the item's authored local position into that frame.
              Matrix4x4 matrix4x = Matrix4x4.TRS(transform8.position, animHandsTransform.rotation, Vector3.one);
              equippedItem.transform.position = matrix4x.MultiplyPoint3x4(item.transform.localPosition);
              equippedItem.transform.rotation = animHandsTransform.rotation * item.transform.localRotation;
              equippedItem.transform.parent = transform9;
              transform8.position = position2;
              transform8.rotation = rotation6;
              transform9.position = position3;
              transform9.rotation = rotation7;
              break;
            }
          case ItemType.Legs:
            {
              string designId2 = item.bricks[0].designId.ToString();
              // The leg variant is the child of Legs_GEO_GRP named exactly by the design id.
              Transform transform11 = animGO.transform.Find("Geo_GRP/Legs_GEO_GRP");
              Transform transform12 = transform11.Find(designId2);
              equippedItem = DestroyAndAddEquippedItem(transform12.gameObject, item);
              transform12.gameObject.SetActive(value: true);
              // A variant with more than one child is split into Top and Bot meshes. The top uses
              // a clone of material slot 1, and decoration 0 if it is non-zero. The bottom uses
              // decoration 0 if the top had one, otherwise decoration 1, and is blitted with the
              // skin color only when the texture has alpha.
              if (transform12.childCount > 1)
              {
                Transform parentT3 = null;
                Lxfml.Brick.Part lxfmlPartForID2 = item.GetLxfmlPartForID(FindSkinnedGeometryID(transform12, "Top", ref parentT3));
                Texture2D texture2D2 = null;
                Material material5 = AssetCache.GetClonedMaterial(lxfmlPartForID2.materials[1]);
                if (lxfmlPartForID2.decorations != null && lxfmlPartForID2.decorations.Length > 0 && lxfmlPartForID2.decorations[0] != 0)
                {
                  texture2D2 = ((DecorationAsset)item.draft.GetBundleAssetWithID(lxfmlPartForID2.decorations[0].ToString())).Decoration;
                  Avatar.BlitDecoMat.SetTexture("_DecoTexture", texture2D2);
                  material5.mainTexture = texture2D2;
                  material5.color = Color.white;
                }
                parentT3.GetComponent<SkinnedMeshRenderer>().material = material5;
                Transform parentT4 = null;
                FindSkinnedGeometryID(transform12, "Bot", ref parentT4);
                if (!texture2D2)
                {
                  texture2D2 = ((DecorationAsset)item.draft.GetBundleAssetWithID(lxfmlPartForID2.decorations[1].ToString())).Decoration;
                }
                Material material6 = new Material(skinMat);
                if (texture2D2.HasAlpha())
                {
                  material6.mainTexture = Utils.BlitTextureWithColor(texture2D2, Avatar.BlitColorMat);
                }
                else
                {
                  material6.mainTexture = texture2D2;
                }
                material6.color = Color.white;
                parentT4.GetComponent<SkinnedMeshRenderer>().material = material6;
              }
              else
              {
                // A single-mesh variant is looked up by its child's name. It gets a decoration
                // material when the part has decorations and its plain slot-0 material otherwise,
                // both assigned as shared materials.
                GameObject gameObject = transform12.GetChild(0).gameObject;
                Lxfml.Brick.Part lxfmlPartForID3 = item.GetLxfmlPartForID(gameObject.name);
                SkinnedMeshRenderer component = gameObject.GetComponent<SkinnedMeshRenderer>();
                if (lxfmlPartForID3.decorations != null)
                {
                  Texture2D texture2D3 = ((DecorationAsset)item.draft.GetBundleAssetWithID(lxfmlPartForID3.decorations[0].ToString())).Decoration;
                  component.sharedMaterial = EquippedItem.SetupDecorationMaterial(texture2D3, -1f);
                }
                else
                {
                  component.sharedMaterial = AssetCache.GetResourceEntity<Material>(lxfmlPartForID3.materials[0].ToString());
                }
              }
              // Runs after the chosen variant is activated, so every other leg variant ends up
              // inactive.
              foreach (Transform item5 in transform11)
              {
                if (item5 != transform12)
                {
                  item5.gameObject.SetActive(value: false);
                }
              }
              Transform parentT5 = null;
              // The hips mesh always gets slot 0 of the part matching its geometry id, whichever
              // leg branch ran.
              Lxfml.Brick.Part lxfmlPartForID4 = item.GetLxfmlPartForID(FindSkinnedGeometryID(bodyMeshGroupT, "Hips", ref parentT5));
              parentT5.GetComponent<SkinnedMeshRenderer>().material = AssetCache.GetResourceEntity<Material>(lxfmlPartForID4.materials[0].ToString());
              break;
            }
          default:
            LEGOLogger.LogWarning("Equipping item type '{0}' on a Minidoll is not supported", itemType.ToString());
            break;
        }
        // Offsets from transform effects are skipped for heads, whose effects were already applied
        // to the head mesh above. The Waist, default, Cape and missing-HeadAccessory paths leave
        // equippedItem null, and then no offset applies.
        if (equippedItem != null)
        {
          foreach (KeyValuePair<BaseItem, Dictionary<GameObject, ItemDraft.TransformEffect>> transformEffect in transformEffects)
          {
            if (itemType != ItemType.Head && transformEffect.Value.ContainsKey(equippedItem.bi.baseConnection.gameObject))
            {
              // The offset is applied in the item's local space and added once for every effect
              // dictionary keyed by the item's base connection object.
              equippedItem.transform.Translate(transformEffect.Value[equippedItem.bi.baseConnection.gameObject].translate, Space.Self);
            }
          }
        }
      }
      TriggerItemEffect(equippedItem);
    }

    /// <summary>
    /// Attaches a cape to the torso locator, applies its material and decoration, and wires in the
    /// rig's cloth colliders when addMiscComponents is set. Cloth stays disabled while the cape is
    /// moved to the neck joint, using the same recorded-pose method as neck accessories, and while
    /// offsets are applied. It is enabled one frame later, so simulation starts from the final
    /// placement.
    /// </summary>
    private IEnumerator EquipCapeItemCo(BaseItem item, GameObject animGO, bool addMiscComponents)
    {
      Transform torsoLocator = animGO.transform.Find("Master_Cube/TorsoLocator");
      EquippedItem newItem = CreateRigidEquipItem(item, torsoLocator);
      newItem.PopulateCustomItem();
      Material capeMat = AssetCache.GetClonedMaterial(item.bricks[0].parts[0].lxfmlPart.materials[0]);
      int[] decos = item.bricks[0].parts[0].lxfmlPart.decorations;
      if (decos != null)
      {
        Texture2D value = ((DecorationAsset)item.draft.GetBundleAssetWithID(decos[0].ToString())).Decoration;
        capeMat.mainTexture = value;
        capeMat.color = Color.white;
      }
      newItem.GetComponentInChildren<Renderer>().material = capeMat;
      Cloth capeCloth = newItem.GetComponentInChildren<Cloth>();
      if (addMiscComponents)
      {
        capeCloth.capsuleColliders = clothCapsuleColliders;
        capeCloth.sphereColliders = clothSphereColliderPairs;
      }
      capeCloth.enabled = false;
      // Two frames pass before the cape is reparented.
      yield return null;
      yield return null;
      Vector3 neckTStorePos = neckJoint.position;
      Quaternion neckRStoreRot = neckJoint.rotation;
      neckJoint.position = animGO.transform.TransformPoint(storeNeckPos);
      neckJoint.rotation = animGO.transform.rotation * storeNeckRot;
      newItem.transform.parent = neckJoint;
      neckJoint.position = neckTStorePos;
      neckJoint.rotation = neckRStoreRot;
      // Unlike EquipAnimatedItem, this path has no Head check, so every matching offset is added.
      foreach (KeyValuePair<BaseItem, Dictionary<GameObject, ItemDraft.TransformEffect>> transformEffect in transformEffects)
      {
        if (transformEffect.Value.ContainsKey(newItem.bi.baseConnection.gameObject))
        {
          newItem.transform.Translate(transformEffect.Value[newItem.bi.baseConnection.gameObject].translate, Space.Self);
        }
      }
      yield return null;
      capeCloth.enabled = true;
    }

    /// <summary>
    /// Moves the rig 1.8 units down along its own local up axis.
    /// </summary>
    protected override void OffsetRig(GameObject animGO)
    {
      animGO.transform.Translate(Vector3.down * 1.8f);
    }

    /// <summary>
    /// Binds the rig's joints, sets up cloth colliders and recorded poses if asked to, and then
    /// equips the current outfit. The order is HeadAccessory, HeadAccessory_2, Head, Torso, Cape,
    /// NeckAccessory, HandAccessory, Legs. HeadAccessory_2 depends on HeadAccessory being attached
    /// first.
    /// </summary>
    protected override void PopulateNewAnimationRig(GameObject animGO, bool addMiscComponents = true, bool recordTransforms = true, GameObject basePrefab = null)
    {
      // Without a separate base prefab, the poses are recorded from animGO itself.
      if (basePrefab == null)
      {
        basePrefab = animGO;
      }
      animCenterSpineJoint = animGO.transform.Find("Master_Cube/J_Root/J_Spine1/J_Spine2/J_Spine3/J_Spine4/J_Spine5/");
      bodyMeshGroupT = animGO.transform.Find("Geo_GRP/BodyMeshGRP");
      neckJoint = animCenterSpineJoint.Find("J_Neck");
      _animHeadParent = animCenterSpineJoint.transform.Find("J_Neck/J_Head/Head");
      // The skin material is loaded by the string form of CurrentSkinMat before any equip call
      // copies it.
      skinMat = AssetCache.GetResourceEntity<Material>(CurrentSkinMat.ToString());
      // Only the first "Arms" child is used; if there is none, animHandsTransform keeps whatever
      // it held before.
      foreach (Transform item3 in bodyMeshGroupT)
      {
        if (item3.gameObject.name.StartsWith("Arms"))
        {
          animHandsTransform = item3;
          break;
        }
      }
      if (addMiscComponents)
      {
        // One capsule collider on the spine and six sphere pairs, which the cape's Cloth uses as
        // capsules. The pairs run shoulder to elbow and elbow to wrist on each arm, and hip to
        // ball on each leg.
        clothCapsuleColliders = new CapsuleCollider[1]
        {
          animCenterSpineJoint.Find("ClothCollider").GetComponent<CapsuleCollider>()
        };
        Transform transform = animCenterSpineJoint.Find("J_Clav_LE/J_Shoulder_LE");
        Transform transform2 = animCenterSpineJoint.Find("J_Clav_RI/J_Shoulder_RI");
        Transform transform3 = transform.Find("J_Elbow_LE");
        Transform transform4 = transform2.Find("J_Elbow_RI");
        Transform transform5 = transform3.Find("J_Wrist_LE");
        Transform transform6 = transform4.Find("J_Wrist_RI");
        Transform transform7 = animGO.transform.Find("Master_Cube/J_Root/J_HipTweak/J_HipTweakParent");
        Transform transform8 = transform7.Find("J_Hip_LE");
        Transform transform9 = transform7.Find("J_Hip_RI");
        Transform transform10 = transform8.Find("J_Knee_LE/J_Ankle_LE/J_Ball_LE");
        Transform transform11 = transform9.Find("J_Knee_RI/J_Ankle_RI/J_Ball_RI");
        clothSphereColliderPairs = new ClothSphereColliderPair[6]
        {
          new ClothSphereColliderPair(transform.Find("LeftShoulderClothCollider").GetComponent<SphereCollider>(), transform3.Find("LeftElbowClothCollider").GetComponent<SphereCollider>()),
          new ClothSphereColliderPair(transform3.Find("LeftElbowClothCollider").GetComponent<SphereCollider>(), transform5.Find("LeftWristClothCollider").GetComponent<SphereCollider>()),
          new ClothSphereColliderPair(transform2.Find("RightShoulderClothCollider").GetComponent<SphereCollider>(), transform4.Find("RightElbowClothCollider").GetComponent<SphereCollider>()),
          new ClothSphereColliderPair(transform4.Find("RightElbowClothCollider").GetComponent<SphereCollider>(), transform6.Find("RightWristClothCollider").GetComponent<SphereCollider>()),
          new ClothSphereColliderPair(transform8.Find("LeftHipClothCollider").GetComponent<SphereCollider>(), transform10.Find("LeftLegClothCollider").GetComponent<SphereCollider>()),
          new ClothSphereColliderPair(transform9.Find("RightHipClothCollider").GetComponent<SphereCollider>(), transform11.Find("RightLegClothCollider").GetComponent<SphereCollider>())
        };
      }
      // Positions are stored in basePrefab's local space, and rotations as Inverse(basePrefab
      // rotation) times the joint rotation. EquipAnimatedItem reverses this with TransformPoint
      // and rotation multiplication. For example, a neck 1 unit above an unrotated base maps to 1
      // unit above any rig.
      if (recordTransforms)
      {
        Transform transform12 = basePrefab.transform.Find("Master_Cube/J_Root/J_Spine1/J_Spine2/J_Spine3/J_Spine4/J_Spine5/");
        Transform transform13 = transform12.Find("J_Neck");
        Transform transform14 = transform12.transform.Find("J_Clav_LE/J_Shoulder_LE");
        Transform transform15 = transform12.transform.Find("J_Clav_RI/J_Shoulder_RI");
        storeShoulderLEPos = basePrefab.transform.InverseTransformPoint(transform14.position);
        storeShoulderLERot = Quaternion.Inverse(basePrefab.transform.rotation) * transform14.rotation;
        storeShoulderRIPos = basePrefab.transform.InverseTransformPoint(transform15.position);
        storeShoulderRIRot = Quaternion.Inverse(basePrefab.transform.rotation) * transform15.rotation;
        storeNeckPos = basePrefab.transform.InverseTransformPoint(transform13.position);
        storeNeckRot = Quaternion.Inverse(basePrefab.transform.rotation) * transform13.rotation;
      }
      BaseItem firstItemForItemType = GetFirstItemForItemType(ItemType.HeadAccessory);
      EquipAnimatedItem(firstItemForItemType, animGO, addMiscComponents);
      List<BaseItem> itemsForItemType = GetItemsForItemType(ItemType.HeadAccessory_2);
      using (List<BaseItem>.Enumerator enumerator6 = itemsForItemType.GetEnumerator())
      {
        while (enumerator6.MoveNext())
        {
          BaseItem current4 = enumerator6.Current;
          EquipAnimatedItem(current4, animGO, addMiscComponents);
        }
      }
      BaseItem firstItemForItemType2 = GetFirstItemForItemType(ItemType.Head);
      EquipAnimatedItem(firstItemForItemType2, animGO, addMiscComponents);
      BaseItem firstItemForItemType3 = GetFirstItemForItemType(ItemType.Torso);
      EquipAnimatedItem(firstItemForItemType3, animGO, addMiscComponents);
      BaseItem firstItemForItemType4 = GetFirstItemForItemType(ItemType.Cape);
      // Cape is the only single-item type checked for existence before equipping; the other
      // first-item lookups are passed on as returned.
      if ((bool)firstItemForItemType4)
      {
        EquipAnimatedItem(firstItemForItemType4, animGO, addMiscComponents);
      }
      List<BaseItem> itemsForItemType2 = GetItemsForItemType(ItemType.NeckAccessory);
      using (List<BaseItem>.Enumerator enumerator7 = itemsForItemType2.GetEnumerator())
      {
        while (enumerator7.MoveNext())
        {
          BaseItem current5 = enumerator7.Current;
          EquipAnimatedItem(current5, animGO, addMiscComponents);
        }
      }
      List<BaseItem> itemsForItemType3 = GetItemsForItemType(ItemType.HandAccessory);
      foreach (BaseItem item in itemsForItemType3)
      {
        EquipAnimatedItem(item, animGO, addMiscComponents);
      }
      BaseItem firstItemForItemType5 = GetFirstItemForItemType(ItemType.Legs);
      EquipAnimatedItem(firstItemForItemType5, animGO, addMiscComponents);
      if (addMiscComponents)
      {
        // An existing animation player on the rig is reused, otherwise one is added, and it is
        // given the spine joint.
        MinidollSkinnedAnimPlayer component = animGO.GetComponent<MinidollSkinnedAnimPlayer>();
        if (component != null)
        {
          SkinnedAnimationPlayer = component;
        }
        else
        {
          SkinnedAnimationPlayer = animGO.AddComponent<MinidollSkinnedAnimPlayer>();
        }
        SkinnedAnimationPlayer.SetSpineJointT = animCenterSpineJoint;
      }
      // Every skinned renderer under the rig, including those equipped above, recalculates its
      // bounds even while off screen.
      SkinnedMeshRenderer[] componentsInChildren = animGO.GetComponentsInChildren<SkinnedMeshRenderer>();
      foreach (SkinnedMeshRenderer skinnedMeshRenderer in componentsInChildren)
      {
        skinnedMeshRenderer.updateWhenOffscreen = true;
      }
    }

    /// <summary>
    /// Loads the plain Minidoll pose prefab and the one whose name adds the suffix, both under the
    /// app's folder. With an empty suffix both loads use the same path. Returns true only when both
    /// load.
    /// </summary>
    protected override bool LoadAnimatedAvatarPrefab(out GameObject vanilaPrefab, out GameObject requestedPrefab, string suffix = "")
    {
      vanilaPrefab = AssetCache.GetLazyLoadResourceEntity<GameObject>(AvatarBuilder.Instance.AppName + "/AvatarPosePrefabs/Minidoll");
      requestedPrefab = AssetCache.GetLazyLoadResourceEntity<GameObject>(AvatarBuilder.Instance.AppName + "/AvatarPosePrefabs/Minidoll" + suffix);
      return (bool)vanilaPrefab && (bool)requestedPrefab;
    }
  }
}
