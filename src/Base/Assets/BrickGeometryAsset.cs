/*
 * Holds a brick's geometry GameObject plus optional metadata XML and textures, taken from an asset
 * bundle or wrapped around an already loaded GameObject. OnFinishedSuccessful reads the bundle,
 * swaps in custom geometry when a lazy-load resource exists for the part, optionally scales and
 * offsets the geometry, and then hands the bundle off for unloading. Custom geometry objects are
 * shared, so a static set keeps them from being postprocessed twice, and UnloadResources does not
 * destroy them.
 */
namespace LEGO.Base.Assets
{
  using System.Collections.Generic;
  using UnityEngine;

  public sealed class BrickGeometryAsset : BundleAsset
  {
    public BrickGeometryAsset(AssetArgs args, AssetBundle ab = null)
        : base(args, ab)
    {
        // A bundle supplied up front is processed at once; without one, ReadBundle has to take it
        // from WebRequest when OnFinishedSuccessful runs.
        if (ab != null)
        {
            OnFinishedSuccessful();
        }
    }

    /// <summary>
    /// Create asset from loose file
    /// </summary>
    /// <param name="fbxGeom"></param>
    public BrickGeometryAsset(GameObject fbxGeom) : base(new AssetArgs { ID = fbxGeom == null ? null : fbxGeom.name }, null)
    {
      if (fbxGeom != null)
      {
          FbxGeom = fbxGeom;
          EntityStatus = EntityStatus.Complete;
      }
      else
      {
          // We don't store assets that uses null for their AssetArgs
          Args = null;
      }
    }

    public static bool ScaleDownBricks;

    public GameObject FbxGeom { get; private set; }
    public string MetaXml { get; private set; }
    public Texture2D ShellNormalMap { get; private set; }
    public Texture2D AlphaMap { get; private set; }
    public bool CustomGeometry { get; private set; }

    public static bool OffsetDecorationSurfaces = false;

    // Cached custom geometry is shared, so it is postprocessed only once.
    private static readonly HashSet<GameObject> ProcessedCustomGeometry = new HashSet<GameObject>();

    // Check if we have custom geometry for the particular part
    private void HandleCustomGeometry()
    {
        // The path is appName, then the custom geometry folder, then the part ID.
        var abName = System.IO.Path.Combine(Args.appName, AssetCache.CUSTOM_GEOM_PATH, Args.ID);
        var customGeomFbx = AssetCache.GetLazyLoadResourceEntity<GameObject>(abName);
        if (customGeomFbx != null)
        {
            CustomGeometry = true;
            FbxGeom = customGeomFbx;
        }
    }

    public override bool OnFinishedSuccessful()
    {
        if (ReadBundle())
        {
            try
            {
                FbxGeom = Bundle.LoadAsset<GameObject>(Args.ID);
                MetaXml = Bundle.LoadAsset<TextAsset>(Args.ID + "_meta")?.text;

                // The shell normal map is loaded only when LEGOApplication.MemorySize exceeds
                // 1024; otherwise ShellNormalMap stays null.
                if (LEGOApplication.MemorySize > 1024)
                {
                    ShellNormalMap = Bundle.LoadAsset<Texture2D>("shell");
                }

                AlphaMap = Bundle.LoadAsset<Texture2D>("alpha");

                // Replace with custom geometry
                HandleCustomGeometry();

                // Either the geometry or the metadata alone is enough for success, and the asset
                // is rejected only when both are missing.
                if (FbxGeom == null && MetaXml == null)
                {
                    UnloadAssetBundle();
                    Tracking?.RecordWrongAssetError(GetType(), Args);
                    LEGOLogger.LogWarning("Can't load required data from BrickGeometryAsset ID '{0}'", Args.ID);
                    return false;
                }

                // HashSet.Add returns false for an object already in the set, so a second asset
                // that resolves to the same custom GameObject skips scaling and offsetting instead
                // of shrinking it by 0.006 again. Non-custom geometry is processed whenever the
                // flags are set.
                bool alreadyProcessed = CustomGeometry && !ProcessedCustomGeometry.Add(FbxGeom);

                if (ScaleDownBricks && !alreadyProcessed)
                {
                    Utils.ScaleDownTransform(FbxGeom, 0.006f);
                }

                if (OffsetDecorationSurfaces && !alreadyProcessed)
                {
                    OffsetSurfaces(FbxGeom);
                }

                UnloadAssetBundle();
                return true;
            }
            catch
            {
                Tracking?.RecordWrongAssetError(GetType(), Args);
            }

            UnloadAssetBundle();
            LEGOLogger.LogWarning("BrickGeometryAsset '{0}' failed postprocessing", Args.ID);
        }
        return false;
    }

    private static void OffsetSurfaces(GameObject fbxGeom)
    {
        if (fbxGeom != null && fbxGeom.transform.childCount > 0)
        {
            var meshes = fbxGeom.GetComponentsInChildren<MeshFilter>(true);

            foreach (var mesh in meshes)
            {
                // Only meshes whose parent name starts with Decoration are moved, each vertex
                // 0.0033 units along its normal, so (0, 0, 0) with normal (0, 1, 0) becomes (0,
                // 0.0033, 0); the shared mesh is edited in place and its bounds are recalculated.
                if (mesh.transform.parent.gameObject.name.StartsWith("Decoration", System.StringComparison.InvariantCulture))
                {
                    var newMesh = mesh.sharedMesh;
                    var vertices = newMesh.vertices;
                    var normals = newMesh.normals;

                    for (int i = 0; i < vertices.Length; ++i)
                    {
                        vertices[i] += normals[i] * 0.0033f;
                    }

                    newMesh.vertices = vertices;
                    newMesh.RecalculateBounds();
                    mesh.sharedMesh = newMesh;
                }
            }
        }
    }

    public override void UnloadResources()
    {
        UnloadAssetBundle();

        // Objects are destroyed only when CustomGeometry is false; with it set, the geometry and
        // both textures stay alive with their references kept, and ProcessedCustomGeometry still
        // holds the object.
        if (FbxGeom != null && !CustomGeometry)
        {
            Object.DestroyImmediate(FbxGeom, true);
            FbxGeom = null;
        }

        if (ShellNormalMap != null && !CustomGeometry)
        {
            Object.DestroyImmediate(ShellNormalMap, true);
            ShellNormalMap = null;
        }

        if (AlphaMap != null && !CustomGeometry)
        {
            Object.DestroyImmediate(AlphaMap, true);
            AlphaMap = null;
        }

        MetaXml = null;
        EntityStatus = EntityStatus.Init;
    }
  }
}
