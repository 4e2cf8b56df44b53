/*
 * Fits the listed RectTransforms to the device safe area by turning Screen.safeArea's pixel
 * rectangle into anchors normalized to the canvas pixel size. It runs once in Awake; call
 * ApplySafeArea again if the safe area changes.
 */
using UnityEngine;

namespace LEGO.DBIX.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasHelper : MonoBehaviour
    {
        [SerializeField]
        private RectTransform[] safeAreaTransformArray;
        private Canvas canvas;

        [SerializeField]
        private float editorSafeAreaSimulation = 0.8f;

        void Awake()
        {
            canvas = GetComponent<Canvas>();
            ApplySafeArea();
        }

        public void ApplySafeArea()
        {
            if (safeAreaTransformArray == null || safeAreaTransformArray.Length == 0)
                return;

            Rect safeArea = Screen.safeArea;

            Vector2 anchorMin = safeArea.position;
            Vector2 anchorMax = safeArea.position + safeArea.size;
            // For example, a safe area starting at x 44 with width 2348 on a 2436-pixel-wide
            // canvas gives x anchors of about 0.018 and 0.982.
            anchorMin.x /= canvas.pixelRect.width;
            anchorMin.y /= canvas.pixelRect.height;
            anchorMax.x /= canvas.pixelRect.width;
            anchorMax.y /= canvas.pixelRect.height;

            for (int i = 0; i < safeAreaTransformArray.Length; i++) {
                safeAreaTransformArray[i].anchorMin = anchorMin;
                safeAreaTransformArray[i].anchorMax = anchorMax;
            }
        }
    }
}
