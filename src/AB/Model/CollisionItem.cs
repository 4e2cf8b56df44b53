/*
 * Builds and queries the trigger-free collision volumes of one BaseItem.
 * CreatePartCollisionVolumes reads each part's geometry XML through the item's draft and creates a
 * child named "CollisionPart" under every part, holding Box and Sphere collider objects. The other
 * methods find those folders again with Transform.Find and set their layer, active state or static
 * flag, merge their bounds, or run physics overlap checks. Because those lookups expect the folder
 * to exist, CreatePartCollisionVolumes must run first, which BaseItem.SetupCollisionItem does.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LEGO.Base;
using System.Xml;
using System.Globalization;
namespace LEGO.AB.Model
{
    /// <summary>
    /// The CollisionItem is a base item instance. The collision item has no smartness, it just
    /// builds the collision parts for all base item parts and serves as a container of that info
    /// </summary>
    public class CollisionItem
    {
        /// <summary>
        /// The item whose bricks and parts are walked by every method here.
        /// </summary>
        public BaseItem bi;
        public enum CollisionState
        {
            NotTested,
            Colliding,
            NotColliding
        }
        // The state of collisions for this item
        private CollisionState collisionState;

        // The items colliding with this item
        public HashSet<CollisionItem> collidingItems;

        // Scale factor applied to the collider bounds
        public static float Tolerance = 0.85f;

        public CollisionItem(BaseItem bi)
        {
            // Starts empty; CollisionPart trigger callbacks add the items they touch.
            this.collidingItems = new HashSet<CollisionItem>();
            this.bi = bi;
        }

        /// <summary>
        /// Sets the layer only on the individual collider objects, not on the CollisionPart folder
        /// or the part itself.
        /// </summary>
        public void SetLayer(int layer)
        {
            foreach(var brick in bi.bricks)
            {
                foreach(var part in brick.parts)
                {
                    Transform collisionFolder = part.transform.Find("CollisionPart");
                    foreach(Transform collisionPart in collisionFolder)
                    {
                        collisionPart.gameObject.layer = layer;
                    }
                }
            }
        }

        // Returns the bounds that encapsulates all collision volumes for this item
        public Bounds GetColliderBounds()
        {
            // With no colliders this returns a default Bounds, with center and size both zero.
            Bounds b;
            b = new Bounds();

            List<Bounds> allBounds = new List<Bounds>();
            foreach (var brick in bi.bricks)
            {
                foreach (var part in brick.parts)
                {
                    Transform collisionFolder = part.transform.Find("CollisionPart");
                    foreach(Transform collisionPart in collisionFolder)
                    {
                        allBounds.Add(collisionPart.GetComponent<Collider>().bounds);
                    }
                }
            }

            if(allBounds.Count > 0)
            {
                // Seeding from the first collider's bounds keeps the world origin out of the
                // result, which it would not be if encapsulation started from the default Bounds.
                b = allBounds[0];
                for (int i = 1; i < allBounds.Count; i++)
                {
                    b.Encapsulate(allBounds[i]);
                }
            }

            return b;
        }

        /// <summary>
        /// Returns true if the collision item contains a collision that intersects the layer mask
        /// </summary>
        public bool TestAgainstLayer(int layerParam)
        {
            // Returns on the first collider that overlaps anything on the layer. The argument is a
            // layer index shifted into a one-bit mask, so layer 8 gives the mask 256.
            foreach (var brick in bi.bricks)
            {
                foreach (var part in brick.parts)
                {
                    Transform collisionFolder = part.transform.Find("CollisionPart");
                    foreach (Transform collisionPart in collisionFolder)
                    {
                        Collider collider = collisionPart.GetComponent<Collider>();
                        if (collider is BoxCollider)
                        {
                            // Half extents come from localScale, which CreatePartCollisionVolumes
                            // sets to the full box size because a default BoxCollider is one unit
                            // wide.
                            if (Physics.CheckBox(collisionPart.position, collisionPart.localScale / 2, collisionPart.rotation, 1 << layerParam))
                            {
                                return true;
                            }
                        }
                        else if (collider is SphereCollider)
                        {
                            var sphereCollider = (collider as SphereCollider);
                            Vector3 lossy = collisionPart.lossyScale;
                            // The largest absolute lossy scale axis turns the local radius into a
                            // world radius. For example, radius 0.5 under a lossy scale of (0.4,
                            // 0.2, 0.3) gives 0.2.
                            float worldRadius = sphereCollider.radius * Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.y), Mathf.Abs(lossy.z));
                            if (Physics.CheckSphere(collisionPart.TransformPoint(sphereCollider.center), worldRadius, 1 << layerParam))
                            {
                                return true;
                            }
                        }


                    }
                }
            }
            return false;
        }

        public void SetCollidingPartsState(bool state)
        {
            foreach (var brick in bi.bricks)
            {
                foreach (var part in brick.parts)
                {
                    foreach (Transform collisionPart in part.transform.Find("CollisionPart"))
                        collisionPart.gameObject.SetActive(state);
                }
            }
        }

        public void SetStaticColliders(bool state)
        {
            foreach (var brick in bi.bricks)
            {
                foreach (var part in brick.parts)
                {
                    foreach (Transform collisionPart in part.transform.Find("CollisionPart"))
                    {
                        collisionPart.gameObject.isStatic = state;
                    }
                }
            }
        }

        /// <summary>
        /// Create collision parts for the bricks of this item
        /// </summary>
        public void CreatePartCollisionVolumes()
        {
            // The lookup requires bi.draft, and every part's GameObject name must resolve to a
            // BrickGeometryAsset. Any other asset type makes the cast null and the MetaXml access
            // throws.
            List<ItemPart> allParts = bi.GetAllParts();
            foreach (ItemPart part in allParts)
            {

                // Create a new GameObject to hold the collision geometry
                GameObject go = new GameObject("CollisionPart");
                Transform tr = go.transform;
                tr.transform.parent = part.transform;
                tr.transform.localPosition = Vector3.zero;
                tr.transform.localRotation = Quaternion.identity;

                var designIdAsset = bi.draft.GetBundleAssetWithID(part.gameObject.name);

                string xml = (designIdAsset as Base.Assets.BrickGeometryAsset).MetaXml;
                // If the XML has no LEGOPrimitive/Collision node, parentNode is null and the loop
                // below throws.
                XmlDocument xmlDocument = OtherExtensions.GetXmlDocument(xml);
                XmlNode parentNode = xmlDocument.SelectSingleNode("LEGOPrimitive/Collision");
                var i = -1;
                foreach (XmlNode childNode in parentNode)
                {
                    i++;
                    GameObject container = null;
                    switch (childNode.Name)
                    {
                        case "Box":

                            // The attributes are parsed with the invariant culture, so "0.5" reads
                            // the same under any locale. A missing attribute makes Attributes[...]
                            // null, and the Value access throws. The sizes are doubled to become
                            // the full box scale.
                            float sX = Convert.ToSingle(childNode.Attributes["sX"].Value, CultureInfo.InvariantCulture) * 2;
                            float sY = Convert.ToSingle(childNode.Attributes["sY"].Value, CultureInfo.InvariantCulture) * 2;
                            float sZ = Convert.ToSingle(childNode.Attributes["sZ"].Value, CultureInfo.InvariantCulture) * 2;
                            Vector3 localScale = new Vector3(sX, sY, sZ);
                            float angle = Convert.ToSingle(childNode.Attributes["angle"].Value, CultureInfo.InvariantCulture);
                            float ax = Convert.ToSingle(childNode.Attributes["ax"].Value, CultureInfo.InvariantCulture);
                            float ay = Convert.ToSingle(childNode.Attributes["ay"].Value, CultureInfo.InvariantCulture);
                            float az = Convert.ToSingle(childNode.Attributes["az"].Value, CultureInfo.InvariantCulture);
                            // Only tx is negated; ty and tz are used as read.
                            float tx = -Convert.ToSingle(childNode.Attributes["tx"].Value, CultureInfo.InvariantCulture);
                            float ty = Convert.ToSingle(childNode.Attributes["ty"].Value, CultureInfo.InvariantCulture);
                            float tz = Convert.ToSingle(childNode.Attributes["tz"].Value, CultureInfo.InvariantCulture);
                            Vector3 localPos = new Vector3(tx, ty, tz);

                            Vector3 unityAxis = new Vector3(ax, ay, az);
                            Quaternion rotation = Quaternion.AngleAxis(angle, unityAxis);

                            // Change lxfml angles to unity angles
                            var lxfmlAngles = rotation.eulerAngles;
                            // With angle 0, the Euler angles are (0,0,0) and become (0,-180,0), a
                            // half turn about Y.
                            Vector3 reOrientedRotation = new Vector3(-lxfmlAngles.x, -lxfmlAngles.y - 180f, lxfmlAngles.z);
                            Quaternion quatRotation = Quaternion.Euler(reOrientedRotation);

                            container = new GameObject("BoxCollider" + i);
                            container.AddComponent<BoxCollider>();

                            container.transform.parent = tr;
                            // Tolerance shrinks every box uniformly; with the default 0.85, a
                            // parsed size of 2 becomes 1.7.
                            container.transform.localScale = localScale * Tolerance;
                            container.transform.localRotation = quatRotation;
                            container.transform.localPosition = localPos;
                            break;
                        case "Sphere":
                            // A default SphereCollider has radius 0.5, so scaling by twice the
                            // parsed radius restores that radius before Tolerance. For example,
                            // radius 0.4 gives scale 0.8 × 0.85 = 0.68 and a local radius of 0.34.
                            float radius = Convert.ToSingle(childNode.Attributes["radius"].Value, CultureInfo.InvariantCulture) * 2;
                            float xS = -Convert.ToSingle(childNode.Attributes["tx"].Value, CultureInfo.InvariantCulture);
                            float yS = Convert.ToSingle(childNode.Attributes["ty"].Value, CultureInfo.InvariantCulture);
                            float zS = Convert.ToSingle(childNode.Attributes["tz"].Value, CultureInfo.InvariantCulture);
                            Vector3 sphereVector = new Vector3(xS, yS, zS);

                            container = new GameObject("SphereCollider" + i);
                            container.AddComponent<SphereCollider>();


                            container.transform.parent = tr;
                            container.transform.localPosition = sphereVector;
                            container.transform.localScale = Vector3.one * radius * Tolerance;
                            break;
                        // Collision node types other than Box and Sphere create no collider.
                        default:
                            break;
                    }
                }
            }
        }
    }
}
