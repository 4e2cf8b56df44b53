/*
 * Turns an asset bundle of facial expression textures plus a text recipe into named texture lists
 * in frame order. OnFinishedSuccessful reads the bundle, sorts its assets into textures and text,
 * and fails unless both kinds are present. ReadExpressions then groups the textures by name. Once
 * ReadBundle succeeds, the bundle is unloaded on every path, but the textures are kept until
 * UnloadResources destroys them.
 */
using LEGO.Base;
using LEGO.Base.Assets;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LEGO.AB.Model
{
    public sealed class FacialExpressionAsset : BundleAsset
    {
        /// <summary>
        /// Keyed by the texture name up to its first dot; each list is in frame-number order.
        /// </summary>
        public Dictionary<string, List<Texture2D>> AnimationFrames { get; private set; }
        public string ExpressionRecipe { get; private set; }

        public FacialExpressionAsset(AssetArgs args, AssetBundle ab = null) : base(args, ab)
        {
            AnimationFrames = new Dictionary<string, List<Texture2D>>();

            if (ab != null)
            {
                OnFinishedSuccessful();
            }
        }

        private void ReadExpressions(List<Texture2D> expressionFrames)
        {
            // Sorts numerically on the text after the first dot: "blink.10" gives Substring(6, 2)
            // = 10, so it comes after "blink.2". A name with no dot or a non-numeric suffix makes
            // int.Parse throw.
            var orderedFrames = expressionFrames.OrderBy(d => int.Parse(d.name.Substring(d.name.IndexOf(".") + 1, d.name.Length - 1 - d.name.IndexOf("."))));
            foreach (var frame in orderedFrames)
            {
                var frameName = frame.name;
                frameName = frameName.Substring(0, frameName.IndexOf("."));
                if (!AnimationFrames.ContainsKey(frameName))
                {
                    AnimationFrames[frameName] = new List<Texture2D>();
                }
                AnimationFrames[frameName].Add(frame);
            }
        }

        public override bool OnFinishedSuccessful()
        {
            if (ReadBundle())
            {
                try
                {
                    var assets = Bundle.LoadAllAssets();
                    var expressionFrames = new List<Texture2D>();

                    foreach (var asset in assets)
                    {
                        if (asset is Texture2D)
                        {
                            expressionFrames.Add(asset as Texture2D);
                        }
                        else if (asset is TextAsset)
                        {
                            var txtAsset = asset as TextAsset;
                            // If the bundle holds several text assets, the last one enumerated
                            // becomes the recipe.
                            ExpressionRecipe = asset is TextAsset ? txtAsset.text : null;
                        }
                    }

                    // The load needs at least one texture and a recipe; an empty recipe string
                    // still passes.
                    if (expressionFrames.Count == 0 || ExpressionRecipe == null)
                    {
                        UnloadAssetBundle();
                        Asset.Tracking?.RecordWrongAssetError(GetType(), Args);
                        LEGOLogger.LogWarning("Can't load required data from FacialExpressionAsset ID '{0}'", Args.ID);
                        return false;
                    }

                    ReadExpressions(expressionFrames);

                    UnloadAssetBundle();
                    return true;
                }
                catch
                {
                    // Any exception, including a bad frame name, ends in the unload and warning
                    // below and a false result.
                    Asset.Tracking?.RecordWrongAssetError(GetType(), Args);
                }

                UnloadAssetBundle();
                LEGOLogger.LogWarning("FacialExpressionAsset '{0}' failed postprocessing", Args.ID);
            }
            return false;
        }

        public override void UnloadResources()
        {
            UnloadAssetBundle();
            foreach (var animation in AnimationFrames)
            {
                foreach (var frame in animation.Value)
                {
                    Object.DestroyImmediate(frame, true);
                }
            }

            AnimationFrames.Clear();
        }
    }
}
