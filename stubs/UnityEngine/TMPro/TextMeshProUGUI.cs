// Stand-in for TextMeshPro (namespace TMPro): the text components keep their text and size, and no
// mesh is built, so a text's bounds are empty; the input field keeps its text (the start types into
// it with EnginePlayer.QueueTextOn) and the dropdown its options.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; }
        public float fontSize { get; set; } = 36f;
        public Bounds bounds => new Bounds(Vector3.zero, Vector3.zero);

        public void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        [Serializable] public class SubmitEvent : UnityEvent<string> { }

        public string text { get; set; } = string.Empty;
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        internal readonly List<string> options = new List<string>();

        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public void ClearOptions() => options.Clear();
        public void AddOptions(List<string> texts) => options.AddRange(texts);
    }
}
