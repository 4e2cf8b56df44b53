using System;
using System.Collections.Generic;
using System.Linq;
using LEGO.Base.Assets;
using LEGO.Base.Model;
using LEGO.DBILib;
using LEGO.Frontend;
using UnityEngine;

namespace LEGO.Base
{
    /// <summary>
    /// Persistent service that queues model orders until the generator has initialized, then hands
    /// each order its draft and model, and frees bundle assets that no loaded model still uses.
    /// </summary>
    [RequireComponent(typeof(ModelGenerator))]
    [RequireComponent(typeof(RequestOperator))]
    public class ModelGeneratorService : MonoBehaviour
    {
        //Orders apply to calls on the ModelGeneratorService and include the set up arguments needed.
        private class ModelOrder
        {
            public string url;
            public LoadMethod method;
            public Action<GameObject> finishedGO;
            public Action<ModelDraft> finishedDraft;
            public string SkuId;
            public string VxId;
        }

        public enum ServiceState
        {
            Awake,
            InitSuccess,
            InitFail
        }

        //Prefab name
        const string GENERATOR_PREFAB = "Base/Prefabs/LEGOModelGenerator";

        //Set in the prefab
        public LoadMethod MainLoadMethod = LoadMethod.WEB;

        private readonly Dictionary<GameObject, ModelDraft> _draftMap = new Dictionary<GameObject, ModelDraft>();

        //Initializing asychronously so the GameObject(me) 'may' still be loading when the first Order comes in. 
        //So we store it here until the Init callback and then start processing any orders that are waiting.
        //Make it static so it can be set from StartAndOrder before the instance is even ready.
        private static readonly List<ModelOrder> Orders = new List<ModelOrder>();
        private ModelGenerator _modelGenerator;

        //Called when the generator finishes initializing
        private Action<bool> _onBaseInitialized;

        //We need to remember the state and handle appropriately in subsequent calls
        private static ServiceState _state = ServiceState.Awake;

        //Keep this static so initial orders don't need to wait for instantiation
        private static ModelGeneratorService Instance;

        private void Awake()
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            _modelGenerator = GetComponent<ModelGenerator>();
            _onBaseInitialized += OnBaseInit;
        }

        private void Start()
        {
            // Resets the state so a retry after a failed init starts again from Awake.
            _state = ServiceState.Awake;
            _modelGenerator.Initialize(MainLoadMethod, _onBaseInitialized);
            
        }

        private void OnBaseInit(bool success) //OnBaseInit is set only coming from Awake/Start and only fires once each time the service is instantiated
        {
            //Calls come in before waiting for play so orders get processed here as soon as this is ready.
            _state = success ? ServiceState.InitSuccess : ServiceState.InitFail;
            ProcessOrders(success);
        }

        public static void PlaceModelOrder(string url, LoadMethod method, Action<GameObject> finishedGO, Action<ModelDraft> finishedDraft, string SkuId = "", string VxId = "")
        {
            ModelOrder moOrder = new ModelOrder {url = url, method = method, finishedDraft = finishedDraft, finishedGO = finishedGO, SkuId = SkuId, VxId = VxId};
            // When the state is still Awake, the order just waits; OnBaseInit will process it.
            Orders.Add(moOrder); //Orders span sessions too and won't get processed until init finishes.

            //If we have no instance we need to get one
            if (Instance == null)
            {
                var generator = LEGO.Base.Assets.AssetCache.GetLazyLoadResourceEntity<GameObject>(GENERATOR_PREFAB);
                Instantiate(generator);
            }
            else
            {
                //Because this is a service we'll hold onto this generator through different sessions
                //It will not be reset until the game is closed.
                //So once it has been instantiated we just need to get the orders pushed through.
                switch (_state)
                {
                    case ServiceState.InitSuccess:
                        Instance.ProcessOrders(true);
                        break;
                    case ServiceState.InitFail:
                        // A failed init is retried, and the queued orders are handled once it
                        // reports back.
                        Instance.Start();
                        break;
                }
            }
        }

        /// <summary>
        /// Requires a live instance. Objects not in the map, including models that failed to load,
        /// are ignored.
        /// </summary>
        public static void UnloadModel(GameObject modelGo)
        {
            if (Instance._draftMap.ContainsKey(modelGo))
            {
                ModelDraft md = Instance._draftMap[modelGo];
                if (md != null)
                {
                    Instance.UnloadDraft(md);
                }

                Instance._draftMap.Remove(modelGo);
            }
        }

        /// <summary>
        /// The draft map is left as is, so later UnloadModel calls on these objects still find
        /// their entries.
        /// </summary>
        public static void UnloadAllModels()
        {
            foreach (var item in Instance._draftMap)
            {
                if (item.Value != null)
                {
                    item.Value.UnloadResources();
                }
            }
            LEGO.Base.Assets.AssetCache.ClearCache();
        }

        public static void CancelModelOrders()
        {
            Orders.Clear();
			RequestOperator.Instance.StopDownloads();
		}

        void ProcessOrders(bool initSuccess)
        {
            // Iterates over a copy of the shared static list, so a callback may place or cancel an
            // order while this loop runs.
            List<ModelOrder> pendingOrders = new List<ModelOrder>(Orders);
            Orders.Clear();
            foreach (ModelOrder order in pendingOrders)
            {
                if (initSuccess)
                {
                    //We can't get the Draft unless it's sync and we can't get the model unless it's async
                    //So we'll do them separately rather than passing a delegate off to the generator.
                    ModelDraft resultDraft = _modelGenerator.MakeModel(order.method, order.url, order.SkuId, order.VxId);
                    _modelGenerator.LoadModel(resultDraft, resultGO =>
                    {
                        if (resultGO != null)
                        {
                            // Only models that loaded successfully are tracked; a failed load
                            // frees its draft straight away.
                            _draftMap.Add(resultGO, resultDraft);
                        }
                        else
                        {
                            resultDraft.UnloadResources();
                            LEGO.Base.Assets.AssetCache.ClearCache();
                        }
                        order.finishedGO(resultGO);
                    });
                    // The draft callback can run before the model callback, since LoadModel may
                    // finish later.
                    order.finishedDraft(resultDraft);
                }
                else
                {
                    // After a failed init, orders receive a null draft and their model callback is
                    // never called.
                    order.finishedDraft(null);
                }
            }
        }

        //SceneMgr holds onto bags and needs to Destroy the game object after this call.
        private void UnloadDraft(ModelDraft draft)
        {
            // This assumes the map still holds the draft being unloaded, so a count of one means
            // no other model shares its assets.
            if (_draftMap.Count == 1)
            {
                draft.UnloadResources();
            }
            else //We cannot unload PartDrafts, StyleDrafts, or BundleAssets until we check that no other macros in the scene need them.
            {
                HashSet<BundleAsset> otherBundleAssetsInScene = new HashSet<BundleAsset>();
                foreach (var sceneMacroModelPr in _draftMap)
                {
                    if (!ReferenceEquals(sceneMacroModelPr.Value, draft))
                    {
                        HashSet<BundleAsset> tempAssets = new HashSet<BundleAsset>();
                        sceneMacroModelPr.Value.CollectConstituentAssets(ref tempAssets);
                        otherBundleAssetsInScene.UnionWith(tempAssets);
                    }
                }

                HashSet<BundleAsset> unloadAssets = new HashSet<BundleAsset>();
                draft.CollectConstituentAssets(ref unloadAssets);

                // Only assets that no other tracked model collects are unloaded.
                var unusedBundleAssets = unloadAssets.Except(otherBundleAssetsInScene);

                foreach (var assetToUnload in unusedBundleAssets)
                {
                    assetToUnload.UnloadResources();
                }

                // The brick drafts return to Init so they can be loaded again later.
                draft.SetBrickDraftsState(EntityStatus.Init);
            }

            LEGO.Base.Assets.AssetCache.ClearCache();
        }
    }
}
