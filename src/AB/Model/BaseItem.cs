/*
 * A Unity component for one avatar item, made of bricks that each hold parts, with lookups over
 * that brick, part and connection-field hierarchy. Bricks come either ready-made through AddBricks
 * or from the draft's lxfml through SetupBaseItem. SetupBaseItem builds the GameObjects and then
 * calls AddBricks, which chooses a root part and moves the item onto it. GenerateLxfml writes the
 * bricks back out as XML, using ref ID counters that the caller owns. SetupCollisionItem builds
 * the collision volumes afterwards. Almost every method walks the bricks array, so that array must
 * be assigned first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LEGO.Base;
using LEGO.AB.Storage;
using System.Xml;

namespace LEGO.AB.Model
{
	public class BaseItem : MonoBehaviour
    {
        /// <summary>
        /// Undefined is explicitly 0, and the remaining members take the consecutive values 1 to 9
        /// in declaration order.
        /// </summary>
        public enum ItemType
        {
            Undefined = 0,
            HeadAccessory_2,
            HeadAccessory,
            Head,
            NeckAccessory,
            Cape,
            Torso,
            Waist,
            HandAccessory,
            Legs
        }
        /// <summary>
        /// Enum.GetValues returns the values sorted by value, so this array starts with Undefined.
        /// </summary>
        public static readonly ItemType[] AllItemTypes = Enum.GetValues(typeof(ItemType)) as ItemType[];
        /// <summary>
        /// Assigned by ConnectionField.Connect to the field this item was attached to.
        /// </summary>
        public ConnectionField baseConnection;

        public ItemDraft draft;
        public ItemBrick[] bricks;

        /// <summary>
        /// Null until SetupCollisionItem has run.
        /// </summary>
        public CollisionItem CollisionItem { get; private set; }

        #region Part/Brick Getters

        /// <summary>
        /// Searches bricks, then parts, in array order and checks only the direct children of each
        /// part. It returns the first child that is active and whose name matches exactly. Inactive
        /// children and deeper descendants are never returned, and the result is null when nothing
        /// matches.
        /// </summary>
        public Transform GetPartTransform(string name)
        {
            foreach (var brick in this.bricks)
            {
                foreach (var part in brick.parts)
                {
                    foreach(Transform child in part.transform)
                    {
                        if(child.gameObject.activeSelf && child.gameObject.name.Equals(name))
                            return child;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Count is a 1-based occurrence number, and the counter restarts for each brick, so
        /// matches are counted within one brick, not across bricks. For example, with count 2,
        /// brick A has one match and brick B has two: A's match only advances o to 2, then o resets
        /// to 1 for B, and the method returns B's second match.
        /// </summary>
        public Lxfml.Brick.Part GetLxfmlPartForID(string ID, int count = 1)
        {
            foreach (var brick in this.bricks)
            {
		int o = 1;
                foreach (var part in brick.parts)
                {
		    if(part.lxfmlPart.designId == ID)
                    {
                        if(count == o)
                        {
                            return part.lxfmlPart;
                        }
			o += 1;
                    }
                }
            }
	    return null;
        }

        /// <summary>
        /// Concatenates the childFields of every part in brick-then-part order, keeping duplicates;
        /// the result is empty when there are no fields.
        /// </summary>
        public List<ConnectionField> GetItemConnectionFields()
        {
            List<ConnectionField> fields = new List<ConnectionField>();
            foreach (var brick in this.bricks)
            {
                foreach (var part in brick.parts)
                {
                    fields.AddRange(part.childFields);
                }
            }

            return fields;
        }

        public List<ItemPart> GetAllParts()
        {
            List<ItemPart> allParts = new List<ItemPart>();
            foreach (var brick in this.bricks)
                allParts.AddRange(brick.parts);

            return allParts;
        }

        /// <summary>
        /// Index i of the result is the lxfml part of GetAllParts()[i], so both lists share the
        /// same order.
        /// </summary>
        public Lxfml.Brick.Part[] GetAllLxfmlParts()
        {
            List<ItemPart> allParts = this.GetAllParts();
            Lxfml.Brick.Part[] allLxfmlParts = new Lxfml.Brick.Part[allParts.Count];
            for(int i = 0; i < allLxfmlParts.Length; i++)
                allLxfmlParts[i] = allParts[i].lxfmlPart;

            return allLxfmlParts;
        }
        #endregion

        /// <summary>
    	/// Generates the partial lxfml for this item, populating the XmlWriter
    	/// </summary>
    	/// <param name="xmlWriter"></param>
    	/// <returns>The Ref ID for the primary part, or -1 if not needed</returns>
    	public int GenerateLxfml(float offset, ref XmlWriter xmlWriter, ref int brickRefIdCounter, ref int partRefIdCounter, ref int boneRefIdCounter, ItemPart primary = null)
        {
            // Stays -1 when primary is null or is not one of this item's parts.
            var primPartRefID = -1;
            // The counters are shared by reference so that a caller writing several items gets IDs
            // that are unique across the whole document. Each brick uses one brick ID, and each
            // part uses one part ID and one bone ID. For example, starting at 0/0/0, bricks of 1
            // and 2 parts get brick IDs 0 and 1, part IDs 0 to 2 and bone IDs 0 to 2, and the
            // counters end at 2/3/3.
            foreach (var brick in this.bricks)
            {
                xmlWriter.WriteStartElement("Brick");
                xmlWriter.WriteAttributeString("refID", brickRefIdCounter.ToString());
                // The design ID is read back from the GameObject name, which SetupBaseItem sets
                // from the lxfml design ID.
                xmlWriter.WriteAttributeString("designID", brick.gameObject.name);

                foreach (var part in brick.parts)
                {
                    xmlWriter.WriteStartElement("Part");
                    xmlWriter.WriteAttributeString("refID", partRefIdCounter.ToString());
                    // Save the ref I.D, based on if this is the primary part
                    if (primary != null && primary == part)
                    {
                        primPartRefID = partRefIdCounter;
                    }
                    xmlWriter.WriteAttributeString("designID", part.gameObject.name);

                    // Materials?
                    var matString = part.GetMaterialsString();
                    // The attribute is written only when the part has materials; the decoration
                    // attribute below follows the same rule.
                    if (matString != string.Empty)
                        xmlWriter.WriteAttributeString("materials", matString);

                    // Decorations?
                    var decoString = part.GetDecorationsString();
                    if (decoString != string.Empty)
                        xmlWriter.WriteAttributeString("decoration", decoString);

                    // Each part gets exactly one Bone child, and the two end calls close the Bone
                    // and then the Part.
                    xmlWriter.WriteStartElement("Bone");
                    xmlWriter.WriteAttributeString("refID", boneRefIdCounter.ToString());
                    xmlWriter.WriteAttributeString("transformation", part.GetBoneTransformationString(offset));
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();

                    ++boneRefIdCounter;
                    ++partRefIdCounter;
                }

                xmlWriter.WriteEndElement();
                ++brickRefIdCounter;
            }

            return primPartRefID;
        }
        public void SetupCollisionItem()
        {
            // Requires bricks and draft to be set, because volume creation reads every part and
            // looks up geometry through the draft.
            this.CollisionItem = new CollisionItem(this);

            this.CollisionItem.CreatePartCollisionVolumes();
        }

        /// <summary>
        /// Setup when there isn't a base article. We need to setup one manually.
        /// </summary>
        public void SetupBaseItem()
        {
            // Builds one ItemBrick GameObject for each lxfml brick and one ItemPart child for each
            // of its parts.
            ItemBrick[] allBricks = new ItemBrick[draft.lxfml.bricks.Length];
            for (int i = 0; i < allBricks.Length; i++)
            {
                var brick = draft.lxfml.bricks[i];
                var first = false;


                var brickGO = new GameObject(brick.designId);
                var itemBrick = brickGO.AddComponent<ItemBrick>();
                itemBrick.parts = new ItemPart[brick.parts.Length];
                // Int32.Parse throws a FormatException if the brick design ID is not an integer.
                itemBrick.designId = Int32.Parse(brick.designId);
                for (int j = 0; j < brick.parts.Length; j++)
                {
                    var lxfmlPart = brick.parts[j];
                    var partID = lxfmlPart.designId;
                    var partGO = new GameObject(partID);
                    partGO.SanitizeName();
                    var part = partGO.AddComponent<ItemPart>();
                    part.lxfmlPart = lxfmlPart;
                    // Only the first bone sets the part's pose, because the loop breaks after one
                    // pass; a part with no bones keeps the default origin pose.
                    foreach (var bone in lxfmlPart.bones)
                    {
                        partGO.transform.position = bone.position;
                        partGO.transform.rotation = bone.rotation;
                        break;
                    }
                    // The brick takes the pose of its first part, set before any parenting.
                    // Assigning transform.parent keeps world poses, so each part stays where its
                    // bone put it.
                    if (!first)
                    {
                        brickGO.transform.position = partGO.transform.position;
                        brickGO.transform.rotation = partGO.transform.rotation;
                        first = true;
                    }

                    partGO.transform.parent = brickGO.transform;

                    itemBrick.parts[j] = part;
                }

                allBricks[i] = itemBrick;
            }

            this.AddBricks(allBricks);
        }

        /// <summary>
        /// Adds the bricks given to this creation. The bricks are expected to have
        /// already been initialized correctly.
        /// </summary>
        /// <param name="allBricks">The bricks to add</param>
        public ItemPart AddBricks(ItemBrick[] allBricks, Lxfml.BrickGroup markerGroup = null)
        {
            // The root is chosen as follows. With one brick and no marker group, the root is that
            // brick's first part. Otherwise the root is the part whose refId equals the marker
            // group's first partRef, using the group passed in or else the draft's first group.
            // With several bricks and no groups, the root stays null and the item's transform is
            // left unchanged.
            ItemPart theNewRoot = null;
            // Set the world transform equal to the root part's transform (or the marker group's part)
            this.bricks = allBricks;

            if (markerGroup == null)
            {
                if (this.bricks.Length == 1)
                {
                    theNewRoot = this.bricks[0].parts[0];
                    this.transform.position = theNewRoot.transform.position;
                    this.transform.rotation = theNewRoot.transform.rotation;
                }
                else if (this.draft.lxfml.groups != null)
                {
                    markerGroup = this.draft.lxfml.groups[0];
                }
            }

            if (markerGroup != null)
            {
                foreach (var brick in this.bricks)
                {
                    foreach (var part in brick.parts)
                    {
                        // Break leaves only the part loop, so the scan continues over the
                        // remaining bricks.
                        if (part.lxfmlPart.refId == markerGroup.partRefs[0])
                        {
                            theNewRoot = part;
                            this.transform.position = theNewRoot.transform.position;
                            this.transform.rotation = theNewRoot.transform.rotation;
                            break;
                        }
                    }
                }
            }

            // Parent all bricks to this item
            foreach (var brick in this.bricks)
            {
                // Parenting happens after the item has moved onto the root, and parenting keeps
                // world poses, so brick local poses end up relative to the root part.
                brick.transform.parent = this.transform;
            }

            return theNewRoot;
        }

        #region Getting/Setting Transformations/Connections

        /// <summary>
        /// Collects every field of the given type across all parts in brick order; the result is
        /// empty when none match.
        /// </summary>
        public List<ConnectionField> GetConnectionsForItemType(ItemType type)
        {
            List<ConnectionField> foundFields = new List<ConnectionField>();
            foreach (var brick in this.bricks)
            {
                foreach (var part in brick.parts)
                {
                    foreach (var field in part.childFields)
                    {
                        if (field.FieldItemType == type)
                        {
                            foundFields.Add(field);
                        }
                    }
                }
            }
            return foundFields;
        }

        /// <summary>
        /// Returns the first field that matches both the type and the ID in brick-then-part order,
        /// or null if none does.
        /// </summary>
        public ConnectionField GetConnectionForItemType(ItemType type, int ID)
        {
            foreach (var brick in this.bricks)
            {
                foreach (var part in brick.parts)
                {
                    foreach (var field in part.childFields)
                    {
                        if (field.FieldItemType == type && field.ID == ID)
                        {
                            return field;
                        }
                    }
                }
            }
            return null;
        }
		#endregion
	}
}
