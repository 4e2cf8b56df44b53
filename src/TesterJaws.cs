/*
 * Loads one fixed SKU in standalone mode and lists its submodels as buttons in an immediate-mode
 * GUI. Start creates the DBIXManager, and SetupDBIX initializes it, obtains configuration directly
 * or through the Rig callback, and hooks the manager's events. ConfigurationReceived requests the
 * SKU from streaming assets, and its completion callback fills the submodel list that OnGUI draws.
 * The component's enabled flag gates OnGUI, and with it the GUI: it is off at startup and while a
 * model runs, and on again once configuration arrives or the DBIX exits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LEGO.Base;
using LEGO.Base.Assets;
using LEGO.DBIX;
using LEGO.AB;

public class TesterJaws : Tester
{
	[SerializeField]
	DBIXAppSettings DbixAppConfig;

	DBIXManager _DbixManager;
	Vector2 _scrollPos;
	List<string> _modelsList;

	bool _soundOn = true;

	void Start()
	{
		LEGOApplication.StandaloneMode = true;
        // disable default tester at start, this tester is only enabled after dbix is loaded
        enabled = false;

        if (_DbixManager == null)
        {
            _DbixManager = new DBIXManager(DbixAppConfig);
            // With the integration hub, SetupDBIX is passed as a callback to SetupIntegrationHub;
            // otherwise it runs at once.
            if (UseIntegrationHub)
            {
                SetupIntegrationHub(SetupDBIX);
            }
            else
            {
                SetupDBIX();
            }
        }
	}

    protected override void EnableDebug()
    {
        if (DebugUI.Instance == null)
        {
            Instantiate(DbixAppConfig.DebugCanvasPrefab);
        }
    }

    void SetupDBIX()
    {
        _DbixManager.Init();

        if (UseIntegrationHub)
        {
            // If Rig is unset under the hub, ConfigurationReceived is never called, so the tester
            // stays disabled and no SKU loads.
            if (Rig != null)
            {
                Rig(ConfigurationReceived);
            }
        }
        else
        {
            ConfigurationReceived();
        }
        
        // In the direct path LoadSku has already been called by the time these handlers are
        // attached.
        InitDbixEvents();
    }

    void ConfigurationReceived()
    {
        // Enabling here lets OnGUI draw the top buttons while the SKU is still loading; the
        // submodel list waits for DbixManagerInitialized.
        enabled = true;
        var args =  new DBIXManager.DBIXArgs
        {
            LoadMethod = LoadMethod.STREAMING_ASSETS,
            Environment = WebBackend.NONE, 
            Locale = ChosenLocale, 
            SkuId = "75253", 
            Franchise = "Jaws",
            SoundEnabled = IsSoundEnabled
        };

        if (ToggleActiveBridge != null)
        {
            ToggleActiveBridge(false);
        }
        
        _DbixManager.LoadSku(args, DbixInitializationDone);
    }

	/// <summary>
	/// The success flag is not checked; the submodel names are read whatever the outcome.
	/// </summary>
	void DbixInitializationDone(bool success)
	{
		// Get all the submodels in the sku
		_modelsList = _DbixManager.GetSubmodelsNames();
	}

	void LoadModel(string submodel)
	{
        DbixApplication.Instance.AddFranchise("Jaws", "JawsID");
        // The path loads with the current _soundOn, which the GUI toggle or AudioStateChanged may
        // have changed.
        _DbixManager.LoadPathFromSubmodel(pathName: null, modelName: submodel, soundOn: _soundOn);
	}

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
		if (ABBridge != null)
		{
			Destroy(ABBridge);
		}

        // enabled default tester from dbix tester to be able to load another model (or sku)
        enabled = true;
    }

    void TrackState(string statename)
    {
        // Both tracking methods drop the event when no handler is attached; navigation events
        // carry an empty dictionary.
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

	#region GUI_METHODS
	void OnGUI()
	{
		// The initial 20 is always overwritten. Size scales with the shorter screen side against
		// 1080: FontSize 30 on 1920x1080 gives 30, on 720x1280 gives 20.
		int textSize = 20;

		// Use 1080 as a reference heigh / width  to get screen Width - Height relation
		if (Screen.width > Screen.height)
		{
			textSize = (int)((Screen.height / 1080f) * FontSize);
		}
		else
		{
			textSize = (int)((Screen.width / 1080f) * FontSize);
		}

		GUI.skin.button.fontSize = textSize;
		GUI.skin.label.fontSize = textSize;
		GUI.skin.textField.fontSize = textSize;
		GUI.skin.label.alignment = TextAnchor.MiddleRight;


		// The area starts a twentieth of the width and a fifteenth of the height in, and shrinks
		// by a tenth in each dimension.
		GUILayout.BeginArea(new Rect(Screen.width / 20, Screen.height / 15, Screen.width - Screen.width / 10, Screen.height - Screen.height / 10));
		GUILayout.BeginHorizontal();

		if (GUILayout.Button("Clear asset caches"))
		{
			// Clear cache to test normal download workflow 
			_DbixManager.ClearAssetCache();
		}

		if (GUILayout.Button("Clear Sku progress"))
		{
			// Clear SKu progress
			_DbixManager.ResetAllSkuProgress();
		}

		if (GUILayout.Button("Sound " + ((_soundOn) ? "ON" : "OFF")))
		{
			_soundOn = !_soundOn;
		}

		GUILayout.EndHorizontal();

		_scrollPos = GUILayout.BeginScrollView(_scrollPos, GUILayout.ExpandHeight(true), GUILayout.ExpandWidth(true));
		GUILayout.BeginVertical();
		if (_DbixManager.DbixManagerInitialized)
		{ 
			foreach (string submodel in _modelsList)
			{
				GUILayout.BeginHorizontal();

				if (GUILayout.Button(submodel, GUILayout.ExpandHeight(true)))
				{
					// Disabling stops OnGUI for the rest of the session with the model; OnDBIXExit
					// turns it back on.
					LoadModel(submodel);

                    // disable default tester to not interfere with input events
                    enabled = false;
                }

				// Completion percentage
				if (GUILayout.Button("Reset : " + _DbixManager.GetSubmodelProgress(submodel).ToString("0.00"), GUILayout.ExpandHeight(true)))
				{
					// Reset model progrss
					_DbixManager.ResetSubmodelProgress(submodel);
				}

				GUILayout.EndHorizontal();

			}
		}
		GUILayout.EndVertical();
		GUILayout.EndScrollView();
		// Every Begin call above must be closed in reverse order, or GUILayout reports layout
		// errors.
		GUILayout.EndArea();
	}
	#endregion
}
