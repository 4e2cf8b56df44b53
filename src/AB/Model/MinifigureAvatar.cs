/*
 * Builds and dresses an animated minifigure rig. PopulateNewAnimationRig finds the rig's joint
 * transforms by fixed hierarchy paths and can add cloth colliders. It can also record a rest pose
 * for key joints relative to a base prefab, then calls EquipAnimatedItem for each item type in a
 * fixed order. EquipAnimatedItem attaches each item by its type: head, torso and legs replace mesh
 * objects, and other types parent a rigid item to a joint, some while the joints are briefly
 * snapped to the recorded rest pose and then restored. Transform effects in the inherited
 * transformEffects map shift the neck or spine01 on equip and shift them back on removal, with the
 * stored positions kept in step. Capes are attached by a coroutine over several frames, and
 * LateUpdate reapplies per-frame rotations to hand accessories.
 */
namespace LEGO.AB.Model
{
	using UnityEngine;
	using System.Collections;
	using System.Collections.Generic;
	using LEGO.Base;
	using LEGO.Base.Assets;
	using static LEGO.AB.Lxfml;
	
	public class MinifigureAvatar : Avatar
	{
		#region private fields
		
		// default pose data
		private Vector3 storeNeckPos;
		private Vector3 storeSpine1Pos;
		private Quaternion storeNeckRot;
		/// <summary>
		/// The ...T values are positions in the base prefab's local space and rotations relative to
		/// its root rotation; equip code turns them back into world values against animGO to pose
		/// joints as at rest.
		/// </summary>
		private Vector3 storeSpine1TPos;
		private Quaternion storeSpine1TRot;
		private Vector3 storeSpine5TPos;
		private Quaternion storeSpine5TRot;
		private Vector3 storeHipTPos;
		private Quaternion storeHipTRot;
		private Vector3 storeDetachTorsoTPos;
		private Quaternion storeDetachTorsoTRot;
		
		/// <summary>
		/// Joint references cached by PopulateNewAnimationRig; every equip path reads them, so that
		/// method must have run on the current rig first.
		/// </summary>
		private Transform hipT;
		private Transform spine1T;
		private Transform spine5T;
		private Transform spine6T;
		private Transform meshesT;
		private Transform neckJoint;
		private Transform headT;
		private Transform detachTorsoT;
		private Transform leftArmT;
		private Transform rightArmT;
		private Transform leftForeArmT;
		private Transform rightForeArmT;
		private Transform leftHandT;
		private Transform rightHandT;
		
		/// <summary>
		/// Property id resolved once and shared by every instance; used to set glossiness to 0.45
		/// on head and face materials.
		/// </summary>
		private static int glossinessID = Shader.PropertyToID("_Glossiness");
		
		#endregion
		
		public MinifigureAvatar()
		{
		}
		
		#region public properties
		
		public override AvatarType AvatarType
		{
			get {
				return AvatarType.Minifigure;
			}
		}
		#endregion
		
		#region public methods
		
		/// <summary>
		/// The object is moved 0.72 units up along its own up axis before the base Awake runs.
		/// </summary>
		protected override void Awake()
		{
			transform.Translate(Vector3.up * 0.72f);
			base.Awake();
		}
		
		/// <summary>
		/// Runs each frame after animation has updated. It finds the first per-frame hand-accessory
		/// effect whose item has an EquippedItem under AnimatedGO. It rotates that item's parent by
		/// animRotate in local space, then returns, so at most one rotation is applied per frame.
		/// The rotation accumulates, so animRotate (0,0,5) turns the parent 5 more degrees every
		/// frame.
		/// </summary>
		private void LateUpdate()
		{
			if (AnimatedGO != null)
			{
				foreach (KeyValuePair<BaseItem, Dictionary<GameObject, ItemDraft.TransformEffect>> kv in transformEffects)
				{
					foreach (KeyValuePair<GameObject, ItemDraft.TransformEffect> gameObjectTransformEffectKV in kv.Value)
					{
						ItemDraft.TransformEffect te = gameObjectTransformEffectKV.Value;
						
						if (te.applyEveryFrame && te.fieldType == BaseItem.ItemType.HandAccessory)
						{
							EquippedItem[] equippedItems = AnimatedGO.GetComponentsInChildren<EquippedItem>();
							foreach (var eqitem in equippedItems)
							{
								if (eqitem.bi == kv.Key)
								{
									eqitem.transform.parent.Rotate(te.animRotate, Space.Self);
									return;
								}
							}
						}
					}
				}
			}
		
		}
		
		/// <summary>
		/// Left empty so that skin colour changes are not applied to minifigure items.
		/// </summary>
		protected override void ChangeLxfmlItemSkinColor(BaseItem bi)
		{
			// don't allow for minifig.
		}
		
		/// <summary>
		/// Only the exact name "3814" counts as the torso's main part.
		/// </summary>
		protected override bool IsTorsoMainPartName(string name)
		{
			return (name == "3814");
		}
		
		/// <summary>
		/// The cast throws if fromAvatar is not a MinifigureAvatar. Only the stored pose values are
		/// copied; the cached joint transforms stay as they are.
		/// </summary>
		public override void CopyJointInfo(Avatar fromAvatar)
		{
			MinifigureAvatar fromFigure = (MinifigureAvatar)fromAvatar;
			
			storeNeckPos = fromFigure.storeNeckPos;
			storeSpine1Pos = fromFigure.storeSpine1Pos;
			storeNeckRot = fromFigure.storeNeckRot;
			storeSpine1TPos = fromFigure.storeSpine1TPos;
			storeSpine1TRot = fromFigure.storeSpine1TRot;
			storeSpine5TPos = fromFigure.storeSpine5TPos;
			storeSpine5TRot = fromFigure.storeSpine5TRot;
			storeHipTPos = fromFigure.storeHipTPos;
			storeHipTRot = fromFigure.storeHipTRot;
			storeDetachTorsoTPos = fromFigure.storeDetachTorsoTPos;
			storeDetachTorsoTRot = fromFigure.storeDetachTorsoTRot;
			
		}
		
		/// <summary>
		/// Undoes the fixed translations applied by EquipAnimatedItem by translating by the negated
		/// amount, so equip (0,0.1,0) is undone by (0,-0.1,0). The stored neck or spine01 position
		/// moves by the same amount so later rest-pose snapping stays consistent. Per-frame effects
		/// and other field types are ignored.
		/// </summary>
		protected override void RemoveConcreteEquippedItem(EquippedItem eqItem)
		{
			if (transformEffects.ContainsKey(eqItem.bi))
			{
				foreach (KeyValuePair<GameObject, ItemDraft.TransformEffect> kv in transformEffects[eqItem.bi])
				{
					if (kv.Value.applyEveryFrame == false)
					{
						Vector3 newPos = -kv.Value.translate;
						
						switch (kv.Value.fieldType)
						{
							
							case BaseItem.ItemType.Head:
							// This path resolves to the same transform cached as neckJoint.
							spine6T.Find("spine07/neck").Translate(newPos, Space.Self);
							storeNeckPos += newPos;
							break;
						
							case BaseItem.ItemType.Torso:
							spine1T.Translate(newPos, Space.Self);
							storeSpine1Pos += newPos;
							break;
						
							default:
							break;
						
						}
					}
				}
			}
		}
		
		/// <summary>
		/// The head is found as the child of the head joint named after the first head item's first
		/// brick design id. Its Decoration_1 mesh gets a new decoration material using the same
		/// offset and glossiness as the face material set up in EquipAnimatedItem.
		/// </summary>
		public override void SetFaceDecoration(Texture2D tex2D)
		{
			BaseItem headBI = GetFirstItemForItemType(BaseItem.ItemType.Head);
			string headName = headBI.bricks[0].designId.ToString();
			Transform head_Transform = headT.Find(headName);
			Transform decoMeshTransform = head_Transform.Find("Decoration_1");
			MeshRenderer mr = decoMeshTransform.GetComponent<MeshRenderer>();
			if (mr != null)
			{
				Material decoMat = EquippedItem.SetupDecorationMaterial(tex2D);
				decoMat.mainTextureOffset = new Vector2(0f, 0.04f);
				decoMat.SetFloat(glossinessID, 0.45f);
				mr.material = decoMat;
			}
			else
				LEGOLogger.LogError<UnityException>("Couldn't get head mesh renderer -> {0}", head_Transform.gameObject.name);
		}
		
		/// <summary>
		/// Attaches one item to the current rig according to its type, after applying any fixed
		/// transform effects. If animGO is null nothing is attached, but TriggerItemEffect is still
		/// called with null.
		/// </summary>
		public override void EquipAnimatedItem(BaseItem item, GameObject animGO, bool addMiscComponents)
		{
			EquippedItem newEquippedItem = null;
			
			if (animGO != null)
			{
				// Reloaded on each call because the Head case copies this material.
				skinMat = AssetCache.GetResourceEntity<Material>(CurrentSkinMat.ToString());
			
				BaseItem.ItemType itemType = item.draft.itemType;
				
				// check the transform effects
				if (item.draft.customItemSettings.TransformEffects())
				{
					// Reads transformEffects[item] directly, so the item is expected to have an
					// entry whenever its settings report transform effects. Head effects move the
					// neck and torso effects move spine01, and the matching stored rest position
					// moves with them.
					foreach (KeyValuePair<GameObject, ItemDraft.TransformEffect> kv in transformEffects[item])
					{
						if (kv.Value.applyEveryFrame == false)
						{
							if (kv.Value.fieldType == BaseItem.ItemType.Head)
							{
								Vector3 newPos = kv.Value.translate;
								spine6T.Find("spine07/neck").Translate(newPos, Space.Self);
								storeNeckPos += newPos;
							}
							else if (kv.Value.fieldType == BaseItem.ItemType.Torso)
							{
								Vector3 newPos = kv.Value.translate;
								spine1T.Translate(newPos, Space.Self);
								storeSpine1Pos += newPos;
							}
						}
					}
					
				}
			
				switch (itemType)
				{
				
					case BaseItem.ItemType.Cape:
						// Any cape coroutine still running is stopped first, so only one cape
						// attachment is in progress at a time.
						if (equipCapeItemCo != null)
						{
							StopCoroutine(equipCapeItemCo);
							equipCapeItemCo = null;
						}
						equipCapeItemCo = StartCoroutine(EquipCapeItemCo(item, animGO, addMiscComponents));
						break;
					
					case BaseItem.ItemType.NeckAccessory:
						// The item is created at torso_loc. Spine01, spine05 and the neck are then
						// posed at the recorded rest pose while the item is reparented. Because
						// setting parent keeps the world transform, the item's offset from its new
						// parent is taken in the rest pose. The live joint pose is restored
						// afterwards.
						Transform torsoLocatorTran = spine1T.transform.Find("torso_loc");
						newEquippedItem = CreateRigidEquipItem(item, torsoLocatorTran);	
						newEquippedItem.PopulateRigidItem();
					
						Vector3 storePos1 = spine1T.position;
						Quaternion storeRot1 = spine1T.rotation;
					
						Vector3 storePos2 = spine5T.position;
						Quaternion storeRot2 = spine5T.rotation;
					
						Vector3 storePos3 = neckJoint.position;
						Quaternion storeRot3 = neckJoint.rotation;
					
						spine1T.position = animGO.transform.TransformPoint(storeSpine1TPos);
						spine1T.rotation = animGO.transform.rotation * storeSpine1TRot;
						spine5T.position = animGO.transform.TransformPoint(storeSpine5TPos);
						spine5T.rotation = animGO.transform.rotation * storeSpine5TRot;
						neckJoint.position = animGO.transform.TransformPoint(storeNeckPos);
						neckJoint.rotation = animGO.transform.rotation * storeNeckRot;
					
						Transform parentT = neckJoint;
						string pathToBone = item.draft.customItemSettings.customSkinnedParentPath;
						if (!string.IsNullOrEmpty(pathToBone))
						{
							// A custom path is looked up from the rig root, and the neck is kept
							// as parent when that path is not found.
							Transform pt = animGO.transform.Find(pathToBone);//useful if an object doesn't exist in your avatar
							if (pt != null)
								parentT = animGO.transform.Find(pathToBone);
						}
						newEquippedItem.transform.parent = parentT;
					
						spine1T.position = storePos1;
						spine1T.rotation = storeRot1;
						spine5T.position = storePos2;
						spine5T.rotation = storeRot2;
						neckJoint.position = storePos3;
						neckJoint.rotation = storeRot3;	
						break;
					
					case BaseItem.ItemType.Waist:
						// Only the hip and detach-torso group are posed here, and only by
						// position. The hip is moved first because that also moves its
						// descendants, and the detach-torso group is then placed absolutely.
						newEquippedItem = CreateRigidEquipItem(item, hipT.Find("hip_loc"));
						newEquippedItem.PopulateRigidItem();
					
						Vector3 storePos4 = hipT.position;
						Vector3 storePos5 = detachTorsoT.position;
					
						hipT.position = animGO.transform.TransformPoint(storeHipTPos);
					
					
						Vector3 translateOffset = Vector3.zero;
						if (newEquippedItem.bi.draft.customItemSettings.transformEffects.Count > 0)
						{
							// Only the first entry of the item's own transform effects is used as
							// the offset, in world axes.
							translateOffset = newEquippedItem.bi.draft.customItemSettings.transformEffects[0].translate;
						}
					
						// Parenting against the offset group position makes the item's local
						// offset smaller by translateOffset. Once the group is restored, the item
						// ends up translateOffset away, in the opposite direction, from where it
						// would sit without the offset.
						detachTorsoT.position = animGO.transform.TransformPoint(storeDetachTorsoTPos) + translateOffset;
						newEquippedItem.transform.parent = detachTorsoT;
					
						// The hip is restored before the detach-torso group because moving the hip
						// shifts the group; the reverse order would leave the group displaced.
						hipT.position = storePos4;
						// The detach-torso group is restored to its own saved position.
						detachTorsoT.position = storePos5;
					
					
						break;
					
				
					
					case BaseItem.ItemType.HeadAccessory_2:

						// No item is created for this type, so newEquippedItem stays null.
						LEGOLogger.LogError<UnityException>("Cannot equip 'HeadAccessory_2' item '{0}' on a Minifigure", item.draft.itemName);
						break;
					
					case BaseItem.ItemType.HeadAccessory:
						// The item is parented to head_loc first, then given the same local
						// position and angles it has under its own parent.
						newEquippedItem = CreateRigidEquipItem(item, null);	
					
						Transform neckTransform = neckJoint.Find("head/head_loc");
						newEquippedItem.transform.parent = neckTransform;
						newEquippedItem.transform.localPosition = item.gameObject.transform.localPosition;
						newEquippedItem.transform.localEulerAngles = item.gameObject.transform.localEulerAngles;
						newEquippedItem.PopulateRigidItem();
					
						break;
					
					case BaseItem.ItemType.Head:
						GameObject headGameObject = meshesT.Find("Head").gameObject;
						// A copy of the cached skin material, so the glossiness change does not
						// touch the shared asset.
						Material matForHead =  new Material(skinMat);
						matForHead.SetFloat(glossinessID, 0.45f);
						
						SkinnedMeshRenderer smrForHead = headGameObject.GetComponent<SkinnedMeshRenderer>();
						smrForHead.material = matForHead;
					
						// The normal map comes from the first part of the item's first brick.
						EquippedItem.ApplyNormalMap(smrForHead, item.bricks[0].parts[0].lxfmlPart, string.Empty);
					
						string headName = item.bricks[0].designId.ToString();
						Transform head_Transform = headT.Find(headName);
						
						// The head mesh object is named by the item's first brick design id and is
						// replaced with the new equipped item.
						newEquippedItem = DestroyAndAddEquippedItem(head_Transform.gameObject, item);
					
						// decoration
						Transform decoMeshTransform = head_Transform.Find("Decoration_1");
						// The facial expression player is replaced only when extra components are
						// wanted; otherwise the face decoration is left as it was.
						if (addMiscComponents)
						{
							RemoveFacialAnimationPlayer(decoMeshTransform);
						
							FacialExpressionPlayer = decoMeshTransform.gameObject.AddComponent<FaceDecoPlayer>();
							FacialExpressionPlayer.Init();
							FacialExpressionPlayer.SetFacialExpression((FaceItemDraft)newEquippedItem.bi.draft);
							
							Material decoMat = FacialExpressionPlayer.SetupFaceMaterial();
							decoMat.mainTextureOffset = new Vector2(0f, 0.04f);
							decoMat.SetFloat(glossinessID, 0.45f);
						}
						
						break;
					
					case BaseItem.ItemType.Torso:
						Transform torso_Transform = meshesT.Find("Torso");
						
						newEquippedItem = DestroyAndAddEquippedItem(torso_Transform.gameObject, item);
					
						// Counts how often each child name has been seen, so the nth child with a
						// name maps to the nth LXFML part with that id. For example, two children
						// named X ask for occurrences 1 and 2.
						Dictionary<string, int> repetitionDict = new Dictionary<string, int>();
					
						foreach (Transform child in torso_Transform)
						{
							string objectName = child.gameObject.name;

							if (!repetitionDict.ContainsKey(objectName))
							{
								repetitionDict[objectName] = 1;
							}
							else
							{
								repetitionDict[objectName] = repetitionDict[objectName] + 1;
							}
							
							Brick.Part lxfmlPart = item.GetLxfmlPartForID(objectName, repetitionDict[objectName]); 
							newEquippedItem.SetupSkinnedDecorationSurfaces(child.gameObject, lxfmlPart, CurrentSkinMat);
						}
					
						break;
					
					case BaseItem.ItemType.HandAccessory:
						Transform leftHandLocTran = leftHandT.Find("hand_L_loc");
						Transform rightHandLocTran = rightHandT.Find("hand_R_loc");
						
						// A base connection ID of 1 selects the left hand; any other ID selects
						// the right.
						Transform handLocTran =  item.baseConnection.ID == 1 ? leftHandLocTran : rightHandLocTran;
					
						Transform handT = item.baseConnection.ID == 1 ? leftHandT : rightHandT;
					
						Vector3 storePos = handT.position;
						Quaternion storeRot = handT.rotation;
					
						// The hand joint is moved onto its locator temporarily. The item is placed
						// at the locator plus its own local offset, and restoring the hand then
						// carries the child item along.
						handT.position = handLocTran.transform.position;
						handT.rotation = handLocTran.transform.rotation;
					
						newEquippedItem = CreateRigidEquipItem(item, null);
						newEquippedItem.PopulateRigidItem();
					
						newEquippedItem.transform.parent = handT; 
						newEquippedItem.transform.position = handLocTran.position + (handLocTran.transform.rotation * item.transform.localPosition) ;
						newEquippedItem.transform.rotation = handLocTran.rotation * item.transform.localRotation;
					
						handT.position = storePos;
						handT.rotation = storeRot;
					
					
						break;
					
					case BaseItem.ItemType.Legs:
						Transform legs_Transform = meshesT.Find("Legs");
						
						newEquippedItem = DestroyAndAddEquippedItem(legs_Transform.gameObject, item);
					
						foreach (Transform child in legs_Transform)
						{
							// Unlike the torso, each child asks for occurrence 1 of its name, so
							// repeated names all map to the same part.
							Brick.Part lxfmlPart = item.GetLxfmlPartForID(child.gameObject.name, 1); 
							newEquippedItem.SetupSkinnedDecorationSurfaces(child.gameObject, lxfmlPart, CurrentSkinMat);
						}
						
						break;
					
					default:
						LEGOLogger.LogWarning("Equipping item type '{0}' on a Minifigure is not supported", itemType.ToString());
						break;
						
					
				}
				
				// make sure any effects are applied to the custom items as well
				if (newEquippedItem != null)
				{
					// Every effect entry keyed on the item's base connection object translates the
					// item in its local space, so several entries add up. Head items skip this
					// step.
					foreach (KeyValuePair<BaseItem, Dictionary<GameObject, ItemDraft.TransformEffect>> kv in transformEffects)
					{
						if (itemType != BaseItem.ItemType.Head && kv.Value.ContainsKey(newEquippedItem.bi.baseConnection.gameObject))
						{
							newEquippedItem.transform.Translate(kv.Value[newEquippedItem.bi.baseConnection.gameObject].translate, Space.Self);
						}
					}
				}
			}
			
			TriggerItemEffect(newEquippedItem);
			
		}
		
		protected override void OffsetRig(GameObject animGO)
		{
			// The rig is moved down 2.523 units along its own down axis.
			animGO.transform.Translate(Vector3.down * 2.523f);
		}
		
		protected override void PopulateNewAnimationRig(GameObject animGO, 
		                                             bool addMiscComponents = true, 
		                                             bool recordTransforms = true, 
		                                             GameObject basePrefab = null)
		{
			if (basePrefab == null)
			{
				// Without a separate base prefab, the rest pose is recorded from the rig itself.
				basePrefab = animGO;
			}
		
			// get transforms
			hipT = animGO.transform.Find("Joint_grp/hip");
			// Each path must exist in the rig, since every lookup chains on the previous result.
			spine1T = hipT.Find("spine01");
			detachTorsoT = spine1T.Find("detatchTorso_offset_grp");
			spine5T = spine1T.Find("spine02/spine03/spine04/spine05");
			spine6T = spine5T.Find("spine06");
			meshesT = animGO.transform.Find("Meshes");
			neckJoint = spine6T.Find("spine07/neck");
			skinMat = AssetCache.GetResourceEntity<Material>(CurrentSkinMat.ToString());
			headT = neckJoint.Find("head");
			leftArmT = spine6T.Find("shoulder_L/armUp_L");
			rightArmT = spine6T.Find("shoulder_R/armUp_R");
			leftForeArmT = leftArmT.Find("arm_L");
			rightForeArmT = rightArmT.Find("arm_R");
			leftHandT = leftForeArmT.Find("wristTwist_L/wrist_L/hand_L");
			rightHandT = rightForeArmT.Find("wristTwist_R/wrist_R/hand_R");
		
			if (addMiscComponents)
			{
				// Two capsules on spine06 and four sphere pairs for cloth: upper arm to forearm
				// and forearm to hand on each side. Each forearm sphere is shared by two pairs so
				// the arm forms a chain.
				clothCapsuleColliders = new CapsuleCollider[]
				{ 
					spine6T.Find("ClothCollider1").GetComponent<CapsuleCollider>(),
					spine6T.Find("ClothCollider2").GetComponent<CapsuleCollider>()
					
				};
				clothSphereColliderPairs = new ClothSphereColliderPair[]
				{
					new ClothSphereColliderPair( leftArmT.Find("LeftArmClothCollider").GetComponent<SphereCollider>(), 
					                            leftForeArmT.Find("LeftForeArmClothCollider").GetComponent<SphereCollider>()),
					new ClothSphereColliderPair( leftForeArmT.Find("LeftForeArmClothCollider").GetComponent<SphereCollider>(), 
					                            leftHandT.Find("LeftHandClothCollider").GetComponent<SphereCollider>()),
					
					
					new ClothSphereColliderPair( rightArmT.Find("RightArmClothCollider").GetComponent<SphereCollider>(), 
					                            rightForeArmT.Find("RightForeArmClothCollider").GetComponent<SphereCollider>()),
					new ClothSphereColliderPair( rightForeArmT.Find("RightForeArmClothCollider").GetComponent<SphereCollider>(), 
					                            rightHandT.Find("RightHandClothCollider").GetComponent<SphereCollider>())
				};
			}
		
			if (recordTransforms)
			{
				// The same joint paths are read from basePrefab. Positions are stored in its local
				// space and rotations relative to its root, so they can be reapplied to any rig
				// instance.
				Transform hipTransform = basePrefab.transform.Find("Joint_grp/hip");
				Transform spine1Transform = hipTransform.Find("spine01");
				Transform detachTorsoTransform = spine1Transform.Find("detatchTorso_offset_grp");
				Transform spine5Transform = spine1Transform.Find("spine02/spine03/spine04/spine05");
				Transform neckTransform = spine5Transform.transform.Find("spine06/spine07/neck");
			
				storeNeckPos = basePrefab.transform.InverseTransformPoint(neckTransform.position);
				storeNeckRot = Quaternion.Inverse(basePrefab.transform.rotation) * neckTransform.rotation;
			
				storeSpine5TPos = basePrefab.transform.InverseTransformPoint(spine5Transform.position);
				storeSpine5TRot = Quaternion.Inverse(basePrefab.transform.rotation) * spine5Transform.rotation;
		
				storeSpine1TPos = basePrefab.transform.InverseTransformPoint(spine1Transform.transform.position);
				storeSpine1TRot = Quaternion.Inverse(basePrefab.transform.rotation) * spine1Transform.transform.rotation;	
			
				storeHipTPos = basePrefab.transform.InverseTransformPoint(hipTransform.transform.position);
				storeHipTRot = Quaternion.Inverse(basePrefab.transform.rotation) * hipTransform.transform.rotation;	

				storeDetachTorsoTPos = basePrefab.transform.InverseTransformPoint(detachTorsoTransform.transform.position);
				storeDetachTorsoTRot = Quaternion.Inverse(basePrefab.transform.rotation) * detachTorsoTransform.transform.rotation;	
			}
						
			// equip each item
			BaseItem headAccessoryItem = GetFirstItemForItemType(BaseItem.ItemType.HeadAccessory);
			// The fixed order matters. Head and torso effects shift the stored neck position
			// before neck accessories and the cape snap the neck to it. Waist and cape are
			// equipped only when present.
			EquipAnimatedItem(headAccessoryItem, animGO, addMiscComponents);
			
			BaseItem headBaseItem = GetFirstItemForItemType(BaseItem.ItemType.Head);
			EquipAnimatedItem(headBaseItem, animGO, addMiscComponents);
			
			BaseItem torsoItem = GetFirstItemForItemType(BaseItem.ItemType.Torso);
			EquipAnimatedItem(torsoItem, animGO, addMiscComponents);
		
			List<BaseItem> handItems = GetItemsForItemType(BaseItem.ItemType.HandAccessory);
			foreach (var handItem in handItems)
			{
				EquipAnimatedItem(handItem, animGO, addMiscComponents);
			}
			
			BaseItem legsItem = GetFirstItemForItemType(BaseItem.ItemType.Legs);
			EquipAnimatedItem(legsItem, animGO, addMiscComponents);
			
			BaseItem waistItem = GetFirstItemForItemType(BaseItem.ItemType.Waist);
			if (waistItem != null)
			{
				EquipAnimatedItem(waistItem, animGO, addMiscComponents);	
			}
			
			List<BaseItem> neckAccessories = GetItemsForItemType(BaseItem.ItemType.NeckAccessory);
			foreach (BaseItem naItem in neckAccessories)
			{
				EquipAnimatedItem(naItem, animGO, addMiscComponents);
			}
			
			BaseItem capeItem = GetFirstItemForItemType(BaseItem.ItemType.Cape);
			if (capeItem != null)
			{
				EquipAnimatedItem(capeItem, animGO, addMiscComponents);
			}
			
			if (addMiscComponents)
			{
				//set up the animation player - could have been added by EquipAnimatedItem()
				MinifigureSkinnedAnimPlayer animPlayer = animGO.GetComponent<MinifigureSkinnedAnimPlayer>();
				// An existing player on the rig is reused instead of adding a second one.
				if (animPlayer != null)
				{
					SkinnedAnimationPlayer = animPlayer;
				}
				else
				{
					SkinnedAnimationPlayer = animGO.AddComponent<MinifigureSkinnedAnimPlayer>();
				}
				
				SkinnedAnimationPlayer.SetSpineJointT = spine6T;
				
			}
		}
		
		protected override bool LoadAnimatedAvatarPrefab(out GameObject vanilaPrefab, out GameObject requestedPrefab, string suffix = "")
		{
			// Both prefabs come from the AppName folder. With an empty suffix both paths are the
			// same, and the result is true only when both loads succeed.
			vanilaPrefab = AssetCache.GetLazyLoadResourceEntity<GameObject>(AvatarBuilder.Instance.AppName + "/AvatarPosePrefabs/Minifigure"); 
			requestedPrefab = AssetCache.GetLazyLoadResourceEntity<GameObject>(AvatarBuilder.Instance.AppName + "/AvatarPosePrefabs/Minifigure" + suffix);

			return (vanilaPrefab != null && requestedPrefab != null);
		}
		
		#endregion
		
		#region private methods
		
		/// <summary>
		/// Creates the cape at torso_loc. With extra components, it wires the cloth colliders and
		/// keeps the cloth disabled. After two frames it parents the cape to the neck in the rest
		/// pose, then applies transform effects. It enables the cloth one frame later; the cloth is
		/// enabled at that point whatever addMiscComponents was.
		/// </summary>
		private IEnumerator EquipCapeItemCo(BaseItem item, GameObject animGO, bool addMiscComponents)
		{
			Transform torsoLocatorTran = spine1T.transform.Find("torso_loc");			
			EquippedItem newItem = CreateRigidEquipItem(item, torsoLocatorTran);
			
			newItem.PopulateCustomItem();
			Cloth capeCloth = newItem.GetComponentInChildren<Cloth>();
			if (addMiscComponents)
			{
				capeCloth.capsuleColliders = clothCapsuleColliders;
				capeCloth.sphereColliders = clothSphereColliderPairs;
				capeCloth.enabled = false;
			}
			
			// Wait to allow for the rigs to finish their full update, esp. the SkinnedMeshRender's bounding poly
			// Couldn't depend on getting a OnWillRenderObject call, as if we called this on the UI (i.e. likely during *another* onWillRenderObject),
			//   nothing further might get rendered if the scene was static and no events happened
			yield return null;
			// The stored joint values are read only after these frames, so pose changes made in
			// the meantime are included.
			yield return null;
			
			// The same snap, reparent and restore pattern as for neck accessories, here done after
			// the waiting frames.
			Vector3 spine1TStorePos = spine1T.position;
			Quaternion spine1TStoreRot = spine1T.rotation;

			Vector3 spine5TStorePos = spine5T.position;
			Quaternion spine5TStoreRot = spine5T.rotation;
			
			Vector3 neckTStorePos = neckJoint.position;
			Quaternion neckTStoreRot = neckJoint.rotation;
			
			spine1T.position = animGO.transform.TransformPoint(storeSpine1TPos);
			spine1T.rotation = animGO.transform.rotation * storeSpine1TRot;
			spine5T.position = animGO.transform.TransformPoint(storeSpine5TPos);
			spine5T.rotation = animGO.transform.rotation * storeSpine5TRot;
			neckJoint.position = animGO.transform.TransformPoint(storeNeckPos);
			neckJoint.rotation = animGO.transform.rotation * storeNeckRot;
			
			// add capes to the neck, that way, it does not get any deformation
			newItem.transform.parent = neckJoint;
					
			// revert to original position
			spine1T.position = spine1TStorePos;
			spine1T.rotation = spine1TStoreRot;
			spine5T.position = spine5TStorePos;
			spine5T.rotation = spine5TStoreRot;
			neckJoint.position = neckTStorePos;
			neckJoint.rotation = neckTStoreRot;
			
			// make sure any effects are applied to the custom items as well
			foreach (KeyValuePair<BaseItem, Dictionary<GameObject, ItemDraft.TransformEffect>> kv in transformEffects)
			{
				// As in EquipAnimatedItem, every effect entry keyed on the cape's base connection
				// object moves it in local space.
				if (kv.Value.ContainsKey(newItem.bi.baseConnection.gameObject))
				{
					newItem.transform.Translate(kv.Value[newItem.bi.baseConnection.gameObject].translate, Space.Self);
				}
			}
			
			yield return null;
			
			// The cloth is switched on only one frame after the cape was reparented and moved.
			capeCloth.enabled = true;
		}
		
		#endregion
		
		
	}
}
