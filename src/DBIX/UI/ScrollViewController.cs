/*
 * Scrolls a horizontal ScrollRect so that a chosen item sits in the middle of the viewport.
 * SetFocusedItem caches the items and their centre x values, then either scrolls at once or waits
 * for the contents animator to signal completion. GotoItem(int) reuses the cached values.
 * GotoItemDoneEvent is raised when a scroll finishes, and also when one is cut short by a
 * main-zone touch or a new focus request. Each ending also asks every item to check its confetti.
 * gotoItemStarted makes a second scroll coroutine wait until the running one is done.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LEGO.DBIX.UI
{
    [RequireComponent(typeof(ScrollRect))]
    [DisallowMultipleComponent]
    public class ScrollViewController : MonoBehaviour
    {
        [SerializeField] private ScrollViewContentsAnimator scrollViewContentsAnimator = null;
        
        private ScrollRect scrollRect;
        private RectTransform contentRect;
        
        public delegate void GotoItemCompleteHandler();
        public event GotoItemCompleteHandler GotoItemDoneEvent;

        [SerializeField]
        ChoosePathUI choosePathUI;

        /// <summary>
        /// Half the viewport width, measured once in Awake.
        /// </summary>
        private float viewportCenter;
        private BaseElement[] items;
        /// <summary>
        /// Each item's centre x within the content, filled by CalculateSizes.
        /// </summary>
        private float[] itemsPosition;
        private float scrollContainerWidth;
        private int currentItem;
        private Coroutine gotoItemCoroutine;
        private bool gotoItemStarted;

        private bool ignoreScreenTouched = false;

        void Awake()
        {
            scrollRect = GetComponent<ScrollRect>();
            contentRect = scrollRect.content;
            viewportCenter = scrollRect.viewport.rect.width / 2;
        }

        /// <summary>
        /// Removing before adding keeps the handler from being registered twice across enable
        /// cycles.
        /// </summary>
        private void OnEnable()
        {
            InputManager.Instance.AnyTouchEnterRecognized -= ScreenTouched;
            InputManager.Instance.AnyTouchEnterRecognized += ScreenTouched;
        }

        private void OnDisable()
        {
            InputManager.Instance.AnyTouchEnterRecognized -= ScreenTouched;
        }

        public void IgnoreScreenTouched(bool ignore = true)
        {
            ignoreScreenTouched = ignore;
        }

        public void StopAnimations()
        {
            scrollViewContentsAnimator.StopAnimation();
        }

        public void StopGotoItem()
        {
            if (gotoItemCoroutine != null)
            {
                StopCoroutine(gotoItemCoroutine);
                gotoItemCoroutine = null;
                gotoItemStarted = false;
                if(GotoItemDoneEvent != null)
                {
                    GotoItemDoneEvent();
                }
            }

            // In the progress reset view, the contents animation keeps running.
            if (choosePathUI.CurrentState != ChoosePathUI.State.PROGRESS_RESET_VIEW)
            {
                scrollViewContentsAnimator.StopAnimation();
            }

            CheckTriggerConfetti();
            choosePathUI.StopLoadingScreenAnimation();
        }

        private void ScreenTouched(InputManager.Zone zone, Vector2 position)
        {
            if(ignoreScreenTouched == true)
            {
                return;
            }
            if(zone.HasFlag(InputManager.Zone.MAIN) == false)
            {
                return;
            }
            StopGotoItem();
        }

        /// <summary>
        /// Both completion handlers are removed first, so only the chosen one is pending. A running
        /// scroll is stopped and reported as done before the new one begins.
        /// </summary>
        public void SetFocusedItem(int itemIndex, bool immediately = false)
        {
            gameObject.SetActive(true);
            items = contentRect.GetComponentsInChildren<BaseElement>();
            currentItem = itemIndex;
            CalculateSizes();

            scrollViewContentsAnimator.AnimationCompleteEvent -= GotoItemNow;
            scrollViewContentsAnimator.AnimationCompleteEvent -= GotoItem;

            if (immediately)
            {
                scrollViewContentsAnimator.AnimationCompleteEvent += GotoItemNow;
            }
            else
            {
                scrollViewContentsAnimator.AnimationCompleteEvent += GotoItem;
            }

            if (gotoItemCoroutine != null)
            {
                StopCoroutine(gotoItemCoroutine);
                gotoItemCoroutine = null;
                gotoItemStarted = false;
                if(GotoItemDoneEvent != null)
                {
                    GotoItemDoneEvent();
                }
            }

            if (!immediately)
            {
                scrollViewContentsAnimator.StartAnimation();
            }
            else
            {
                GotoItemNow();
            }
        }

        private void CalculateSizes()
        {
            // Forces layout to update, so the content and item rects are current before they are
            // read.
            Canvas.ForceUpdateCanvases();

            contentRect.anchoredPosition = new Vector2(0, contentRect.anchoredPosition.y);

            scrollRect.StopMovement();

            scrollContainerWidth = contentRect.rect.width;

            itemsPosition = new float[items.Length];
            for (int i = 0; i < itemsPosition.Length; i++)
            {
                // Taken as anchored x plus half the width. An item at x 400 with width 200 gives
                // 500.
                itemsPosition[i] = items[i].RectTransform.anchoredPosition.x + items[i].RectTransform.sizeDelta.x / 2;
            }
        }

        public void GotoItem(int index)
        {
            currentItem = index;
            GotoItem();
        }

        private void GotoItemNow()
        {
            gotoItemCoroutine = StartCoroutine(GoToItemCoroutine(true));
            scrollViewContentsAnimator.AnimationCompleteEvent -= GotoItemNow;
        }

        private void GotoItem()
        {
            gotoItemCoroutine = StartCoroutine(GoToItemCoroutine());
            scrollViewContentsAnimator.AnimationCompleteEvent -= GotoItem;
        }

        /// <summary>
        /// Positions itself only when the content is wider than the viewport, and otherwise stays
        /// at 0. With a viewport of 1000 (centre 500), content of 3000 and an item centre of 1500,
        /// the target is 500 - 1500 = -1000, inside [-2000, 0]. An item centre of 100 gives 400,
        /// which is clamped to 0.
        /// </summary>
        private IEnumerator GoToItemCoroutine(bool immediately = false)
        {
            while(gotoItemStarted)
            {
                yield return null;
            }
            gotoItemStarted = true;
            currentItem = Mathf.Clamp(currentItem, 0, items.Length - 1);

            var position = 0f;
            if (scrollContainerWidth > viewportCenter * 2)
            {
                position = viewportCenter - itemsPosition[currentItem];
                position = Mathf.Clamp(position, -scrollContainerWidth + viewportCenter * 2, 0f);
            }

            float time = 0f;
            if (!immediately)
            {
                // Lerps from the current position with a factor that grows each frame, so the
                // motion speeds up. It stops after one second or once the floored positions are
                // within 1 px, and the line after the loop snaps to the exact target.
                while (time < 1f && Mathf.Abs(Mathf.Floor(contentRect.anchoredPosition.x) - Mathf.Floor(position)) > 1f)
                {
                    contentRect.anchoredPosition = new Vector3(Mathf.Lerp(contentRect.anchoredPosition.x, position, time), contentRect.anchoredPosition.y);
                    time += Time.deltaTime;
                    yield return null;
                }
            }

            contentRect.anchoredPosition = new Vector3(position, contentRect.anchoredPosition.y);

            CheckTriggerConfetti();

            gotoItemStarted = false;

            if(GotoItemDoneEvent != null)
            {
                GotoItemDoneEvent();
            }
            gotoItemCoroutine = null;
        }

        private void CheckTriggerConfetti()
        {
            if (items != null)
            {
                for (int i = 0; i < items.Length; i++)
                {
                    items[i].CheckTriggerConfetti();
                }
            }
        }

        /// <summary>
        /// Matches on the handler's method only, so a handler of that method on any instance
        /// counts.
        /// </summary>
        public bool DelegateExists(System.Action d)
        {
            if (GotoItemDoneEvent == null)
            {
                return false;
            }
            for(int i = 0; i < GotoItemDoneEvent.GetInvocationList().Length; i++)
            {
                if(GotoItemDoneEvent.GetInvocationList()[i].Method == d.Method)
                {
                    return true;
                }
            }
            return false;
        }

    }
}
