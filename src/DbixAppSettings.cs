/*
 * A build configuration asset created from the Create menu. It holds flags and prefabs for scene
 * loading, the debug canvas, logging level, SKU loading options, onboarding and the
 * choose-your-path screen.
 */
using UnityEngine;
using LEGO.Base;

/// <summary>
/// An App Settings file containing configuration for the build. 
/// </summary>
[CreateAssetMenu(fileName = "AppSettings", menuName = "LEGO/Create App Settings File")]
public class DBIXAppSettings : ScriptableObject
{
    [Header("Scene Management")]
    public bool UseEntryScene = true;
    public string EntryPointScene = string.Empty;
    public bool CleanupOnExit = true;

    [Space]
    public bool LoadScenesAdditively = false;
    public bool ShowLoadingScreen = true;
    public GameObject StepPanelUIPrefab;

    [Header("Debug")]
    public GameObject DebugCanvasPrefab;

    [Header("Other")]
    public bool UseSimpleBagLogic = false;
    /// <summary>
    /// Defaults to the Error category.
    /// </summary>
    public LEGOLogger.LogCategory LogLevel = LEGOLogger.LogCategory.Error;
    public GameObject DbixApplicationPrefab;


    [Header("SKU Settings")]
    public bool LoadSubmodelCover = true;
    public bool LoadPathCover = true;
    public bool UseBrickRevisioning = true;
    public bool UseConfigurationAsset = true;
    public bool UseBrickFirstPartTransformation = true;
    public bool InterruptProgressOnFail = true;

    [Header("Onboarding")]
    public bool HasOnboarding = true;
    public int MaxOnboardingStep = 3;

    [Header("UI Settings")]
    public bool HasChooseYourPath = true;

}
