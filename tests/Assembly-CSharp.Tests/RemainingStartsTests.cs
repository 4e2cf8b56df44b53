// The remaining starts: the launcher's brick validator against the web services' stand-in (bricks
// from WebData), its camera's gestures and its way back; the viewer's debug canvas from the web
// tester's debug button.
using System;
using System.IO;
using System.Linq;
using Backend;
using LEGO;
using LEGO.Base;
using LEGO.DBIX.UI;
using LEGO.Base.Model;
using LEGO.DBIX.Validator;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the constructor and Dispose wrap every single
    /// test.
    /// </summary>
    public class RemainingStartsTests : IDisposable
    {
        readonly BackendServer server;

        public RemainingStartsTests()
        {
            // Clears whatever the previous test left in the scene before the new backend and data
            // path are set up.
            EngineFixture.DestroyAll();
            // The backend serves the repository's WebData folder directly rather than a copy, as
            // WebServicesTests makes.
            server = Example.WebScenes.StartBackend(Path.Combine(EngineFixture.RepositoryRoot(), "tests", "Assembly-CSharp.Tests", "WebData"));
            // The returned path is not needed; the call matters because it points the engine's
            // data path at a fresh copy of Assets.
            EngineFixture.NewDataPath();
            Example.Scenes.RegisterAll();
        }

        public void Dispose()
        {
            EngineFixture.DestroyAll();
            // Clears UNITY_WEB_BASE so that it does not carry over into later tests.
            Environment.SetEnvironmentVariable("UNITY_WEB_BASE", null);
            server.Dispose();
        }

        // The launcher's Brick Validator button, then the brick asked for.
        static BrickValidator OpenValidator()
        {
            SceneManager.LoadScene(Example.Scenes.Launcher);
            EnginePlayer.RunFrame();
            EnginePlayer.QueueClick("Brick Validator");
            BrickValidator validator = null;
            // The assignment inside the condition keeps the found validator, so it can be
            // returned.
            EngineFixture.RunUntil(() => (validator = UnityEngine.Object.FindObjectOfType<BrickValidator>()) != null);
            // Waits for the player to go idle after the scene switch, so input queued next is not
            // mixed with the load.
            EngineFixture.RunUntil(() => EnginePlayer.IsIdle);
            return validator;
        }

        static void Ask(string id, string revision)
        {
            // Only queues text and a click; frames must run afterwards for the request to go out.
            EnginePlayer.QueueTextOn("ValidatorUI/BrickIdInputField", id);
            EnginePlayer.QueueTextOn("ValidatorUI/RevisionInputField", revision);
            EnginePlayer.QueueClickOn("ValidatorUI/GoButton");
        }

        /// <summary>
        /// The shown brick sits under an object named Root, so this stays null until a brick loads
        /// and after a failed load.
        /// </summary>
        static GameObject Shown() => GameObject.Find("Root");

        static GameObject ShowBrick()
        {
            OpenValidator();
            Ask("3001", "1");
            EngineFixture.RunUntil(() => Shown() != null);
            return Shown();
        }

        [Fact]
        public void BrickLoadsByIdAndRevisionAndShows()
        {
            GameObject root = ShowBrick();
            // Each log line reads "METHOD path?query -> status"; the id and revision typed into
            // the fields appear in the path and query.
            Assert.Contains("GET /bricks.example/api/v1/bricks/3001?Revision=1&Platform=android -> 200", server.Log);
            SceneBrick brick = root.GetComponentInChildren<SceneBrick>();
            Assert.Equal("3001", brick.name);
            Assert.Equal("1", brick.Brick.Design.Revision);
            // Single fails if the brick has no renderer or more than one, so the bundle's Shell is
            // its only one.
            Renderer shell = brick.GetComponentsInChildren<Renderer>().Single();
            Assert.Equal("Shell", shell.name);
            Assert.EndsWith("_ShinyPlastic", shell.sharedMaterial.name);
            // A successful load leaves the error label empty.
            Assert.Equal("", GameObject.Find("ValidatorUI/ErrorLabel").GetComponent<TextMeshProUGUI>().text);
        }

        [Fact]
        public void UnknownBrickReportsItsError()
        {
            OpenValidator();
            Ask("4242", "1");
            var label = GameObject.Find("ValidatorUI/ErrorLabel").GetComponent<TextMeshProUGUI>();
            EngineFixture.RunUntil(() => !string.IsNullOrEmpty(label.text));
            // A 404 from the backend shows this generic message and creates no Root.
            Assert.Equal("Something weird happened.", label.text);
            Assert.Null(Shown());
            Assert.Contains("GET /bricks.example/api/v1/bricks/4242?Revision=1&Platform=android -> 404", server.Log);
        }

        [Fact]
        public void GesturesZoomOrbitAndPan()
        {
            Transform root = ShowBrick().transform;
            Transform camera = GameObject.Find("ValidatorCamera").transform;

            // fingers closing: the camera backs away
            Example.RemainingStarts.Pinch(new Vector2(960, 540), 600, 200);
            EngineFixture.RunUntil(() => EnginePlayer.IsIdle);
            // Only requires that z has passed -1; the exact distance is not checked.
            Assert.True(camera.position.z < -1f);

            // one finger across: the brick turns about the up axis
            Example.RemainingStarts.Drag(1, new Vector2(700, 540), new Vector2(1100, 540));
            EngineFixture.RunUntil(() => EnginePlayer.IsIdle);
            // An orbit turns the root but leaves it at the origin, so a one-finger drag does not
            // pan.
            Assert.NotEqual(0f, root.eulerAngles.y);
            Assert.Equal(Vector3.zero, root.position);

            // two fingers up: the brick moves up
            Example.RemainingStarts.Drag(2, new Vector2(960, 400), new Vector2(960, 700));
            EngineFixture.RunUntil(() => EnginePlayer.IsIdle);
            // A two-finger drag from y 400 to 700 pans the root upward.
            Assert.True(root.position.y > 0f);
        }

        [Fact]
        public void BackReturnsToTheLauncher()
        {
            OpenValidator();
            EnginePlayer.QueueClickOn("ValidatorUI/BackButton");
            // Back unloads the validator and reloads the launcher, and screen autorotation to
            // portrait is turned on again.
            EngineFixture.RunUntil(() => UnityEngine.Object.FindObjectOfType<TesterStarter>() != null);
            Assert.Null(UnityEngine.Object.FindObjectOfType<BrickValidator>());
            Assert.True(Screen.autorotateToPortrait);
        }

        [Fact]
        public void DebugButtonOpensTheDebugCanvasWhichLogsStepsAndCounts()
        {
            // Reuses the web tester setup from WebServicesTests, fed with this backend's data
            // folder.
            WebServicesTests.OpenTester(server.DataFolder);
            EnginePlayer.QueueClickOn("TesterUI/AdvancedPanelButton");
            EnginePlayer.QueueClickOn("AdvancedPanel/DebugButton");
            EngineFixture.RunUntil(() => DebugUI.Instance != null);
            // When the debug canvas is active, the button's label changes to show it.
            Assert.Equal("Debug Button Active", GameObject.Find("AdvancedPanel/DebugButton").GetComponentInChildren<TextMeshProUGUI>().text);

            WebServicesTests.Search("10003");
            EngineFixture.RunUntil(() => UnityEngine.Object.FindObjectOfType<PathElement>() != null);
            EnginePlayer.QueueClickOn(UnityEngine.Object.FindObjectOfType<PathElement>().transform.Find("button").gameObject);
            Transform canvas = DebugUI.Instance.transform, log = canvas.Find("LogScrollView/Content");
            string Text(string name) => canvas.Find(name).GetComponent<TextMeshProUGUI>().text;
            // Waits until selecting the path card has reached step "1 / S1" on the canvas.
            EngineFixture.RunUntil(() => Text("currentStep") == "1 / S1");
            Assert.Equal("step:\n1", Text("currentChronoStep"));
            // Log lines are compared in order and as exact text, including the double space before
            // Missing.
            Assert.Equal(new[] { "DesignID -> 3001 | NM ->  Missing", "Now printing bricks in step : 0" },
                log.Cast<Transform>().Select(l => l.GetComponent<TextMeshProUGUI>().text));

            EnginePlayer.QueueClickOn("LogsButton");
            EngineFixture.RunUntil(() => EnginePlayer.IsIdle);
            // LogsButton makes the log's scroll view active.
            Assert.True(log.parent.gameObject.activeSelf);
            // The frame rate and vertex count are compared as exact strings; memory is checked
            // only by its prefix.
            Assert.Equal("FPS: 60.0", Text("fpsCounter"));
            Assert.Equal("Vertex: 0", Text("vertexCounter"));
            Assert.StartsWith("Mem: ", Text("memoryCounter"));

            EnginePlayer.QueueClickOn("ClearLogsButton");
            // ClearLogsButton removes every log line from the content.
            EngineFixture.RunUntil(() => log.childCount == 0);
        }
    }
}
