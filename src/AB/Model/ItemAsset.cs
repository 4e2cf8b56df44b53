/*
 * Reads an item bundle's "lxfml" and "meta" text assets into two XmlAsset properties, and succeeds
 * only when both have text. Every attempt that gets past ReadBundle unloads the bundle afterwards,
 * leaving just the two XmlAsset objects. UnloadResources only unloads the bundle.
 */
using LEGO.Base;
using LEGO.Base.Assets;
using UnityEngine;

namespace LEGO.AB.Model
{
    public sealed class ItemAsset : BundleAsset
    {
        public XmlAsset itemLxfml { get; set; }
        public XmlAsset itemMetaXml { get; set; }

        public override void UnloadResources()
        {
            UnloadAssetBundle();
        }

        public ItemAsset(AssetArgs args, AssetBundle ab = null) : base(args, ab)
        {
            if (ab != null)
            {
                OnFinishedSuccessful();
            }
        }

        public override bool OnFinishedSuccessful()
        {
            if (ReadBundle())
            {
                try
                {
                    // Each XmlAsset gets fresh args carrying only this asset's ID.
                    var argsLdd = new AssetArgs() { ID = Args.ID };

                    // LoadAsset returns null for a missing entry, and ?. then passes null text
                    // instead of throwing.
                    itemLxfml = new XmlAsset(argsLdd, Bundle.LoadAsset<TextAsset>("lxfml")?.text);

                    var argsMetaXml = new AssetArgs() { ID = Args.ID };

                    itemMetaXml = new XmlAsset(argsMetaXml, Bundle.LoadAsset<TextAsset>("meta")?.text);
                    if (itemLxfml.XmlText == null || itemMetaXml.XmlText == null)
                    {
                        UnloadAssetBundle();
                        Asset.Tracking?.RecordWrongAssetError(GetType(), Args);
                        LEGOLogger.LogWarning("Can't load required data from ItemAsset ID '{0}'", Args.ID);
                        return false;
                    }

                    UnloadAssetBundle();
                    return true;
                }
                catch
                {
                    // An exception falls through to the unload and warning below, so the method
                    // returns false.
                    Asset.Tracking?.RecordWrongAssetError(GetType(), Args);
                }

                UnloadAssetBundle();
                LEGOLogger.LogWarning("ItemAsset '{0}' failed postprocessing", Args.ID);
            }
            return false;
        }
    }
}
