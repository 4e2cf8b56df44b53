/*
 * Holds the scene names that callers pass to the scene manager, as the sample above shows, so
 * every loader shares one string per scene.
 */
using UnityEngine;

/// <summary>
/// Sample to call it:
/// UnityEngine.SceneManagement.SceneManager.LoadScene(Scenes.SCENE_DBIX_MAIN);
/// </summary>
namespace LEGO.DBIX
{
	/// <summary>
	/// Scenes are loaded by name, so each value must match its scene's name exactly.
	/// </summary>
	public static class Scenes
	{
		// entry points
		public readonly static string SCENE_ENTRY_LL = "EntryPoint_LL";
		public readonly static string SCENE_INTEGRATION_HUB = "IntegrationHub";
		public readonly static string SCENE_ENTRY_DBIX = "EntryPoint_DBIX";
		public readonly static string SCENE_ENTRY_JAWS = "EntryPoint_JAWS";
		public readonly static string SCENE_DBIX_MAIN = "DBIXMain";
		public readonly static string SCENE_DBIX_CYP = "DBIX_CYP";
	}
}
