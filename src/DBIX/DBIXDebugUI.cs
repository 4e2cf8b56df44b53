/*
 * Runs a persistent debug overlay for the building-instructions player. It shows the current step,
 * lists normal-map sizes and sticker-sheet bundle hashes when a player loads, and logs bundle
 * hashes for each step's bricks on the web provider. It also shows FPS, memory and mesh counts.
 * Start subscribes to player initialization, and OnBiPlayerInitialized then caches the BiPlayer,
 * hooks step and exit events and runs OnBiLoaded. The toggle handlers store their values in fields
 * so OnBiLoaded can apply them to a player created later. ToggleLogs opens or closes the log view
 * and starts or stops the coroutine that refreshes the stats.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LEGO.Base;
using LEGO.Base.Assets;
using LEGO.DBILib;
using LEGO.DBIX.Model;
using LEGO.DBIX.Storage;
using TMPro;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.UI;

namespace LEGO.DBIX
{
    public class DBIXDebugUI : DebugUI
    {
		[SerializeField]
		public Toggle quickStepToggle;

        [SerializeField]
        public Toggle eopNumbersToggle;

       	[SerializeField]
       	public Toggle outlineColorToggle;

       	/// <summary>
       	/// Private and initialised to false, so the console dump of missing design IDs in
       	/// OnBiLoaded runs only when this is set to true.
       	/// </summary>
       	private bool LogAllMissingBricksInConsole = false;

        private BiPlayer _biPlayer;
        /// <summary>
        /// Snapshot of each brick's meshes, filled by GetAllMeshes when the log view opens and
        /// summed by UpdateMeshes.
        /// </summary>
        private Dictionary<StepBrick, Mesh[]> _brickMeshes;

        /// <summary>
        /// Both flags hold the last toggle state so it can be applied to StepPanelUI whenever a
        /// player finishes loading.
        /// </summary>
        private bool quickStep;
        private bool eopNumbers = true;

        private Coroutine updateCor;
        
        private void Awake()
        {
            // Only the first instance sets Instance, survives scene loads and gets the perma-panel
            // list. A later duplicate is left as it is here.
            if (Instance == null)
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
                permaPanelItems = new List<TextMeshProUGUI>();
            }
        }

        private void Start ()
		{
            DbixApplication.Instance.OnBiPlayerInitialized += OnBiPlayerInitialized;
            
			graphicsTier.text = Graphics.activeTier.ToString();

			// Each RemoveAllListeners before AddListener leaves the control with only this
			// handler, dropping any listeners wired earlier.
			toggleLogs.onClick.RemoveAllListeners();
			toggleLogs.onClick.AddListener(ToggleLogs);

			clearLogs.onClick.RemoveAllListeners();
			clearLogs.onClick.AddListener(ClearLogs);

            // The flags are seeded from the toggles' starting state, so the first OnBiLoaded
            // applies what the UI shows.
            quickStep = quickStepToggle.isOn;
			quickStepToggle.onValueChanged.RemoveAllListeners();
			quickStepToggle.onValueChanged.AddListener(QuickStepValueChanged);

            eopNumbers = eopNumbersToggle.isOn;
            eopNumbersToggle.onValueChanged.RemoveAllListeners();
            eopNumbersToggle.onValueChanged.AddListener(EOPNumbersValueChanged);

            outlineColorToggle.onValueChanged.RemoveAllListeners();
            outlineColorToggle.onValueChanged.AddListener(OutlineColorValueChanged);
            
        }
        
        private void OnBiPlayerInitialized()
        {
            // The player is cached here because OnPostStep and OnBiLoaded read it, and all these
            // handlers need it set first.
            _biPlayer = DbixApplication.Instance.BiPlayer;
            
            // Subscribe to BiPlayer events
            _biPlayer.OnPostStep += OnPostStep;
            // Removing before adding keeps one registration of the exit handler even if
            // initialization fires more than once.
            DbixApplication.Instance.OnExitBiPlayer -= OnExitBiPlayer;
            DbixApplication.Instance.OnExitBiPlayer += OnExitBiPlayer; 
            OnBiLoaded();
        }

        private void OnExitBiPlayer()
        {
            currentChronoStep.text = string.Empty;

            // The handler unsubscribes itself and is added again on the next player
            // initialization.
            DbixApplication.Instance.OnExitBiPlayer -= OnExitBiPlayer;
        }

        private void OnPostStep()
        {
            // ChronologicalIndex is zero-based and the addition runs before the string
            // concatenation. For example, index 4 shows "5 / " followed by the step name.
            currentStep.text = _biPlayer.CurrentBiStep.ChronologicalIndex + 1 + " / " + _biPlayer.CurrentBiStep.Name;
            currentChronoStep.text = ("step:\n" + (_biPlayer.CurrentBiStep.ChronologicalIndex + 1));

            // Per-step bundle logging happens only when the active provider is the web provider.
            if (DbixApplication.Instance.Provider is DbixWebAssetProvider)
            {
                LogBricksInStep();
            }
        }
        
        private void OnBiLoaded()
        {
            // These lines push the stored toggle values into the newly loaded player's step panel.
            DbixApplication.Instance.DbixUI.StepPanelUI.QuickStep = quickStep;

            DbixApplication.Instance.DbixUI.StepPanelUI.EopManager.EOPNumbers = eopNumbers;

            // Maps each design ID to its normal-map size text, or to null when the design has no
            // bump map.
            Dictionary<string, string> namsList = new Dictionary<string, string>();
            foreach (var stepBrick in _biPlayer.StepBricksList)
            {
                foreach (var renderer in stepBrick.Renderers)
                {
                    // Only renderers on objects named "Shell" are inspected.
                    if (renderer.gameObject.name.Equals("Shell"))
                    {
                        // The design ID is the parent object's name up to its first '-'. For
                        // example, "3001-2" gives "3001", and a name with no '-' is used whole.
                        string designId = renderer.transform.parent.gameObject.name.Split('-')[0];
                        // The first Shell seen for a design ID decides its entry, and later Shells
                        // of the same design are ignored.
                        if (!namsList.ContainsKey(designId))
                        {
                            // The entry is preset to null so that a material without a bump-map
                            // texture stays recorded as missing.
                            namsList[designId] = null;
                            var normalMap = renderer.sharedMaterial.GetTexture(Constants.SHADER_BUMP_MAP);
                            if (normalMap != null)
                            {
                                namsList[designId] = normalMap.width + " x " + normalMap.height;
                            }
                        }
                    }
                }
            }
            
            foreach (var  nm in namsList)
            {
                // Missing entries are logged as warnings with " Missing", and the rest as info
                // with "width x height".
                Log("DesignID -> " + nm.Key +
                    " | NM -> " + ((!string.IsNullOrEmpty(nm.Value))
                       ? nm.Value
                       : " Missing"),(string.IsNullOrEmpty(nm.Value) ? LogLevel.Warning : LogLevel.Info));
            }

            if (LogAllMissingBricksInConsole)
            {
                string designIdList = string.Empty;
	            foreach (var  nm in namsList)
	            {
		            if (string.IsNullOrEmpty(nm.Value))
		            {
			            // Builds one newline-separated list of the missing design IDs so they
			            // print in a single console entry.
			            designIdList += (nm.Key + Environment.NewLine);
		            }
	            }
	            Debug.Log(designIdList);
            }

            // The set keeps one entry per sticker asset ID, so a sheet shared by several bricks is
            // logged once.
            HashSet<string> stickerList = new HashSet<string>();
            foreach (var stepBrick in _biPlayer.StepBricksList)
            {
                if (stepBrick.Brick.IsStickerBrick())
                {

                    string stickerSheetId = stepBrick.Brick.GetStickerSheet().Id.ToString();
                    string stickerSheetRevision = stepBrick.Brick.GetStickerSheet().Revision;
                    // The asset ID joins SKU ID, VXID, sheet ID and sheet revision with
                    // underscores.
                    string stickerAssetID = DbixApplication.Instance.PathDraft.SKUID + "_" +
                                            DbixApplication.Instance.PathDraft.VXID + "_" + stickerSheetId + "_" +
                                            stickerSheetRevision;
                    stickerList.Add(stickerAssetID);
                }
            }

            foreach (var stickerName in stickerList)
            {
               // Looks up the cached sticker asset and its manifest bundle entry to log the bundle
               // hash.
               var stkAsset =  AssetCache.GetAsset<StickerSheetAsset>(stickerName);
                var stkBundle = DbixApplication.Instance.Manifest.GetBundleEntry(stkAsset);
                LEGOLogger.LogInfo("Sticker Sheet :'{0}' Revision : '{1}'  Hash : '{2}' ",stickerName,stkAsset.Args.revision,stkBundle.hash.ToString());
            }
        }

		private void QuickStepValueChanged (bool isOn)
		{
			// The value is stored even when DbixUI is null, so it still reaches the panel at the
			// next OnBiLoaded.
			quickStep = isOn;

            if (DbixApplication.Instance.DbixUI != null)
            {
                DbixApplication.Instance.DbixUI.StepPanelUI.QuickStep = quickStep;
            }
		}

        private void EOPNumbersValueChanged (bool isOn)
        {
            eopNumbers = isOn;

            if (DbixApplication.Instance.DbixUI != null &&
                DbixApplication.Instance.DbixUI.StepPanelUI.EopManager != null)
            {
                // Besides storing the flag, the counters and sticker layers are redrawn at once so
                // the change shows on the current step.
                DbixApplication.Instance.DbixUI.StepPanelUI.EopManager.EOPNumbers = eopNumbers;
                DbixApplication.Instance.DbixUI.StepPanelUI.EopManager.SetCounters(eopNumbers);
                DbixApplication.Instance.DbixUI.StepPanelUI.EopManager.SetStickerLayers(eopNumbers);
            }
        }

		private void OutlineColorValueChanged (bool isOn)
		{
			// isOn is not read here; each change of the toggle calls ToggleOutlineColors on the
			// step camera's GlowController.
			DbixApplication.Instance.StepCamera.GetComponent<GlowController>().ToggleOutlineColors();
		}

        private void UpdateFPS()
		{
			// Takes the inherited accumulators gathered since the last refresh and resets them, so
			// each reading covers one update interval.
			float fps = accum / frames;
			accum = 0;
			frames = 0;
			fpsCounter.text = "FPS: " + fps.ToString("0.0");
		}

        private void UpdateMeshes()
        {
	        int verticeCount = 0;
            int trianglesCount = 0;
            // With no snapshot taken both counts stay 0. Bricks that were destroyed or are
            // inactive in the hierarchy are skipped.
            if (_brickMeshes != null)
            {
                foreach (var stepBrick in _brickMeshes.Keys)
                {
                    if (stepBrick != null && stepBrick.gameObject.activeInHierarchy)
                    {
                        for (int i = 0; i < _brickMeshes[stepBrick].Length; i++)
                        {
                            verticeCount += _brickMeshes[stepBrick][i].vertexCount;
                            // Mesh.triangles holds three indices per triangle, so this sums index
                            // counts.
                            trianglesCount += _brickMeshes[stepBrick][i].triangles.Length;
                        }
                    }
                }
            }

            vertexCounter.text = "Vertex: " + verticeCount;
            trisCounter.text = "Tris: " + trianglesCount;
        }

        private void UpdateMemory()
        {
            // Values are bytes divided by 1,000,000 with integer division, so 2,500,000 bytes
            // shows as 2.
            memoryCounter.text = "Mem: " + (Profiler.GetTotalAllocatedMemoryLong ()/1000000) + " / " + (Profiler.GetTotalReservedMemoryLong()/1000000) + " MB";
        }

        private void GetAllMeshes()
        {
            // Rebuilds the snapshot from scratch on each call, with one array per StepBrick.
            _brickMeshes = new Dictionary<StepBrick, Mesh[]>();
            foreach (StepBrick stepBrick in _biPlayer.StepBricksList)
            {
                MeshFilter[] meshFilters = stepBrick.GetComponentsInChildren<MeshFilter>();
                SkinnedMeshRenderer[] skinMeshRenderer = stepBrick.GetComponentsInChildren<SkinnedMeshRenderer>();
                
                // Mesh-filter meshes fill the first slots, then skinned meshes fill the rest in
                // reverse order. With 2 filters and 3 skinned renderers, slots 2, 3 and 4 get
                // skinned meshes 2, 1 and 0.
                Mesh[] brickMesh = new Mesh[(meshFilters.Length+ skinMeshRenderer.Length)];

                int totalMeshes = meshFilters.Length + skinMeshRenderer.Length;
                for (int i = 0; i < totalMeshes; i++)
                {
                    if (i < meshFilters.Length)
                    {
                        brickMesh[i] = meshFilters[i].mesh;
                    }
                    else
                    {
                        brickMesh[i] = skinMeshRenderer[(totalMeshes - i - 1)].sharedMesh;
                    }
                }
                _brickMeshes.Add(stepBrick, brickMesh);
            }
        }

        /// <summary>
        /// Mesh counts are computed once when the coroutine starts. FPS and memory then refresh
        /// every updateInterval seconds until ToggleLogs stops it.
        /// </summary>
        IEnumerator CalculateValues()
        {
            // Calculate values in one frame run
            UpdateMeshes();

            while (true)
            {
                // Refresh values
                UpdateFPS();
                UpdateMemory();

                // Wait to update time
                yield return new WaitForSeconds(updateInterval);
            }
        }

        private void LogBricksInStep()
        {
            Log("Now printing bricks in step : " + _biPlayer.CurrentBiStep.ChronologicalIndex, LogLevel.Info);
            List <DBILib.Part> partList = new List<Part>();

            // Collects every part of the step's non-sticker bricks, without removing duplicates,
            // so a repeated part is logged once per occurrence.
            foreach (InBrick inBrick in _biPlayer.CurrentBiStep.InBricks)
            {
                if (!inBrick.Brick.IsStickerBrick())
                {
                    foreach (var part in inBrick.Brick.Parts)
                    {
                        partList.Add(part);
                    }
                }
            }

            foreach (Part part in partList)
            {
                // Geometry assets are keyed as "designId_revision".
                string id = part.Design.Id.ToString() + "_" + part.Design.Revision;
                BundleAsset geoAsset = AssetCache.GetAsset<BrickGeometryAsset>(id);
                var brickBundle = DbixApplication.Instance.Manifest.GetBundleEntry(geoAsset);
                LEGOLogger.LogInfo("VME Design : '{0}'  Hash : '{1}' ",part.Design.ToString(),brickBundle.hash.ToString());
               
			}
			
            // Distinct is lazily evaluated with InBrick's own equality, and it is enumerated again
            // by each later loop.
            var distinctBricks = _biPlayer.CurrentBiStep.InBricks.Distinct();
            List<Identifier> idList = new List<Identifier>();
            List<string> idListAsStrings = new List<string>();
            foreach (var brick in distinctBricks)
            {
                // Bricks whose decoration Id is 0 are skipped.
                if (brick.Brick.DecorationBrief.Id != 0)
                {
                    // Duplicates are found by Id alone, so a second brief with the same Id but
                    // another revision is not logged.
                    if (!idListAsStrings.Contains(brick.Brick.DecorationBrief.Id.ToString()))
                    {
                        idList.Add(brick.Brick.DecorationBrief);
                        idListAsStrings.Add(brick.Brick.DecorationBrief.Id.ToString());
                    }
                }
            }

            foreach (Identifier id in idList)
            {
                string decoId = id.Id.ToString() + "_" + id.Revision;
                BundleAsset decoAsset = AssetCache.GetAsset<CompoundDecorationAsset>(decoId);
                var decoBundle = DbixApplication.Instance.Manifest.GetBundleEntry(decoAsset);
                LEGOLogger.LogInfo("DecorationBriefId: '{0}' Revision '{1}' Hash : '{2}' ",decoAsset.Args.ID,decoAsset.Args.revision,decoBundle.hash.ToString());
            }

            List<DBILib.Part> variantParts = new List<Part>();
            foreach (var inBrick in distinctBricks)
            {
                if (inBrick.Brick.IsVariantBrick())
                {
                    foreach (var part in inBrick.Brick.Parts)
                    {
                        variantParts.Add(part);
                    }
                }
            }

            var variantList = variantParts.Distinct();
            foreach (Part variant in variantList)
            {
                // Variant-brick parts that carry no variant value are skipped. Variant geometry is
                // looked up as "variantId_revision".
                if (variant.Variant.HasValue)
                {
                    string id = variant.Variant.Value.Id.ToString() + "_" + variant.Variant.Value.Revision;
                    BundleAsset geoAsset = AssetCache.GetAsset<BrickGeometryAsset>(id);
                    var brickBundle = DbixApplication.Instance.Manifest.GetBundleEntry(geoAsset);
                    LEGOLogger.LogInfo("Variant  : '{0}'  Hash : '{1}' ", variant.Variant.ToString(),brickBundle.hash.ToString());
                }
            }
        }
        
        protected void ToggleLogs()
        {
            // Flips the log view's visibility. A vertical normalized position of 0 scrolls it to
            // the bottom, where the newest entries are.
            scrollRect.gameObject.SetActive(!scrollRect.gameObject.activeInHierarchy);
            scrollRect.verticalNormalizedPosition = 0f;

            if (scrollRect.gameObject.activeInHierarchy)
            {
                // Meshes are snapshotted only once a player and its brick list exist. Otherwise
                // the previous snapshot, or null, is counted.
                if (_biPlayer != null  && _biPlayer.StepBricksList != null)
                {
                    GetAllMeshes();
                }

                updateCor = StartCoroutine(CalculateValues());
            }
            else
            {
                // The coroutine handle from the last opening is stopped when the view closes.
                if (updateCor != null)
                {
                    StopCoroutine(updateCor);
                }
            }
        }
    }
}
