/*
 * Keeps an avatar's worn items as a tree of BaseItems that starts at the avatar's own TorsoField.
 * It also keeps an animated rig in AnimatedGO, where EquippedItem components point back to those
 * BaseItems by reference. Equipping runs InitCreateItem, then SetupAndConnectBaseItem, then
 * FinalizeBaseItem to insert or replace the tree node. Skin colour, the rig counterpart and the
 * stencil shaders are then refreshed on AnimatedGO. Outfits are built from a draft tree by
 * ReadTreeNodeRecursively and written back as outfit XML and Lxfml. Item transform effects are
 * toggled through the shared transformEffects map, and subclasses supply rig loading, population
 * and offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LEGO.AB.Providers;
using LEGO.AB.Storage;
using LEGO.Base;
using LEGO.Base.Assets;
using UnityEngine;
using UnityEngine.Rendering;

namespace LEGO.AB.Model
{
	public abstract class Avatar : MonoBehaviour
	{
		/// <summary>
		/// Torso, head and legs are never removed by RemoveSecondaryItems or RemoveItemWithDraft,
		/// and TestItemForCollisions never tests against them.
		/// </summary>
		public static readonly List<BaseItem.ItemType> EssentialItemTypes = new List<BaseItem.ItemType> {
			BaseItem.ItemType.Torso, BaseItem.ItemType.Head, BaseItem.ItemType.Legs
		};

        /// <summary>
        /// Unordered pairs of item types that TestItemForCollisions does not test against each
        /// other; the lookup checks both orders of each pair.
        /// </summary>
        private static List<KeyValuePair<BaseItem.ItemType, BaseItem.ItemType>> _ignoreCollisionsOnTypes = new List<KeyValuePair<BaseItem.ItemType, BaseItem.ItemType>>() {
                new KeyValuePair<BaseItem.ItemType, BaseItem.ItemType>(BaseItem.ItemType.HeadAccessory, BaseItem.ItemType.HandAccessory),
                new KeyValuePair<BaseItem.ItemType, BaseItem.ItemType>(BaseItem.ItemType.NeckAccessory, BaseItem.ItemType.HandAccessory),
                new KeyValuePair<BaseItem.ItemType, BaseItem.ItemType>(BaseItem.ItemType.Cape, BaseItem.ItemType.HeadAccessory),
                new KeyValuePair<BaseItem.ItemType, BaseItem.ItemType>(BaseItem.ItemType.Cape, BaseItem.ItemType.HandAccessory),
                new KeyValuePair<BaseItem.ItemType, BaseItem.ItemType>(BaseItem.ItemType.Waist, BaseItem.ItemType.HandAccessory),
            };

		/// <summary>
		/// For each item, maps the game objects its transform effects were performed on to the
		/// effect used. A key being present means those effects are currently applied, and
		/// HandleCustomTransformEffects toggles this state.
		/// </summary>
		protected Dictionary<BaseItem, Dictionary<GameObject, ItemDraft.TransformEffect>> transformEffects;

		/// <summary>
		/// Order matters, because GetMainItems returns one item per entry in this order: Torso,
		/// Head, Legs, then HeadAccessory as set up in Awake.
		/// </summary>
		protected List<BaseItem.ItemType> mainFigureItemTypes;

		public Node<BaseItem> ItemTree;
		public ConnectionField TorsoField;

		public Vector3 TargetPosition { get; set; } = Vector3.zero;

		public int CurrentSkinMat;

		protected Material skinMat;
		protected CapsuleCollider[] clothCapsuleColliders;
		protected ClothSphereColliderPair[] clothSphereColliderPairs;

		public abstract AvatarType AvatarType { get; }

		public static Material BlitColorMat;
		public static Material BlitDecoMat;

		public static Avatar Active { get; set; }
		public static Avatar Profile { get; set; }

		public OutfitDraft Outfit { get; set; }
		public GameObject AnimatedGO { get; set; }

		public int StencilTag;

		public bool Shared { get; set; }
		public SkinnedAnimationPlayer SkinnedAnimationPlayer;
		public FaceDecoPlayer FacialExpressionPlayer;

		protected Coroutine equipCapeItemCo;

		/// <summary>
		/// Renderers with the enabled flag each had at the last HideAnimatedGORenderers call, so
		/// ShowAnimatedGORenderers can restore them exactly.
		/// </summary>
		private List<Tuple<Renderer, bool>> _rendererStates = new List<Tuple<Renderer, bool>>();

		public abstract void EquipAnimatedItem(BaseItem newItem, GameObject animGO, bool addMiscComponents);

		public abstract void CopyJointInfo(Avatar fromAvatar);

		public abstract void SetFaceDecoration(Texture2D tex2D);

		protected abstract void PopulateNewAnimationRig(GameObject animGO, bool addMiscComponents, bool recordTransforms = true, GameObject basePrefab = null);

		protected abstract bool LoadAnimatedAvatarPrefab(out GameObject vanilaPrefab, out GameObject requestedPrefab, string suffix = "");

		protected abstract void ChangeLxfmlItemSkinColor(BaseItem bi);

		protected virtual void Awake()
		{
			// The list is copied rather than referenced, so adding HeadAccessory does not change
			// the static EssentialItemTypes.
			mainFigureItemTypes = new List<BaseItem.ItemType>(EssentialItemTypes);
			mainFigureItemTypes.Add(BaseItem.ItemType.HeadAccessory);

			transformEffects = new Dictionary<BaseItem, Dictionary<GameObject, ItemDraft.TransformEffect>>();
		}

		public List<BaseItem.ItemType> GetMainFigureItems()
		{
			return mainFigureItemTypes;
		}

		public void Start()
		{
			TorsoField.Info = ConnectivityDatabase.TorsoInfo();
		}

		/// <summary>
		/// Takes the first tree item of each main type. If any main type, including HeadAccessory,
		/// has no item, indexing the empty list throws.
		/// </summary>
		public BaseItem[] GetMainItems()
		{
			var result = new BaseItem[mainFigureItemTypes.Count];
			for (var i=0; i<result.Length; i++)
			{
				result[i] = GetItemsForItemType(mainFigureItemTypes[i])[0];
			}
			return result;
		}

		public Avatar CreateShallowCopy()
		{
			// MemberwiseClone copies field values only, so the copy shares the same ItemTree,
			// AnimatedGO and other referenced objects.
			return MemberwiseClone() as Avatar;
		}

		/// <summary>
		/// Walks every node from the root in SelfAndDescendants order. Unlike
		/// GetFirstItemForItemType, it does not check for a null ItemTree.
		/// </summary>
		public List<BaseItem> GetItemsForItemType(BaseItem.ItemType type)
		{
			var items = new List<BaseItem>();
			foreach( var item in ItemTree.SelfAndDescendants)
			{
				if( item.Value.draft.itemType == type)
				{
					items.Add( item.Value);
				}
			}
			return items;
		}

		public BaseItem GetFirstItemForItemType(BaseItem.ItemType type)
		{
			if (ItemTree == null)
				return null;

			var items = ItemTree.SelfAndDescendants;
			foreach( var item in items)
			{
				if( item.Value.draft.itemType == type)
				{
					return item.Value;
				}
			}
			return null;
		}

		/// <summary>
		/// The player reference is cleared only when a component was actually found and destroyed
		/// on that surface.
		/// </summary>
		protected void RemoveFacialAnimationPlayer(Transform decoSurfaceT)
		{
			var faceDecoPlayer = decoSurfaceT.gameObject.GetComponent<FaceDecoPlayer>();
			if (faceDecoPlayer != null)
			{
				DestroyImmediate(faceDecoPlayer);
				FacialExpressionPlayer = null;
			}
        }

		public List<ConnectionField> GetConnectionsForItemType(BaseItem.ItemType type)
		{
			var result = new List<ConnectionField>();

			// The torso plugs into the avatar's own TorsoField rather than a field on another
			// item, so it is not found by asking items. Every other type is gathered from all
			// items in tree order.
			if( type == BaseItem.ItemType.Torso)
			{
				result.Add( TorsoField);
			} else
			{
				foreach( var item in ItemTree.SelfAndDescendants)
				{
					result.AddRange( item.Value.GetConnectionsForItemType( type));
				}
			}
			return result;
		}

		/// <summary>
		/// Gives each renderer a new material that uses a masked shader variant numbered StencilTag
		/// + 1, with properties copied from the shared material. For example, StencilTag 0 and the
		/// "Standard (Specular setup)" shader give "StandardSpecularMasked1". Renderers without a
		/// material are skipped, and a missing shader only logs a warning.
		/// </summary>
		public void ChangeRenderersStencilMat(GameObject target)
		{
			var renderers = target.GetComponentsInChildren<Renderer>( true);
			for(var i=0; i < renderers.Length; i++)
			{
				var mat = renderers[i].sharedMaterial;
				string shaderName = string.Empty;

                if (mat != null)
				{
					if (mat.shader.name.Contains("Standard"))
					{
						if (mat.shader.name.Contains("Specular"))
						{
							shaderName = "StandardSpecularMasked" + (StencilTag + 1);
						} else
						{
							shaderName = "StandardMasked" + (StencilTag + 1);
						}
					}

					var shaderLookupName = ( AvatarBuilder.Instance.AppName + "/Shaders/" + shaderName);
					Shader shader = AssetCache.GetLazyLoadResourceEntity<Shader>(shaderLookupName);
                    if (shader != null)
					{
						var newMat = new Material( shader);
                        newMat.CopyPropertiesFromMaterial( mat);
						// Assigning material rather than sharedMaterial gives this renderer its
						// own instance, so other objects using the shared material keep their
						// shader.
						renderers[i].material = newMat;
                    } else
					{
						LEGOLogger.LogWarning( "Couldn't locate shader {0}", shaderName);
					}
				}
			}
		}

		/// <summary>
		/// Builds an empty copy of the item's hierarchy (item, bricks, parts) that carries only
		/// world positions and rotations. Each copied part object is mapped to its lxfml part in
		/// the EquippedItem.
		/// </summary>
		protected EquippedItem CreateRigidEquipItem( BaseItem item, Transform setParent = null)
		{
			var eqItemGO = new GameObject(item.draft.itemName);
			eqItemGO.transform.position = item.transform.position;
			eqItemGO.transform.rotation = item.transform.rotation;

			var eqItem = eqItemGO.AddComponent<EquippedItem>();
			eqItem.bi = item;

			foreach( var brick in item.bricks)
			{
				var brickGO = new GameObject( brick.gameObject.name);
				brickGO.transform.position = brick.transform.position;
				brickGO.transform.rotation = brick.transform.rotation;
				brickGO.transform.parent = eqItemGO.transform;

				foreach( var itemPart in brick.parts)
				{
					var partGO = new GameObject( itemPart.gameObject.name);
					partGO.transform.position = itemPart.transform.position;
					partGO.transform.rotation = itemPart.transform.rotation;
					partGO.transform.parent = brickGO.transform;

					eqItem.lxfmlParts[partGO] = itemPart.lxfmlPart;
				}
			}

			// The world pose set above is overwritten by the item's local pose under the new
			// parent, so the copy mirrors the item's placement relative to its own parent.
			if( setParent != null)
			{
				eqItemGO.transform.parent = setParent;
				eqItemGO.transform.localPosition = item.transform.localPosition;
				eqItemGO.transform.localRotation = item.transform.localRotation;
			}
			return eqItem;
		}

		/// <summary>
		/// Recording the current flags means renderers that were already disabled stay disabled
		/// after Show. A second Hide before Show replaces the record with all-false states.
		/// </summary>
		public void HideAnimatedGORenderers()
		{
			_rendererStates.Clear();
			var renderers = AnimatedGO.GetComponentsInChildren<Renderer>();
			foreach( var renderer in renderers)
			{
				_rendererStates.Add( new Tuple<Renderer, bool>( renderer, renderer.enabled));
				renderer.enabled = false;
			}
		}

		public void ShowAnimatedGORenderers()
		{
			foreach( var states in _rendererStates)
			{
				states.Item1.enabled = states.Item2;
			}
			_rendererStates.Clear();
		}

		/// <summary>
		/// Uses the first field of the effect's field type unless several exist, in which case it
		/// picks the one whose ID matches connectionID. If none match it keeps the first one, and
		/// if no fields exist indexing throws.
		/// </summary>
		private GameObject GetGOForTransformEffect(ItemDraft.TransformEffect effect, int connectionID)
		{
			var fields = GetConnectionsForItemType( effect.fieldType);
			var field = fields[0];

			if( fields.Count > 1)
			{
				foreach( var candidate in fields)
				{
					if( candidate.ID == connectionID)
					{
						field = candidate;
						break;
					}
				}
			}

			if( effect.affectsFieldParent)
			{
				return field.GetParentPart().gameObject;
			}
			return field.gameObject;
		}

		/// <summary>
		/// Puts each other avatar item on its own layer, starting at 20, and asks the new item
		/// whether it hits that layer. Matches are stored in collidingItems. The whole tree is
		/// reset to the "Avatar" layer at the end.
		/// </summary>
		public void TestItemForCollisions(BaseItem item, Transform collisionTestParent)
		{
			int minLayerCheck = LayerMask.NameToLayer( "Avatar");

			var avatarItems = GetAllAvatarItems();
			// Increments for every avatar item, including skipped ones, so the item at list index
			// 3 is always tested on layer 23.
			int layerInc = 20;

			item.CollisionItem.collidingItems.Clear();

			// Layer 0 keeps the tested item itself off all the per-item test layers.
			item.CollisionItem.SetLayer(0);

			foreach (var avatarItem in avatarItems)
			{
				if (_ignoreCollisionsOnTypes.Any(pair => (pair.Key == item.draft.itemType && pair.Value == avatarItem.draft.itemType) ||
				                                         (pair.Value == item.draft.itemType && pair.Key == avatarItem.draft.itemType)))
					continue;

				// Skips essential items, items on the same base connection, the item's own parent,
				// and anything in the subtree below the item's first child.
				if (!EssentialItemTypes.Contains(avatarItem.draft.itemType) &&
				    avatarItem.baseConnection != item.baseConnection &&
				    item.baseConnection.GetParentItem() != avatarItem &&
				    (item.baseConnection.GetFirstChildItem() == null ||
				     !GetSingleItemNode(item.baseConnection.GetFirstChildItem()).Descendants.Values().ToList().Contains(avatarItem)))
				{
					List<KeyValuePair<GameObject, ItemDraft.TransformEffect>>
						transformEffectsOpposite = new List<KeyValuePair<GameObject, ItemDraft.TransformEffect>>(),
						transformEffectsNew = new List<KeyValuePair<GameObject, ItemDraft.TransformEffect>>();

					// Puts the item into its equipped pose before testing. Already-applied effects
					// on the same field types are reversed and remembered, the item is parented to
					// its connection while keeping its world pose, and its own effects are then
					// applied.
					if (item.draft.customItemSettings.TransformEffects())
					{
						List<ItemDraft.TransformEffect> effects = item.draft.customItemSettings.transformEffects;

						foreach (var transformEffectPair in transformEffects)
						{
							foreach (var goEffectPair in transformEffectPair.Value)
							{
								foreach (var newEffect in effects)
								{
									if (goEffectPair.Value.fieldType == newEffect.fieldType)
									{
										goEffectPair.Value.Perform(goEffectPair.Key, -1);
										transformEffectsOpposite.Add(goEffectPair);
										break;
									}
								}
							}
						}

						item.transform.SetParent(item.baseConnection.transform, true);

						foreach (var effect in item.draft.customItemSettings.transformEffects)
						{
							var effectGO = GetGOForTransformEffect(effect, item.baseConnection.ID);
							effect.Perform(effectGO, 1);
							transformEffectsNew.Add(new KeyValuePair<GameObject, ItemDraft.TransformEffect>(effectGO, effect));
						}
					}

					avatarItem.CollisionItem.SetLayer(layerInc);
					if (item.CollisionItem.TestAgainstLayer(layerInc))
					{
						item.CollisionItem.collidingItems.Add(avatarItem.CollisionItem);
					}

					// Undoes the setup in reverse: removes the new effects, returns the item to
					// collisionTestParent, then reapplies the effects that were reversed earlier.
					PerformTransformEffectOnList( transformEffectsNew, -1);
					item.transform.SetParent(collisionTestParent, true);

					PerformTransformEffectOnList(transformEffectsOpposite);
				}
				layerInc++;
			}
			Utils.SetLayer(ItemTree.Value.gameObject, minLayerCheck);
		}

		/// <summary>
		/// A sign of 1 applies each effect and -1 reverses it, matching how the effects are used
		/// elsewhere in this class.
		/// </summary>
		private void PerformTransformEffectOnList(List<KeyValuePair<GameObject, ItemDraft.TransformEffect>> effects, int sign = 1)
		{
			foreach (var transEffect in effects)
			{
				transEffect.Value.Perform(transEffect.Key, sign);
			}
		}

		/// <summary>
		/// Recolours only the sub-object of the rig copy found at the path first brick design ID /
		/// first part design ID / colour-change value. The colour is taken from skinMat, so skinMat
		/// must already be loaded.
		/// </summary>
		public void ChangeHeadAccessorySkinColor(BaseItem item)
		{
			if (item.draft.SkinColorChange.HasValue)
			{
				var colorChange = item.draft.SkinColorChange.Value;

				var targetItem = GetEquippedItem(item);

				if (targetItem != null)
				{
					var tField = targetItem.transform.Find(item.bricks[0].designId + "/" + item.bricks[0].parts[0].lxfmlPart.designId + "/" + colorChange.Value);

					tField.GetComponent<MeshRenderer>().material.color = skinMat.color;
				}
				else
				{
					LEGOLogger.LogWarning("Could not resolve corresponding equipped item for base item -> {0}", item.draft.itemName);
				}
			}
		}

		/// <summary>
		/// A matID of 0, or one equal to the current material, does nothing. After FlushItems sets
		/// -1, any nonzero ID counts as a change.
		/// </summary>
		public void ChangeFigureSkinColor(int matID = 0)
		{
			if (matID != 0 &&
				CurrentSkinMat != matID)
			{
				CurrentSkinMat = matID;
				skinMat = AssetCache.GetResourceEntity<Material>( CurrentSkinMat.ToString());

				var itemsAvatar = GetMainItems();
				foreach (var item in itemsAvatar)
				{
					ChangeLxfmlItemSkinColor(item);

					// Head accessories are not re-equipped on the rig; only their marked sub-part
					// is recoloured. Every other main item is re-equipped so the rig picks up the
					// new skin.
					if( item.draft.itemType != BaseItem.ItemType.HeadAccessory)
					{
						EquipAnimatedItem( item, AnimatedGO, true);
					} else
					{
						ChangeHeadAccessorySkinColor(item);
					}
				}

				// The stencil shaders are reapplied over the whole rig after the re-equips, and
				// the torso animation type 0 then plays.
				ChangeRenderersStencilMat( AnimatedGO);

				if( SkinnedAnimationPlayer != null)
				{
					SkinnedAnimationPlayer.PlayCustomAnimationType( 0, false, BaseItem.ItemType.Torso);
				}
			}
		}

		private void ChangeMainItemsLxfmlSkinColor()
		{
			// Make a copy as reverting can break enumeration
			var avatarItems = new List<BaseItem>( GetMainItems());
			foreach (var item in avatarItems)
			{
				ChangeLxfmlItemSkinColor(item);
			}
		}

		/// <summary>
		/// Looks only at direct children and returns the text between the first and second
		/// underscore of the first name that starts with itemType. For example, "Torso_123" gives
		/// "123". A match without an underscore throws, and output stays null when nothing matches.
		/// </summary>
		protected string FindSkinnedGeometryID(Transform searchTransform, string itemType, ref Transform output)
		{
			output = null;
			if( searchTransform.childCount > 0)
			{
				foreach( Transform childT in searchTransform)
				{
					if (childT.gameObject.name.StartsWith(itemType))
					{
						output = childT;
						return childT.gameObject.name.Split('_')[1];
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Strips every component except Transform, Renderer and MeshFilter, which keeps Renderer
		/// subclasses, and then links the object to the item with a new EquippedItem.
		/// </summary>
		protected EquippedItem DestroyAndAddEquippedItem(GameObject go, BaseItem item)
		{
			var comps = go.GetComponents<Component>();
			foreach (var c in comps)
			{
				if (!(c is Transform) &&
					!(c is Renderer) &&
					!(c is MeshFilter))
				{
					DestroyImmediate(c);
				}
			}

			var eqItem = go.AddComponent<EquippedItem>();
			eqItem.bi = item;
			return eqItem;
		}

		public void RemoveSecondaryItems(bool removeOnlyEquipItem=false)
		{
			// Iterates a snapshot of ItemTree.All, because RemoveItem disconnects nodes from the
			// tree while the loop runs.
			using (var items = new List<Node<BaseItem>>(ItemTree.All).GetEnumerator())
			{
				while (items.MoveNext())
				{
					var node = items.Current;
					if (!EssentialItemTypes.Contains(node.Value.draft.itemType))
					{
						RemoveItem(node.Value, removeOnlyEquipItem);
					}
				}
			}
		}

		/// <summary>
		/// Only stores the outfit's skin material; nothing is recoloured until a later colour
		/// change or equip.
		/// </summary>
		public void SetNewOutfitSkinColor(OutfitDraft newOutfit)
		{
			CurrentSkinMat = newOutfit.OutfitSkinMat;
			skinMat = AssetCache.GetResourceEntity<Material>( CurrentSkinMat.ToString());
		}

		/// <summary>
		/// Each main-type node in the outfit replaces the current first item of that type, at the
		/// first field for that type, without playing an animation.
		/// </summary>
		public void ReplaceMainItemsFromOutfit(OutfitDraft outfit)
		{
			foreach (var treeNode in outfit.OutfitItemTree.All)
			{
				if( mainFigureItemTypes.Contains (treeNode.Value.ItemDraft.itemType))
				{
					var itemType = treeNode.Value.ItemDraft.itemType;

					var field = GetConnectionsForItemType(itemType)[0];
					var oldItem = GetFirstItemForItemType(itemType);

					EquipItem( treeNode.Value.ItemDraft, field, oldItem, false);
				}
			}
		}

		public void CreateAnimatedGO(bool renew = false)
		{
			// DestroyImmediate makes the Unity null check below true at once, so renew always
			// leads to a rebuild.
			if( renew && AnimatedGO != null)
			{
				DestroyImmediate( AnimatedGO);
			}

			if (AnimatedGO == null)
			{
				CreateRigGO(string.Empty, AvatarType + string.Empty);
			}
		}

		/// <summary>
		/// AnimatedGO is assigned the result in every case, so a failed prefab load leaves it null
		/// instead of keeping the previous rig.
		/// </summary>
		public GameObject CreateRigGO(string poseSuffix = "", string nameSuffix="")
		{
			GameObject result = null;

			GameObject vanillaPrefab = null;
			GameObject targetPrefab = null;
			var success = LoadAnimatedAvatarPrefab(out vanillaPrefab, out targetPrefab, poseSuffix);
			if (success)
			{
				result = Instantiate(targetPrefab);
				SetupAndPopulateRig( result, poseSuffix, nameSuffix, true, vanillaPrefab);
			}
			else
			{
				LEGOLogger.LogError<UnityException>("Couldn't find rig prefab -> {0}", poseSuffix);
			}

			AnimatedGO = result;
			return result;
		}

		public void SetupAndPopulateRig(GameObject result, string poseSuffix = "", string nameSuffix = "", bool recordTransforms=true, GameObject basePrefab=null)
		{
			result.name = "AnimatedAvatar" + poseSuffix + nameSuffix;

			// An empty pose suffix marks the default rig, and only that case is passed as true for
			// addMiscComponents.
			PopulateNewAnimationRig( result, string.IsNullOrEmpty(poseSuffix), recordTransforms, basePrefab);

			result.transform.position = transform.position;
			result.transform.rotation = transform.rotation;
			// The rig copies the avatar's world pose and parent before the subclass offset is
			// applied.
			result.transform.parent = transform.parent;

			OffsetRig( result);
		}

		public void FlushItems(bool cleanSceneGO = true)
		{
			if (ItemTree != null)
			{
				if (cleanSceneGO)
				{
					DestroyImmediate(ItemTree.Value.gameObject);
				}
				ItemTree = null;
				// -1 makes the next ChangeFigureSkinColor call with any nonzero ID count as a
				// change.
				CurrentSkinMat = -1;
			}
		}

		public OutfitDraft CreateOutfitFromItemHierarchy(string GUID)
		{
			var customXml = GenerateOutfitXmlFromItemHierarchy("Custom" + Outfit.FigureType);
			var outfitDraft = new OutfitDraft(AvatarBuilder.Instance.Provider, GUID, Outfit.Theme,
							    Outfit.FigureType, false, DateTime.Now, customXml, string.Empty, true) {
							    EntityStatus = EntityStatus.Complete, IncludeThumbnail = false,
                                OutfitLxfml = GenerateLxfml()};
			outfitDraft.ReloadOutfitData();

			return outfitDraft;
		}

		/// <summary>
		/// Writes the XML into a memory stream, rewinds it to the start, and reads the whole stream
		/// back as a string. The root attributes come from Outfit and CurrentSkinMat.
		/// </summary>
		public string GenerateOutfitXmlFromItemHierarchy(string name = "")
		{
			var stream = new System.IO.MemoryStream();

			// Copied from outfit draft save operation
			var xmlWriter = Utils.CreateXmlWriter(stream);

			//Write the XML
			xmlWriter.WriteStartElement("OutfitDraft");
			xmlWriter.WriteAttributeString("name", (!string.IsNullOrEmpty(name)) ? name : Outfit.Name);
			xmlWriter.WriteAttributeString("theme", Outfit.Theme);
			xmlWriter.WriteAttributeString("type", Outfit.FigureType.ToString());
			xmlWriter.WriteAttributeString("skinMaterial", CurrentSkinMat.ToString());

			GenerateItemXmlRecursively(ItemTree, xmlWriter);

			// Close OutfitDraft Element
			xmlWriter.WriteEndElement();
			xmlWriter.Close();

			stream.Position = 0;
			return new System.IO.StreamReader(stream).ReadToEnd();
		}

		/// <summary>
		/// Emits nested Item elements that mirror the tree. subSlotID is written only for
		/// connection IDs other than 0, so a missing attribute stands for ID 0.
		/// </summary>
		private static void GenerateItemXmlRecursively(Node<BaseItem> parentNode, System.Xml.XmlWriter xmlWriter)
		{
			xmlWriter.WriteStartElement("Item");

			var draft = parentNode.Value.draft;

			xmlWriter.WriteAttributeString("slot", draft.itemType.ToString());
			xmlWriter.WriteAttributeString("itemID", draft.GUID.ToString());

			if (parentNode.Value.baseConnection.ID != 0)
			{
				xmlWriter.WriteAttributeString("subSlotID", parentNode.Value.baseConnection.ID.ToString());
			}

			// Write items connected to its connections
			foreach (var child in parentNode)
			{
				GenerateItemXmlRecursively(child, xmlWriter);
			}

			xmlWriter.WriteEndElement();
		}

		private Vector3 GetTorsoMainPartBounds()
		{
			// Single throws unless exactly one part of the first torso brick is a main torso part.
			// The union below also needs at least one CollisionPart child.
			var torsoMainPart = (GetFirstItemForItemType(BaseItem.ItemType.Torso).bricks[0].parts).Single(d => IsTorsoMainPartName(d.lxfmlPart.designId));

			var collisionFolder = torsoMainPart.transform.Find("CollisionPart");

			var bounds = collisionFolder.GetChild(0).GetComponent<Collider>().bounds;
			for (int i = 1; i < collisionFolder.childCount; i++)
			{
				bounds.Encapsulate( collisionFolder.GetChild(i).GetComponent<Collider>().bounds);
			}
			return bounds.center;
		}

		public string GenerateLxfml()
		{
			var stream = new System.IO.MemoryStream();

			var xmlWriter = Utils.CreateXmlWriter(stream);

			xmlWriter.WriteStartElement( "LXFML");
			ABAssetProvider.WriteLxfmlMeta(xmlWriter, AvatarBuilder.Instance.AppVersion, Outfit.Name);

			xmlWriter.WriteStartElement("Cameras");
			xmlWriter.WriteStartElement("Camera");
			xmlWriter.WriteAttributeString("refID", "0");
			xmlWriter.WriteAttributeString("fieldOfView", "60");
																 //Position camera in front of the avatar feet
																 //0.7 cam heigth
			xmlWriter.WriteAttributeString("transformation", "1,0,0,0,1,0,0,0,1,0,0.7,10.5");
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndElement();
			xmlWriter.WriteStartElement( "Bricks");
			xmlWriter.WriteAttributeString("cameraRef", "0");

			Vector3 pos = transform.position;
			Quaternion rot = transform.rotation;

			// Turns the avatar 180 degrees about the vertical axis through the torso centre for
			// export. Both rotation and position are restored afterwards, since RotateAround
			// changes both.
			transform.RotateAround( GetTorsoMainPartBounds(), Vector3.up, 180);

			// These counters are passed by ref through every item, so the IDs keep increasing
			// across the whole document instead of restarting per item.
			int brickRefId = 0;
			int part_ID = 0;
			int bone_ID = 0;

			foreach (var node in ItemTree.SelfAndDescendants)
			{
				node.Value.GenerateLxfml(transform.position.x, ref xmlWriter, ref brickRefId,
										 ref part_ID, ref bone_ID);
			}

			// Back to default
			transform.rotation = rot;
			transform.position = pos;

			xmlWriter.WriteEndElement();

			xmlWriter.WriteEndElement();
			xmlWriter.Close();

			stream.Position = 0;
			return new System.IO.StreamReader(stream).ReadToEnd();
		}

		public void RemoveItemWithDraft(ItemDraft draft)
		{
			// Essential types are never removed this way. Otherwise the first node whose draft is
			// this exact instance is removed.
			if (!EssentialItemTypes.Contains(draft.itemType))
			{
				var node = GetSingleItemNodeWithDraft(draft);
				if (node != null)
				{
					RemoveItemNode(node);
				}
			}
		}

		/// <summary>
		/// With removeOnlyEquipItem set, the tree node and scene item stay in place and only the
		/// rig counterpart is removed.
		/// </summary>
		public void RemoveItem(BaseItem item, bool removeOnlyEquipItem=false)
		{
			var node = GetSingleItemNode(item);
			if (node != null)
			{
				if( !removeOnlyEquipItem)
				{
					RemoveItemNode(node);
				} else
				{
					RemoveEquippedItem( GetEquippedItem( node.Value));
				}
			}
		}

		private void RemoveItemNode(Node<BaseItem> itemNode)
		{
			// Removing the root clears ItemTree completely. Any other node is detached from its
			// parent.
			if (itemNode.IsRoot)
			{
				ItemTree = null;
			}
			else
			{
				itemNode.Disconnect();
			}

			// These steps run before the game object is destroyed because both look up state
			// through the item: the rig match and the recorded transform effects, which this
			// second toggle reverses.
			RemoveEquippedItem(GetEquippedItem(itemNode.Value));
			HandleCustomTransformEffects(itemNode.Value);

			DestroyImmediate( itemNode.Value.gameObject);
		}

		/// <summary>
		/// Covers nested equipped items too. All of them are unparented and handed to the subclass
		/// first, and then each is destroyed, except capes, which are moved 1000 units up and
		/// hidden instead.
		/// </summary>
		private void RemoveEquippedItem(EquippedItem eqitem)
		{
			if( eqitem != null)
			{
				var equippedItems = eqitem.GetComponentsInChildren<EquippedItem>();
				foreach (var approachEqItem in equippedItems)
				{
					approachEqItem.transform.parent = null;
					RemoveConcreteEquippedItem( approachEqItem);
				}
				foreach (var approachEqItem in equippedItems)
				{
					if( approachEqItem.bi.draft.itemType == BaseItem.ItemType.Cape)
					{
						approachEqItem.gameObject.transform.parent = null;
						approachEqItem.gameObject.transform.Translate( Vector3.up * 1000);
						approachEqItem.GetComponentInChildren<Renderer>().enabled = false;
					} else
					{
						DestroyImmediate( approachEqItem.gameObject);
					}
				}
			}
		}

		protected abstract void RemoveConcreteEquippedItem(EquippedItem eqItem);

		/// <summary>
		/// Completes asynchronously once the draft request finishes, and equips at the first
		/// matching connection in tree order. The callback fires for any status, but only when the
		/// draft exists in storage.
		/// </summary>
		public void EquipItemWithID( string itemID, int connectionID=0, OnEntityResult resultCb=null)
		{
			var targetDraft = ItemStorage.GetDraft(itemID);
			if (targetDraft != null)
			{
				RequestOperator.Instance.ScheduleSingle(targetDraft, (status, entity) =>
				{
					if( status == EntityStatus.Complete)
					{
						// find connections
						foreach (var item in ItemTree.SelfAndDescendants)
						{
							var conn = item.Value.GetConnectionForItemType(targetDraft.itemType, connectionID);
							if (conn != null)
							{
								EquipItem(targetDraft, conn);
								break;
							}
						}
					}

					if( resultCb != null)
					{
						resultCb( status, targetDraft);
					}
				});
			}
		}

		/// <summary>
		/// The order matters: the item must be connected and placed in the tree before its colour,
		/// rig counterpart and stencil shaders are set up.
		/// </summary>
		public void EquipItem(ItemDraft draft, ConnectionField selectedField, BaseItem prevItem = null, bool playAnimation=true)
		{
			var newItem = InitCreateItem( draft);
			SetupAndConnectBaseItem( selectedField, newItem);
			FinalizeBaseItem( newItem, prevItem);

			ChangeLxfmlItemSkinColor( newItem);
			EquipAnimatedItem( newItem, AnimatedGO, true);
			ChangeRenderersStencilMat( AnimatedGO);

			if( playAnimation)
			{
				if( SkinnedAnimationPlayer != null)
				{
					SkinnedAnimationPlayer.PlayCustomAnimationType( selectedField.ID, false, draft.itemType);
				}
			}
		}
			
		/// <summary>
		/// Returns a bare item that the caller must still connect through SetupAndConnectBaseItem.
		/// </summary>
		public BaseItem InitCreateItem(ItemDraft draft)
		{
			var gameObj = new GameObject();
			var item = gameObj.AddComponent<BaseItem>();
			item.draft = draft;
			item.name = draft.itemName;

			return item;
		}

		public List<BaseItem> GetAllAvatarItems()
		{
			var avatarItems = new List<BaseItem>();
			if (ItemTree != null && ItemTree.Value != null)
			{
				var allAvatarNodes = ItemTree.SelfAndDescendants;
				foreach (var fig in allAvatarNodes)
				{
					avatarItems.Add(fig.Value);
				}
			}

			return avatarItems;
		}

		/// <summary>
		/// With no items the result is a zero-size Bounds at the origin. Scale multiplies only the
		/// size, so a size of (1,2,1) with a scale of (2,2,2) becomes (2,4,2) around the same
		/// centre; the default zero vector means no scaling.
		/// </summary>
		public Bounds GetAvatarBounds(bool allItems, Vector3 scale = new Vector3())
		{
			BaseItem[] items;
			if (allItems)
			{
				items = GetAllAvatarItems().ToArray();
			}
			else
			{
				items = GetMainItems();
			}

			var bounds = new Bounds();
			if (items.Length > 0)
			{
				bounds = items[0].CollisionItem.GetColliderBounds();
			}

			if (items.Length > 1)
			{
				for (var i = 1; i < items.Length; i++)
				{
					bounds.Encapsulate(items[i].CollisionItem.GetColliderBounds());
				}
			}

			// could add initial scale of the item setu at any time, thats why were scalign globally
			if (scale != Vector3.zero)
			{
				bounds.size = Vector3.Scale(bounds.size, scale);
			}

			return bounds;
		}

		public void FinalizeBaseItem(BaseItem newItem, BaseItem prevItem = null)
		{
			// Set and Revert self fields on creating an item
			ConnectivityDatabase.CreateFieldsForItem(newItem);

			// With a previous item, its tree node is reused and given the new value. Otherwise the
			// new item is added as a child of its connection's parent item.
			if (prevItem != null)
			{
				var prevNode = GetSingleItemNode(prevItem);

				// For a torso or head, the children are kept. Each one is moved from an old field
				// to the new item's field with the same item type and ID, and the old fields are
				// destroyed. Destroy is deferred in Unity, so the old fields can still be read in
				// this loop.
				if (prevItem.draft.itemType == BaseItem.ItemType.Torso ||
				    prevItem.draft.itemType == BaseItem.ItemType.Head)
				{
					// If we are here we want to delete root node (Head or Torso) and all of the connection children from the previous BaseItem
					// and then use the list of previous connections to replace the current BaseItem connections
					var prevConns = prevItem.GetItemConnectionFields();
					var newConns = newItem.GetItemConnectionFields();

					prevItem.transform.parent = null;

					// This needs to happen right after the connection separation, so GetEquippedItem handles
					// appropriately the remove and add the new item on the Animated GO
					Destroy(prevItem.gameObject);

					foreach (var conn in prevConns)
					{
						ConnectionField fieldParallel = null;
						foreach (var connN in newConns)
						{
							if (conn.FieldItemType == connN.FieldItemType &&
								conn.ID == connN.ID)
							{
								fieldParallel = connN;
								break;
							}
						}

						if (fieldParallel != null)
						{
							var childItem = conn.GetFirstChildItem();
							if (childItem != null)
							{
								childItem.transform.parent = fieldParallel.transform;
								childItem.baseConnection = fieldParallel;
							}
						}

						// There is other layers of hierarchy used to import the avatar so we need to specifically ask
						// for the gameobject that belongs in the hierarchy
						conn.transform.parent = null;
						Destroy(conn.gameObject);
					}

				} else
				{
					// For other types, the whole subtree is removed first, using a copied list
					// because removal changes the descendants.
					var itemDescendants = new List<Node<BaseItem>>(prevNode.Descendants);
					foreach (var itemDescendant in itemDescendants)
					{
						RemoveItemNode(itemDescendant);
					}

					// It has to be done like this for correct animation
					// We Destroy the whole Item game object (just the baseItem)
					prevNode.Value.transform.parent = null;
					// Legs keep their rig counterpart and transform effects at this point.
					if (prevItem.draft.itemType != BaseItem.ItemType.Legs)
					{
						RemoveEquippedItem(GetEquippedItem(prevItem));
						HandleCustomTransformEffects(prevItem);
					}
					Destroy(prevNode.Value.gameObject);
				}

				prevNode.Value = newItem;
			}
			else
			{
				GetSingleItemNode(newItem.baseConnection.GetParentItem()).Add(new Node<BaseItem>(newItem));
			}

			// The new item is not yet in transformEffects, so this call applies its effects.
			HandleCustomTransformEffects(newItem);
		}

		private Node<BaseItem> GetSingleItemNode(BaseItem value)
		{
			// Matches by reference identity and returns the first node found. Callers need a
			// non-null ItemTree.
			var result = from e in ItemTree.SelfAndDescendants where object.ReferenceEquals( e.Value, value) select e;
			foreach (var e in result)
			{
				return e;
			}
			return null;
		}

		private Node<BaseItem> GetSingleItemNodeWithDraft(ItemDraft value)
		{
			var result = from e in ItemTree.SelfAndDescendants where object.ReferenceEquals(e.Value.draft, value) select e;
			foreach (var e in result)
			{
				return e;
			}
			return null;
		}

		/// <summary>
		/// Does nothing if a tree already exists, so call FlushItems first to load a different
		/// outfit.
		/// </summary>
		public void LoadOutfit(bool generateLxfml)
		{
			if (ItemTree == null)
			{
				CurrentSkinMat = Outfit.OutfitSkinMat;

				var treeOutfit = Outfit.OutfitItemTree;

				ReadTreeNodeRecursively(null, treeOutfit, Outfit);
				ChangeMainItemsLxfmlSkinColor();

				if (generateLxfml)
				{
					Outfit.OutfitLxfml = GenerateLxfml();
				}
			}
		}

		public EquippedItem GetEquippedItem(BaseItem bi)
		{
			if (AnimatedGO != null)
			{
				// Passing true includes inactive rig objects, while the static overload below
				// searches active ones only.
				var eqItems = AnimatedGO.GetComponentsInChildren<EquippedItem>(true);
				foreach (var eqItem in eqItems)
				{
					if (object.ReferenceEquals(eqItem.bi, bi))
					{
						return eqItem;
					}
				}
			}
			return null;
		}

		public static EquippedItem GetEquippedItem( GameObject animGO, BaseItem bi)
		{
			if (animGO != null)
			{
				var eqItems = animGO.GetComponentsInChildren<EquippedItem>();
				foreach (var eqItem in eqItems)
				{
					if( object.ReferenceEquals( eqItem.bi, bi))
					{
						return eqItem;
					}
				}
			}
			return null;
		}

		public void SetClothState(bool state)
		{
		}

        public void SetupAndConnectBaseItem(ConnectionField candidate, BaseItem item, bool disconnect = false)
        {
            item.SetupBaseItem();
            item.SetupCollisionItem();
            candidate.Connect(item, disconnect);
        }

		/// <summary>
		/// Acts as a toggle: the first call for an item performs its effects and records them, and
		/// the next call reverses them with -1 and forgets the item. Calls must therefore come in
		/// pairs, once on add and once on remove.
		/// </summary>
		private void HandleCustomTransformEffects(BaseItem item)
		{
			if (item.draft.customItemSettings.TransformEffects())
			{
				if (!transformEffects.ContainsKey(item))
				{
					transformEffects[item] = new Dictionary<GameObject, ItemDraft.TransformEffect>();
					foreach (var effect in item.draft.customItemSettings.transformEffects)
					{
						var effectGO = GetGOForTransformEffect(effect, item.baseConnection.ID);
						transformEffects[item][effectGO] = effect;
						effect.Perform(effectGO);
					}
				}
				else
				{
					foreach (var effect in transformEffects[item])
					{
						effect.Value.Perform(effect.Key, -1);
					}
					transformEffects.Remove(item);
				}
			}
		}

		/// <summary>
		/// Builds the tree depth first. The root connects to TorsoField and becomes ItemTree, and
		/// each child connects to its parent's field matching its type and FieldID. This requires
		/// the parent's fields to already exist from CreateFieldsForItem.
		/// </summary>
		private void ReadTreeNodeRecursively(Node<BaseItem> parentNode, Node<OutfitDraft.OutfitItemInfo> draftTreeNode,
											 OutfitDraft outfitDraft)
		{
			ConnectionField field = null;

			var item = InitCreateItem(draftTreeNode.Value.ItemDraft);
			var itemNode = new Node<BaseItem>( item);
			if (parentNode == null)
			{
				field = TorsoField;
				ItemTree = itemNode;
			}
			else
			{
				field = parentNode.Value.GetConnectionForItemType(
					draftTreeNode.Value.ItemDraft.itemType, draftTreeNode.Value.FieldID);

				parentNode.Add(itemNode);
			}

			SetupAndConnectBaseItem(field, item);
			ConnectivityDatabase.CreateFieldsForItem(item);

			HandleCustomTransformEffects( item);

			foreach (var draftTreeChildNode in draftTreeNode.Children)
			{
				ReadTreeNodeRecursively(itemNode, draftTreeChildNode, outfitDraft);
			}
		}
			
		protected void TriggerItemEffect(EquippedItem newItem)
		{
			if( newItem == null) { return; }
			// Only legs and torso changes raise an ItemChangedEvent.
			if (newItem.bi.draft.itemType != BaseItem.ItemType.Legs && newItem.bi.draft.itemType != BaseItem.ItemType.Torso)
			{
				return;
			}
			EventManager.Instance.TriggerEvent(new ItemChangedEvent(newItem));
		}

		protected abstract void OffsetRig( GameObject animGO);

		protected abstract bool IsTorsoMainPartName( string name);
	}
}
