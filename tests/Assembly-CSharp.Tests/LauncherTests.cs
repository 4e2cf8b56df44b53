// Drives the launcher scene (the project's TesterStarter) through the engine stand-in's player loop.
using System.Collections.Generic;
using LEGO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The assembly attribute above turns off test parallelization, so every test class in this
    /// assembly runs one test at a time against the same static SceneManager and EnginePlayer
    /// state.
    /// </summary>
    public class LauncherTests
    {
        [Fact]
        public void DbixButtonLoadsEntryPointDbix()
        {
            Example.Scenes.RegisterAll();
            var loaded = new List<string>();
            // Records each loaded scene's name in load order, so the final check can see both the
            // launcher and the scene it switched to.
            UnityAction<Scene, LoadSceneMode> onLoaded = (scene, mode) => loaded.Add(scene.name);
            SceneManager.sceneLoaded += onLoaded;
            try
            {
                SceneManager.LoadScene("EntryPoint_Standalone");
                // One frame is enough for the launcher to draw its buttons; ButtonsDrawn lists
                // their labels in the order drawn.
                EnginePlayer.RunFrame();
                Assert.Equal(new[] { "AvatarBuilder", "Brick Validator", "DBIX" }, EnginePlayer.ButtonsDrawn);

                EnginePlayer.QueueClick("DBIX");
                // Two frames are run so the queued click and the scene load it triggers have both
                // taken effect before the checks.
                EnginePlayer.RunFrame();
                EnginePlayer.RunFrame();

                Assert.Equal(new[] { "EntryPoint_Standalone", "EntryPoint_DBIX" }, loaded);
                Assert.Equal("EntryPoint_DBIX", SceneManager.GetActiveScene().name);
                // No TesterStarter remains, so the DBIX scene replaced the launcher instead of
                // being added beside it.
                Assert.Null(Object.FindObjectOfType<TesterStarter>());
            }
            finally
            {
                // Removing the handler in finally stops it from recording later tests' scene
                // loads, even when an assert above fails.
                SceneManager.sceneLoaded -= onLoaded;
            }
        }
    }
}
