using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LEGO.Base
{
    /// <summary>
    /// The on-screen debug panel: counters, a scrolling log, and the frame rate summed each frame
    /// for the panel to average.
    /// </summary>
    public class DebugUI : MonoBehaviour
    {
        public enum LogLevel
        {
            Info,
            Warning
        }

        public static DebugUI Instance { get; protected set; }

        [SerializeField] protected TextMeshProUGUI graphicsTier;
        [SerializeField] protected TextMeshProUGUI currentStep;
        [SerializeField] protected TextMeshProUGUI currentChronoStep;
        [SerializeField] protected TextMeshProUGUI fpsCounter;
        [SerializeField] protected TextMeshProUGUI vertexCounter;
        [SerializeField] protected TextMeshProUGUI trisCounter;
        [SerializeField] protected TextMeshProUGUI memoryCounter;
        [SerializeField] protected Button toggleLogs;
        [SerializeField] protected Button clearLogs;
        [SerializeField] protected ScrollRect scrollRect;
        [SerializeField] protected TextMeshProUGUI logLinePrefab;

        /// <summary>
        /// Seconds between refreshes of the counters.
        /// </summary>
        [SerializeField] protected float updateInterval = 0.5f;

        /// <summary>
        /// Lines that stay when the log is cleared.
        /// </summary>
        protected List<TextMeshProUGUI> permaPanelItems;

        protected float accum;
        protected int frames;

        protected virtual void Update()
        {
            accum += Time.timeScale / Time.deltaTime;
            ++frames;
        }

        /// <summary>
        /// Adds a line to the log, and to the app's log.
        /// </summary>
        public void Log(string message, LogLevel level)
        {
            if (level == LogLevel.Warning)
                LEGOLogger.LogWarning(message);
            else
                LEGOLogger.LogInfo(message);
            TextMeshProUGUI line = Instantiate(logLinePrefab, scrollRect.content, false);
            line.text = message;
            line.gameObject.SetActive(true);
        }

        public void ClearLogs()
        {
            foreach (Transform line in scrollRect.content)
            {
                var text = line.GetComponent<TextMeshProUGUI>();
                if (permaPanelItems == null || !permaPanelItems.Contains(text))
                    Destroy(line.gameObject);
            }
        }
    }
}
