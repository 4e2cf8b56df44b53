using System;
using System.Collections.Generic;
using LEGO.Base;
using LEGO.Base.Assets;
using LEGO.DBIX;
using UnityEngine;

public class TesterJawsClean : Tester
{
	[SerializeField]
	DBIXAppSettings DBIXAppSettings;

	DBIXManager _DbixManager;
	Vector2 _scrollPos;
	List<string> _modelsList;

    bool _soundOn = true;

	/// <summary>
	/// The tester stays disabled until DbixInitializationDone, because OnGUI reads _modelsList and
	/// the manager.
	/// </summary>
	void Start()
	{
        // disable default tester at start, this tester is only enabled after dbix is loaded
        enabled = false;

		if (_DbixManager == null)
		{
			_DbixManager = new DBIXManager(DBIXAppSettings);
			// Init and event subscription both happen before LoadSku, so the handlers are attached
			// before any load callback.
			_DbixManager.Init();
            InitDbixEvents();

			var args = new DBIXManager.DBIXArgs
			{
				LoadMethod = LoadMethod.STREAMING_ASSETS,
				Environment = WebBackend.NONE,           
				Locale = ChosenLocale,
				SkuId = "75253",
				Franchise = "Jaws",
                SoundEnabled = IsSoundEnabled
            };
			
			_DbixManager.LoadSku(args, DbixInitializationDone);
		}
	}
	#region GUI_METHODS

    protected override void EnableDebug()
    {
        if (DebugUI.Instance == null)
        {
            Instantiate(DBIXAppSettings.DebugCanvasPrefab);
        }
    }

    /// <summary>
    /// The success flag is ignored. The list is taken and the GUI enabled even if loading failed.
    /// </summary>
    void DbixInitializationDone(bool success)
	{
		// Get all the submodels in the sku
		_modelsList = _DbixManager.GetSubmodelsNames();

        // enabled default tester from dbix tester to be able to load another model (or sku)
        enabled = true;
    }

	void LoadModel(string submodel)
	{
		DbixApplication.Instance.AddFranchise("Jaws", "JawsID");
		_DbixManager.LoadPathFromSubmodel(pathName: null, modelName: submodel, soundOn: _soundOn);
	}

	void OnGUI()
	{
		// Scale the font size against a 1080 reference on the shorter screen side
		int textSize = (int)((Mathf.Min(Screen.width, Screen.height) / 1080f) * FontSize);

		// The text size comes from the shorter screen side against 1080: at 1280x720 with FontSize
		// 20 it is 13.
		GUI.skin.button.fontSize = textSize;
		GUI.skin.label.fontSize = textSize;
		GUI.skin.textField.fontSize = textSize;
		GUI.skin.label.alignment = TextAnchor.MiddleRight;

		int marginX = Screen.width / 20;
		int marginY = Screen.height / 15;
		// The margins are 1/20 and 1/15 of the screen, and the area is 90% of each dimension.
		GUILayout.BeginArea(new Rect(marginX, marginY, Screen.width - Screen.width / 10, Screen.height - Screen.height / 10));

		GUILayout.BeginHorizontal();
		if (GUILayout.Button("Clear asset caches"))
		{
			_DbixManager.ClearAssetCache();
		}
		if (GUILayout.Button("Clear Sku progress"))
		{
			_DbixManager.ResetAllSkuProgress();
		}
		// Toggling affects only the soundOn value passed to the next LoadModel call.
		if (GUILayout.Button("Sound " + (_soundOn ? "ON" : "OFF")))
		{
			_soundOn = !_soundOn;
		}
		GUILayout.EndHorizontal();

		_scrollPos = GUILayout.BeginScrollView(_scrollPos, GUILayout.ExpandHeight(true), GUILayout.ExpandWidth(true));
		GUILayout.BeginVertical();
		// This guards the loop, since _modelsList is null until initialization completes.
		if (_DbixManager.DbixManagerInitialized)
		{
			foreach (string submodel in _modelsList)
			{
				GUILayout.BeginHorizontal();

				if (GUILayout.Button(submodel, GUILayout.ExpandHeight(true)))
				{
					// The tester is disabled while a model is shown. OnDBIXExit enables it again.
					LoadModel(submodel);

					// disable default tester to not interfere with input events
					enabled = false;
				}

				string progressText = _DbixManager.GetSubmodelProgress(submodel).ToString("0.00");
				if (GUILayout.Button("Reset : " + progressText, GUILayout.ExpandHeight(true)))
				{
					_DbixManager.ResetSubmodelProgress(submodel);
				}

				GUILayout.EndHorizontal();
			}
		}
		GUILayout.EndVertical();
		GUILayout.EndScrollView();
		GUILayout.EndArea();
	}
	#endregion


	#region DBIX_EVENTS

	void InitDbixEvents()
	{
		if (_DbixManager != null)
		{
			_DbixManager.OnDBIXSceneLoadedEvent += DBIXSceneLoaded;
			_DbixManager.OnDBIXExitEvent += OnDBIXExit; 
			_DbixManager.OnDBIXAudioStateChangedEvent += AudioStateChanged;
			_DbixManager.OnStateTrackedEvent += TrackState;
			_DbixManager.OnCustomTrackedEvent += TrackCustom;
        }
        else
		{
			Debug.LogError("DBIX Manager not initialized");
		}
    }
				
	/// <summary>
	/// Event when a new scene is loaded and ready to be used
	/// </summary>
	private void DBIXSceneLoaded()
	{
		Debug.Log("DBIX Scene Loaded");
	}
	/// <summary>
	/// Event when the Audio toggle has been changed
	/// </summary>
	/// <param name="soundOn"></param>
	private void AudioStateChanged(bool soundOn)
	{
		Debug.Log("Sound turned : " + soundOn);
        _soundOn = soundOn;
    }

	void OnDBIXExit()
	{
        // enabled default tester from dbix tester to be able to load another model (or sku)
        enabled = true;
    }
	
	#endregion

    void TrackState(string statename)
    {
        if (TrackNavigationEvent == null)
        {
            return;
        }

        TrackNavigationEvent(statename, new Dictionary<string, string>());
    }
    void TrackCustom(string statename, string[] keys, string[] values)
    {
        if (TrackActionEvent == null)
        {
            return;
        }

        TrackActionEvent(statename, Utils.PackToDictionary(keys, values));
    }

}
