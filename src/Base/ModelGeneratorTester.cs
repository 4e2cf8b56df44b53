/*
 * An on-screen test panel that orders models from web, file system, Resources and StreamingAssets
 * sources through ModelGeneratorService, keeps the returned GameObjects, shows the latest draft's
 * progress, and can unload one model, unload all models, or cancel orders. OnFinishGO and
 * OnFinishDraft are passed as callbacks with every order; each new draft replaces the last one
 * shown.
 */
using LEGO.Base.Model;
using System;
using System.Collections.Generic;
using LEGO.Base;
using LEGO.Base.Assets;
using UnityEngine;
using UnityEngine.Networking;

namespace LEGO.Base
{
	public class ModelGeneratorTester : MonoBehaviour
	{
		private ModelDraft _lastDraft;
		/// <summary>
		/// Models are appended in arrival order, so the single-unload button always removes the
		/// oldest.
		/// </summary>
		private readonly List<GameObject> _allModels = new List<GameObject>();

		private void OnFinishGO(GameObject modelResult)
		{
			if (modelResult != null)
			{
				_allModels.Add(modelResult);
			}
			else
			{
				// A null result is only logged and is not added to the list.
				Debug.LogWarning("Failed loadng model");
			}
		}

		private void OnFinishDraft(ModelDraft draft)
		{
			_lastDraft = draft;
		}

		private void OnGUI()
		{
			GUI.skin.label.fontSize = 30;
			GUI.skin.button.fontSize = 30;
			
			GUILayout.BeginArea(new Rect(0, 0, Screen.width, Screen.height));
			GUILayout.BeginVertical();
			if (_lastDraft != null)
			{
				// The draft's progress value is multiplied by 100 for display.
				GUILayout.Label("Model Progress -> " + (_lastDraft.Progress() * 100));
			}
			
			//---------------------------------------

			if (GUILayout.Button("PlaceModelOrder via WEB", GUILayout.ExpandHeight(true)))
			{
				string url = "https://models.example/bundles/model/vx1004120_41364_a/generic";
				
				// Each button sends the same SKU and VX ids; the path form follows the load
				// method: a URL for WEB, a file with extension for FILESYSTEM and StreamingAssets,
				// and no extension for Resources, whose load paths omit it.
				ModelGeneratorService.PlaceModelOrder(url, LoadMethod.WEB, OnFinishGO, OnFinishDraft, "41364", "VX1004120");
			}

			//---------------------------------------

			if (GUILayout.Button("PlaceModelOrder via file system", GUILayout.ExpandHeight(true)))
			{
				ModelGeneratorService.PlaceModelOrder("BaseExample/DemoBuggy.lxfml", LoadMethod.FILESYSTEM, OnFinishGO, OnFinishDraft, "41364", "VX1004120");
			}

			//---------------------------------------
			
			if (GUILayout.Button("PlaceModelOrder via Resources", GUILayout.ExpandHeight(true)))
			{
				ModelGeneratorService.PlaceModelOrder("BaseExample/DemoBuggy", LoadMethod.RESOURCES, OnFinishGO, OnFinishDraft, "41364", "VX1004120");
			}
			
			//---------------------------------------
			
			if (GUILayout.Button("PlaceModelOrder via StreamingAssets", GUILayout.ExpandHeight(true)))
			{
				ModelGeneratorService.PlaceModelOrder("BaseExample/DemoBuggy.xml", LoadMethod.STREAMING_ASSETS, OnFinishGO, OnFinishDraft, "41364", "VX1004120");
			}
			
			//---------------------------------------

			if (GUILayout.Button("Unload Single Model Resources", GUILayout.ExpandHeight(true)) && _allModels.Count > 0)
			{
				var goModel = _allModels[0];
				// The service unloads its resources for the model before the object is destroyed,
				// and UnloadUnusedAssets then frees assets that nothing references any more.
				ModelGeneratorService.UnloadModel(goModel);
				GameObject.Destroy(goModel);
				_allModels.RemoveAt(0);

				Resources.UnloadUnusedAssets();
			}

			//---------------------------------------

			if (GUILayout.Button("Unload All Models Resources", GUILayout.ExpandHeight(true)))
			{
				ModelGeneratorService.UnloadAllModels();
				foreach (var goModel in _allModels)
				{
					GameObject.Destroy(goModel);
				}

				_allModels.Clear();

				Resources.UnloadUnusedAssets();
			}

			//---------------------------------------

			if (GUILayout.Button("Stop Downloads", GUILayout.ExpandHeight(true)))
			{
				ModelGeneratorService.CancelModelOrders();
			}
			
			//---------------------------------------
			
			GUILayout.EndVertical();
			GUILayout.EndArea();
		}
	}
}
