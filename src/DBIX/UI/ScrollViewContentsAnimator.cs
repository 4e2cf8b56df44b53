/*
 * Slides the active children of a horizontal layout into place one after another, each coming from
 * an offset position. SlideInItems captures each child's laid-out position, then disables the
 * layout group so it can move the children itself. It starts one MoveTransform coroutine per
 * child, with a delay after each child that will be animated. Every coroutine is tracked, so
 * StopAnimation can stop them, restore the layout and show the content at once. The last animated
 * child calls AnimationCompleteEvent and turns the layout back on.
 */
using System.Collections;
using System.Collections.Generic;
using LEGO.Base;
using UnityEngine;
using UnityEngine.UI;

namespace LEGO.DBIX.UI
{
    public class ScrollViewContentsAnimator : MonoBehaviour
    {

        #region Variables
        [SerializeField] private ScrollViewData scrollViewData;
        [SerializeField] private CanvasGroup cg_Content = null;

        [SerializeField] private GameObjectLink loadingScreenLink = null;
        [SerializeField] private Canvas parentCanvas;
        /// <summary>
        /// Laid-out positions of the active children captured in SlideInItems, index-matched with
        /// transformList.
        /// </summary>
        private List<Vector2> targetPositions = new List<Vector2>();
        private List<RectTransform> transformList = new List<RectTransform>();
        private HorizontalLayoutGroup horizontalLayoutGroup;
        private float slideInDelay;

        private float canvasWidth;

        /// <summary>
        /// Tracks SlideInItems and every MoveTransform coroutine it starts, so StopAnimation can
        /// halt all of them.
        /// </summary>
        private List<Coroutine> startedCoroutinesList = new List<Coroutine> {  };
        #endregion
        private void Awake()
        {
            horizontalLayoutGroup = GetComponent<HorizontalLayoutGroup>();
            // The first run's start delay comes from scrollViewData.delayRealTime once the loading
            // screen signals; SlideInItems then sets it to 0.25 for later runs.
            loadingScreenLink.gameObject.GetComponent<LoadingScreen>().WaitAfterLoadingEvent += SetSlideInDelay;
            canvasWidth = parentCanvas.GetComponent<RectTransform>().sizeDelta.x;
        }

        private void SetSlideInDelay()
        {
            slideInDelay = scrollViewData.delayRealTime;
        }

        public void StartAnimation()
        {
            StopAnimation();

            startedCoroutinesList.Add(StartCoroutine(SlideInItems()));
        }

        public delegate void AnimationCompleteHandler();
        public event AnimationCompleteHandler AnimationCompleteEvent;

        /// <summary>
        /// Calls AnimationCompleteEvent once for each tracked coroutine, so listeners may get
        /// several calls, or none if nothing was running. Re-enabling the layout group and forcing
        /// a canvas update puts children back in their laid-out positions.
        /// </summary>
        public void StopAnimation()
        {
            for (int i = 0; i < startedCoroutinesList.Count; i++)
            {
                if (startedCoroutinesList[i] != null)
                {
                    StopCoroutine(startedCoroutinesList[i]);
                }

                if (AnimationCompleteEvent != null)
                {
                    AnimationCompleteEvent();
                }
            }

            startedCoroutinesList.Clear();
            horizontalLayoutGroup.enabled = true;
            Canvas.ForceUpdateCanvases();

            cg_Content.alpha = 1;
        }

        private IEnumerator SlideInItems()
        {
            // Content stays hidden while the children are moved to their start positions.
            cg_Content.alpha = 0;

            targetPositions.Clear();
            transformList.Clear();

            // Forces the layout to run now so the anchored positions read next are the final
            // laid-out ones.
            Canvas.ForceUpdateCanvases();

            int index = 0;
            for (int i = 0; i < transform.childCount; i++)
            {
                if (transform.GetChild(i).gameObject.activeInHierarchy)
                {
                    transformList.Add(transform.GetChild(i).GetComponent<RectTransform>());
                    targetPositions.Add(transformList[index++].anchoredPosition);
                }
            }

            for (int i = 0; i < transformList.Count; i++)
            {
                // The start x is the target x multiplied by initialOffset.
                transformList[i].anchoredPosition = new Vector2(transformList[i].anchoredPosition.x * scrollViewData.initialOffset, transformList[i].anchoredPosition.y);
            }

            AnimationCompleteHandler finishedEvent = null;
            // With the layout group on, it would overwrite the positions set by the coroutines.
            horizontalLayoutGroup.enabled = false;
            yield return Utils.WaitCO(slideInDelay);
            // Later runs wait a fixed 0.25 seconds instead of the loading-based delay.
            slideInDelay = 0.25f;
            cg_Content.alpha = 1;
            for (int i = 0; i < transformList.Count; i++)
            {
                // Picks the last child whose left edge (target x minus half its width) is within
                // canvasWidth, either the final child or one followed by a child past the edge.
                // Once set, finishedEvent stays set and is passed to every later child started in
                // the next branch.
                if (((i == transformList.Count -1) && ((targetPositions[i].x - transformList[i].sizeDelta.x * 0.5f) < canvasWidth)) 
                    || ((i+1 < transformList.Count) && ((targetPositions[i].x - transformList[i].sizeDelta.x * 0.5f) < canvasWidth) && ((targetPositions[i + 1].x - transformList[i+1].sizeDelta.x * 0.5f) > canvasWidth)))
                {
                    finishedEvent = AnimationCompleteEvent;
                }

                // A child is animated if its target x minus its full width is below canvasWidth.
                // For example, with canvasWidth 1080, target x 1200 and width 300, 900 is below
                // 1080, so it plays the snap sound, slides in and delays the next child.
                if ((targetPositions[i].x - transformList[i].sizeDelta.x) < canvasWidth)
                {
                    DbixApplication.Instance.AudioManager.PlayFrameSnap();
                    startedCoroutinesList.Add(StartCoroutine(MoveTransform(transformList[i], targetPositions[i], finishedEvent)));
                    yield return Utils.WaitCO(scrollViewData.itemsDelay);
                }
                else
                {
                    // Children that fail the test get no handler; MoveTransform repeats the same
                    // test and just places them at their target.
                    startedCoroutinesList.Add(StartCoroutine(MoveTransform(transformList[i], targetPositions[i])));
                }
            }
        }

        /// <summary>
        /// Moves one child to its target and, if given a handler, re-enables the layout group and
        /// calls it. The handler is the delegate captured in SlideInItems, so subscribers added
        /// later are not called.
        /// </summary>
        private IEnumerator MoveTransform(RectTransform rectTransform, Vector2 targetPosition, AnimationCompleteHandler animationCompleteHandler = null)
        {
            float timer = 0f;

            if ((targetPosition.x - rectTransform.sizeDelta.x) < canvasWidth)
            {
                while (timer < scrollViewData.slideInTime)
                {
                    float value = scrollViewData.slideInCurve.Evaluate(timer / scrollViewData.slideInTime);
                    // The curve value at normalized time scales initialOffset as an x displacement
                    // from the target, so a curve ending at 0 arrives at the target.
                    rectTransform.anchoredPosition = new Vector2(targetPosition.x + scrollViewData.initialOffset * value, targetPosition.y);

                    timer += Time.deltaTime;
                    yield return null;
                }
            }
            
            // Snaps exactly onto the target, since the last frame of the loop can stop short of
            // time 1.
            rectTransform.anchoredPosition = new Vector2(targetPosition.x, targetPosition.y);

            if (animationCompleteHandler != null)
            {
                horizontalLayoutGroup.enabled = true;
                if (animationCompleteHandler != null)
                {
                    animationCompleteHandler();
                }
            }
        }


    }
}
