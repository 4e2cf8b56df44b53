/*
 * A launcher menu with three buttons that load the avatar builder, brick validator and DBIX
 * scenes, replacing the current scene. Font size follows the shorter screen side, and the brick
 * validator switches rotation to landscape once its scene has loaded.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LEGO
{
	public class TesterStarter : MonoBehaviour
	{
		private void OnGUI()
		{
			int fontSize;
			// Scales to 50 at a shorter side of 1080 pixels, so 1920x1080 gives 50 and 1280x720
			// gives 33 after truncation.
			if (Screen.width > Screen.height)
			{
				fontSize = (int) (Screen.height / 1080f * 50f);
			}
			else
			{
				fontSize = (int) (Screen.width / 1080f * 50f);
			}

			GUI.skin.button.fontSize = fontSize;
			GUI.skin.label.fontSize = fontSize;
			GUI.skin.textField.fontSize = fontSize;
			GUI.skin.label.alignment = TextAnchor.MiddleRight;

			// Leaves 25-pixel side margins; the top offset uses integer division of the height by
			// 6, plus 125.
			GUILayout.BeginArea(new Rect(25f, Screen.height / 6 + 125, Screen.width - 50f, Screen.height - Screen.height / 6 - 150f));

			if (GUILayout.Button("AvatarBuilder", GUILayout.ExpandHeight(true)))
			{
				SceneManager.LoadScene("EntryPoint_AB", LoadSceneMode.Single);
			}

			if (GUILayout.Button("Brick Validator", GUILayout.ExpandHeight(true)))
			{
				// Loads asynchronously so the orientation settings are applied only after the new
				// scene has finished loading.
				AsyncOperation loadOperation = SceneManager.LoadSceneAsync("BrickValidator", LoadSceneMode.Single);
				loadOperation.completed += op =>
				{
					Screen.autorotateToPortrait = false;
					Screen.autorotateToPortraitUpsideDown = false;
					Screen.autorotateToLandscapeRight = true;
					Screen.autorotateToLandscapeLeft = true;

					if (Screen.orientation != ScreenOrientation.LandscapeLeft && Screen.orientation != ScreenOrientation.LandscapeRight)
					{
						// Forcing LandscapeLeft first turns the screen to landscape; switching
						// back to AutoRotation then lets it rotate between the two landscape
						// sides.
						Screen.orientation = ScreenOrientation.LandscapeLeft;
						Screen.orientation = ScreenOrientation.AutoRotation;
					}
				};
			}

			if (GUILayout.Button("DBIX", GUILayout.ExpandHeight(true)))
			{
				SceneManager.LoadScene("EntryPoint_DBIX", LoadSceneMode.Single);
			}

			GUILayout.EndArea();
		}
	}
}
