/*
 * Fills a progress bar in discrete steps by setting a mask's width to the largest stump position
 * that the progress has reached, and hides the bar's images when progress is zero or below.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LEGO.DBIX.UI
{
    public class ProgressBar : MonoBehaviour 
	{
        [SerializeField]
        private RectTransform maskRectTransform;
        [SerializeField]
        private Image progressImage;
        [SerializeField]
        private Image progressImageBackground;
        [SerializeField]
        private Image highlight;

        [SerializeField]
        private float[] stumpsPositions;

        private float width;

        public void SetProgress(float progress)
        {
            // The visibility test uses the unclamped value, so zero and negative progress both
            // hide the bar.
            progressImageBackground.enabled = progress > Mathf.Epsilon;
            progressImage.enabled = progress > Mathf.Epsilon;
            highlight.enabled = progress > Mathf.Epsilon;

            width = progressImage.GetComponent<RectTransform>().rect.width;

            progress = Mathf.Clamp01(progress);

            // Starts at the first stump even if it is not reached, so the array must not be empty.
            float size = stumpsPositions[0];

            // Walks the stumps in order and stops at the first one not reached, which assumes
            // ascending positions. For example, width 200, stumps {0, 50, 120, 200} and progress
            // 0.7 give 140, so size becomes 120.
            for (int i = 0; i < stumpsPositions.Length; i++)
            {
                if (progress * width >= stumpsPositions[i] - Mathf.Epsilon)
                {
                    size = stumpsPositions[i];
                }
                else
                {
                    break;
                }
            }

            // Only the width changes; the mask keeps its height.
            maskRectTransform.sizeDelta = new Vector2(size, maskRectTransform.sizeDelta.y);
        }
    }
}
