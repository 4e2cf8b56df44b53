// Stand-in for TextMeshPro (namespace TMPro): the text components keep their text and size, and no
// mesh is built, so a text's bounds are empty; the input field keeps its text (the start types into
// it with EnginePlayer.QueueTextOn) and the dropdown its options and the one picked.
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

        public class OptionData { public string text; }

        int picked;

        public List<OptionData> options { get; } = new List<OptionData>();

        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        // The option picked; picking another raises onValueChanged.
        public int value
        {
            get => picked;
            set { if (value == picked) return; picked = value; onValueChanged.Invoke(value); }
        }

        public void ClearOptions() => options.Clear();
        public void AddOptions(List<string> texts) => options.AddRange(texts.ConvertAll(t => new OptionData { text = t }));
    }
}
