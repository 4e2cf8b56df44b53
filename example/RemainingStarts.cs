// The start's remaining parts: the BrickValidator scene (the brick validator with its camera, its
// controls, the input manager and the request operator, as the scene file sets them; bricks from the
// brick service at the LIVE address), the gestures the options --swipe, --pan and --pinch queue,
// and what the validator shows, printed for the run's output. The viewer's debug canvas (the
// settings' DebugCanvasPrefab, which TesterDBIX's debug button opens): the panel DBIXDebugUI fills,
// with its log under a scroll view's content, and what it shows printed as it changes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LEGO.Base;
using LEGO.Base.Model;
using LEGO.DBIX;
using LEGO.DBIX.Validator;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Example.SceneWiring;
using static Example.WebScenes;

namespace Example
{
    public static class RemainingStarts
    {
        public const string BrickValidatorScene = "BrickValidator";

        public static void Register() => EnginePlayer.RegisterScene(BrickValidatorScene, BuildBrickValidator);

        // The settings' debug canvas prefab: the panel's texts, its two buttons and toggles (named
        // after the fields), and the log: lines (copies of LogLine) under LogScrollView/Content, the
        // view hidden until Logs is pressed.
        internal static void BuildDebugCanvas(GameObject go)
        {
            go.AddComponent<RectTransform>();
            go.AddComponent<Canvas>();
            var view = Child(go, "LogScrollView");
            var scroll = view.AddComponent<ScrollRect>();
            scroll.content = (RectTransform)Child(view, "Content").transform;
            view.SetActive(false);
            Add<DBIXDebugUI>(go, "toggleLogs", Control<Button>(go, "LogsButton", "Logs"), "clearLogs", Control<Button>(go, "ClearLogsButton", "Clear"),
                "scrollRect", scroll, "logLinePrefab", Prefab("LogLine", line => line.AddComponent<TextMeshProUGUI>()));
            go.AddComponent<DebugCanvasPrinted>();
        }

        // Prints the debug panel's texts (step, counters) and its log (lines, shown or not) as they change.
        class DebugCanvasPrinted : MonoBehaviour
        {
            readonly Dictionary<TextMeshProUGUI, string> shown = new Dictionary<TextMeshProUGUI, string>();
            string log = "";

            void LateUpdate()
            {
                foreach (Transform child in transform)
                {
                    var t = child.GetComponent<TextMeshProUGUI>();
                    if (t == null) continue;
                    // The memory counter changes with every refresh: only its first value is printed.
                    if (shown.TryGetValue(t, out string was) && was != t.text && (string.IsNullOrEmpty(was) || t.name != "memoryCounter")) Console.WriteLine($"DebugCanvas: {t.name} shows '{t.text?.Replace("\n", " ")}'");
                    shown[t] = t.text;
                }
                Transform view = transform.Find("LogScrollView");
                var lines = view.Find("Content").Cast<Transform>().Select(l => l.GetComponent<TextMeshProUGUI>().text).ToList();
                string l = $"log {(view.gameObject.activeSelf ? "shown" : "hidden")}, {lines.Count} lines" + string.Concat(lines.Select(x => "\n  " + x));
                if (l != log) Console.WriteLine("DebugCanvas: " + l);
                log = l;
            }
        }

        static void BuildBrickValidator()
        {
            new GameObject("RequestOperator").AddComponent<RequestOperator>();
            var input = new GameObject("InputManager");
            Add<InputManager>(input, "eopCanvasGroup", input.AddComponent<CanvasGroup>());
            var camera = new GameObject("ValidatorCamera");
            camera.AddComponent<Camera>();
            Child(camera, "Light").AddComponent<Light>();
            var validatorCamera = Add<ValidatorCamera>(camera);

            var ui = new GameObject("ValidatorUI", typeof(RectTransform));
            ui.AddComponent<Canvas>();
            var root = new GameObject("BrickValidator");
            root.SetActive(false);
            Add<BrickValidator>(root, "Environment", WebBackend.LIVE, "validatorCamera", validatorCamera,
                "brickId", Control<TMP_InputField>(ui, "BrickIdInputField"), "brickRevision", Control<TMP_InputField>(ui, "RevisionInputField"),
                "goButton", Control<Button>(ui, "GoButton", "Go"), "backButton", Control<Button>(ui, "BackButton", "Back"),
                "errorLabel", Control<TextMeshProUGUI>(ui, "ErrorLabel"));
            root.AddComponent<ValidatorPrinted>();
            root.SetActive(true);
        }

        // Gestures for the options: one finger dragged (--swipe), two fingers side by side dragged
        // (--pan), two fingers about a point moved apart or together (--pinch), over `frames` frames.
        public static void Drag(int fingers, Vector2 from, Vector2 to, int frames = 10)
        {
            var offset = new Vector2(60f, 0f);
            Vector2 At(int finger, Vector2 p) => fingers == 1 ? p : p + (finger == 0 ? -offset : offset);
            Fingers(fingers, f => At(f, from), (f, s) => At(f, Vector2.Lerp(from, to, s)), frames);
        }

        public static void Pinch(Vector2 centre, float fromDistance, float toDistance, int frames = 10)
        {
            Vector2 At(int finger, float d) => centre + new Vector2(finger == 0 ? -d / 2f : d / 2f, 0f);
            Fingers(2, f => At(f, fromDistance), (f, s) => At(f, Mathf.Lerp(fromDistance, toDistance, s)), frames);
        }

        static void Fingers(int count, Func<int, Vector2> start, Func<int, float, Vector2> at, int frames)
        {
            Touch[] Each(TouchPhase phase, Func<int, Vector2> where) =>
                Enumerable.Range(0, count).Select(f => new Touch { fingerId = f, phase = phase, position = where(f) }).ToArray();
            EnginePlayer.QueueTouches(Each(TouchPhase.Began, start));
            for (int i = 1; i <= frames; i++)
            {
                float s = (float)i / frames;
                EnginePlayer.QueueTouches(Each(TouchPhase.Moved, f => at(f, s)));
            }
            EnginePlayer.QueueTouches(Each(TouchPhase.Ended, f => at(f, 1f)));
        }

        public static Vector2 Point(string xy)
        {
            float[] v = xy.Split(',').Select(float.Parse).ToArray();
            return new Vector2(v[0], v[1]);
        }

        // Prints the brick the validator shows (its parts' materials, where it stands), the camera,
        // and the error label, as they change once no finger is down.
        class ValidatorPrinted : MonoBehaviour
        {
            static readonly FieldInfo RootField = typeof(BrickValidator).GetField("root", BindingFlags.Instance | BindingFlags.NonPublic);
            string shown = "", error = "";

            void LateUpdate()
            {
                var validator = GetComponent<BrickValidator>();
                string e = validator.errorLabel.text ?? "";
                if (e != error) Console.WriteLine($"Validator: error label '{e}'");
                error = e;
                if (Input.touchCount > 0) return;
                var root = (GameObject)RootField.GetValue(validator);
                Transform cam = validator.validatorCamera.transform;
                string s = $"camera at {cam.position}";
                if (root != null)
                {
                    SceneBrick brick = root.GetComponentInChildren<SceneBrick>();
                    string materials = string.Join(", ", brick.GetComponentsInChildren<Renderer>().Select(r => $"{r.name} {r.sharedMaterial?.name}"));
                    s = $"shows brick {brick.name} ({materials}) at {root.transform.position}, turned {root.transform.eulerAngles}, {s}";
                }
                if (s != shown) Console.WriteLine("Validator: " + s);
                shown = s;
            }
        }
    }
}
