using System;
using System.Xml;
using LEGO.Base;
using LEGO.Base.Assets;
using LEGO.Base.Model;
using LEGO.Base.Storage;
using LEGO.DBILib;
using UnityEngine;

namespace LEGO.Frontend
{
    /// <summary>
    /// Makes models from instruction files for ModelGeneratorService: a draft per order, then a
    /// GameObject holding one SceneBrick a brick. Bricks load by the load method it was initialized
    /// with; on the web it first reads the configuration's endpoints and the bundle manifest.
    /// </summary>
    public class ModelGenerator : MonoBehaviour
    {
        const string AppName = "Base";

        private BaseAssetProvider _provider;

        public void Initialize(LoadMethod method, Action<bool> onInitialized)
        {
            LEGOApplication.SetupPlatformTag();
            var manifest = new BundleManifest(AppName);
            _provider = new BaseAssetProvider(method, AppName, manifest);
            if (method != LoadMethod.WEB)
            {
                onInitialized?.Invoke(true);
                return;
            }

            Asset configuration = _provider.ConfigurationAsset();
            RequestOperator.Instance.ScheduleMany(new[] { configuration }, null, 1, status =>
            {
                if (status != EntityStatus.Complete)
                {
                    onInitialized?.Invoke(false);
                    return;
                }
                ReadEndpoints(((XmlAsset)configuration).XmlText);
                Asset manifestAsset = _provider.BundleManifestAsset();
                RequestOperator.Instance.ScheduleMany(new[] { manifestAsset }, null, 1, manifestStatus =>
                {
                    if (manifestStatus == EntityStatus.Complete)
                        manifest.LoadFromAsset((XmlAsset)manifestAsset);
                    onInitialized?.Invoke(manifestStatus == EntityStatus.Complete);
                });
            });
        }

        /// <summary>
        /// Each child of configuration/endpoints is an endpoint under its element name.
        /// </summary>
        static void ReadEndpoints(string configurationXml)
        {
            XmlNode endpoints = configurationXml.GetXmlDocument().SelectSingleNode("configuration/endpoints");
            if (endpoints == null)
                return;
            foreach (XmlNode endpoint in endpoints.ChildNodes)
            {
                if (endpoint.NodeType == XmlNodeType.Element)
                    BaseEndpoints.AddEndpoint(endpoint.LocalName, endpoint.InnerText);
            }
        }

        /// <summary>
        /// The file comes by the order's load method, its bricks by the generator's.
        /// </summary>
        public ModelDraft MakeModel(LoadMethod method, string url, string skuId, string vxId)
        {
            return new ModelDraft(_provider, method, url, skuId, vxId);
        }

        /// <summary>
        /// Hands back the model, or null when the draft or one of its bricks failed.
        /// </summary>
        public void LoadModel(ModelDraft draft, Action<GameObject> onLoaded)
        {
            RequestOperator.Instance.ScheduleSingle(draft, (status, entity) =>
            {
                if (!draft.IsComplete())
                {
                    onLoaded(null);
                    return;
                }
                var model = new GameObject("Model");
                try
                {
                    foreach (var pair in draft.BricksMap)
                    {
                        if (pair.Value == null)
                            continue;
                        var brickObject = new GameObject(pair.Key.Design.Id.ToString());
                        brickObject.transform.SetParent(model.transform, true);
                        brickObject.AddComponent<SceneBrick>().Setup(pair.Value, pair.Key, true);
                    }
                }
                catch (Exception e)
                {
                    LEGOLogger.LogError<Exception>("Model could not be built: {0}", e.Message);
                    Destroy(model);
                    model = null;
                }
                onLoaded(model);
            });
        }
    }
}
