/*
 * Runs the reset-progress gesture on a horizontal row of path elements. It first scrolls to the
 * first item, then turns off the layout group and scroll rect. Each active child is then animated
 * from its laid-out spot into a random cluster beside the first item. When the cluster has
 * settled, the checkmark drag handlers are hooked up. Dragging one checkmark pulls the others
 * toward it in LateUpdate, and the pointer's progress toward the trashcan scrubs every item's
 * pickup animation. A drop on the trashcan resets each clustered element's progress and animates
 * the items back to their cached positions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using LEGO.Base;

namespace LEGO.DBIX.UI
{
    public class ScrollViewContentsDeleteProgress : MonoBehaviour
    {
        /// <summary>
        /// The scatter offset on each axis is maxSpread / 2 minus a random value in [minSpread,
        /// maxSpread]. With the defaults this is 50 - [50, 100], so x moves by -50 to 0 from the
        /// anchor and y moves by 0 to +50 from the item's own y.
        /// </summary>
        [SerializeField] private float minSpread = 50f;
        [SerializeField] private float maxSpread = 100f;
        /// <summary>
        /// A scattered target closer than this to an earlier target is rerolled. Rerolling stops
        /// once more than maxRechecks conflicts have been counted for one item.
        /// </summary>
        [SerializeField] private float minOffset = 50f;
        [SerializeField] private int maxRechecks = 10;
        /// <summary>
        /// Each item takes moveTime seconds to travel. During bunch-in, items start
        /// timeBetweenItems apart.
        /// </summary>
        [SerializeField] private float moveTime = 2f;
        [SerializeField] private float timeBetweenItems = 0.5f;

        /// <summary>
        /// The other checkmarks converge over checkMarkBunchInTime seconds. The fraction is capped
        /// at maxCheckmarkBunchInPercentage, so with 0.85 a checkmark that started 200 px from the
        /// dragged one stops 30 px away.
        /// </summary>
        [SerializeField] private float checkMarkBunchInTime = 1f;
        [SerializeField] private float maxCheckmarkBunchInPercentage = 0.85f;

        /// <summary>
        /// Added to the first item's anchored x to give the x centre of the scatter cluster.
        /// </summary>
        [SerializeField] private float XAnchorOffset = 300f;

        /// <summary>
        /// Easing curve sampled at timer / moveTime. Its value is the lerp factor between an item's
        /// start and end positions.
        /// </summary>
        [SerializeField] private AnimationCurve animationSpeed;

        private readonly int BunchInID = Animator.StringToHash("BunchIn");
        public readonly int BunchOutID = Animator.StringToHash("BunchOut");

        private int TrashcanIdleNoShowID = Animator.StringToHash("IdleNoShow");
        private int TrashcanShowID = Animator.StringToHash("Show");
        private int TrashcanHideID = Animator.StringToHash("Hide");

        private int PickupCheckmarkID = Animator.StringToHash("PickupCheckmark");

        private int ResetAllProgressID = Animator.StringToHash("ResetAllProgress");

        private HorizontalLayoutGroup horizontalLayoutGroup;

        /// <summary>
        /// Parallel lists that share one index per active child. transformsList, initialPositions,
        /// checkmarksList and checkmarkControllerList are filled in one loop of
        /// BunchInAnimationCoroutine, and the other two follow in a second loop over
        /// transformsList. Clearing transformsList makes running AnimateItem coroutines end at
        /// their next check.
        /// </summary>
        private List<RectTransform> transformsList = new List<RectTransform>();
        private List<Vector2> initialPositions = new List<Vector2>();
        private List<Vector2> targetPositions = new List<Vector2>();
        private List<CheckMarkDragController> checkmarkControllerList = new List<CheckMarkDragController>();
        private List<GameObject> checkmarksList = new List<GameObject>();
        private List<Vector2> initialCheckmarksPositions = new List<Vector2>();

        [SerializeField] private Animator trashcanAnimator;

        [SerializeField] private ChoosePathUI choosePathUI;
        [SerializeField] private ScrollViewController scrollViewController;
        [SerializeField] private TrashcanController trashcanController;

        [SerializeField] private ScrollRect scrollRect;

        /// <summary>
        /// Index into the parallel lists of the checkmark currently being dragged.
        /// </summary>
        private int checkMarkDragIndex = 0;
        private float bunchCheckmarkTimer = 0f;
        private bool checkmarkBunchIn = false;

        public delegate void BunchInAnimationEndedEvent();

        public event BunchInAnimationEndedEvent BunchInAnimationEndedHandler;


        public delegate void ResetProgressEndedEvent();

        public event ResetProgressEndedEvent ResetProgressEndedHandler;

        /// <summary>
        /// Set when a bunch-in starts. Cleared by OnEnable and EndExitProgressReset, so repeated
        /// StartBunchInAnimation calls are ignored until then.
        /// </summary>
        bool bunchedIn = false;
        Coroutine bunchInAnimationCoroutine;
        Coroutine exitProgressAnimationCoroutine;

        /// <summary>
        /// A trashcan drop starts the reset, and the back button aborts the whole view.
        /// </summary>
        private void Awake()
        {
            trashcanController.ItemDroppedEvent += ResetProgress;
            horizontalLayoutGroup = GetComponent<HorizontalLayoutGroup>();
            choosePathUI.BackButtonEvent += ClearTransformList;
        }

        /// <summary>
        /// Stops the coroutines it holds handles for. The per-item AnimateItem coroutines end on
        /// their own once transformsList is empty. EndExitProgressReset must run before the list is
        /// cleared, because it walks transformsList to restore buttons and unhook drag handlers.
        /// </summary>
        private void ClearTransformList()
        {
            if (bunchInAnimationCoroutine != null)
            {
                StopCoroutine(bunchInAnimationCoroutine);
            }
            if(exitProgressAnimationCoroutine != null)
            {
                StopCoroutine(exitProgressAnimationCoroutine);
            }
            scrollRect.enabled = true;
            trashcanAnimator.SetTrigger(TrashcanIdleNoShowID);
            EndExitProgressReset();

            transformsList.Clear();
        }

        private void OnEnable()
        {
            trashcanAnimator.SetTrigger(TrashcanIdleNoShowID);
            bunchedIn = false;
        }

        /// <summary>
        /// Waits for the first active element that is showing its trashcan to finish closing. If
        /// none is showing one, it waits for the scroll to item 0 instead. Either path ends in
        /// ContinueBunchInAnimation.
        /// </summary>
        public void StartBunchInAnimation()
        {
            if(bunchedIn)
            {
                return;
            }

            bunchedIn = true;

            scrollViewController.IgnoreScreenTouched();
            choosePathUI.EnterResetProgressView();
            // Wait for an open trashcan to close before continuing
            for(int i = 0; i < transform.childCount; i++)
            {
                PathElement pathElement = transform.GetChild(i).GetComponent<PathElement>();
                if(transform.GetChild(i).gameObject.activeInHierarchy && pathElement != null && pathElement.ShowingTrashcan == true)
                {
                    pathElement.CloseProgressAnimationEndEvent += ContinueBunchInAnimation;
                    return;
                }
            }

            // GotoItemDoneEvent is also raised when a scroll is interrupted, so the bunch-in
            // continues even if a scroll is cut short.
            scrollViewController.GotoItemDoneEvent += ContinueBunchInAnimation;
            scrollViewController.GotoItem(0);
        }

        /// <summary>
        /// Locks the main input zone while items travel back. EndExitProgressReset unlocks it.
        /// </summary>
        public void ExitProgressResetAnimation(int animationID)
        {
            InputManager.Instance.SetLockedZones(InputManager.Zone.MAIN);
            scrollRect.enabled = true;
            trashcanAnimator.SetTrigger(TrashcanHideID);
            exitProgressAnimationCoroutine = StartCoroutine(ExitProgressResetCoroutine(animationID));
        }

        /// <summary>
        /// Moves the grabbed checkmark to the pointer and starts the convergence timer that
        /// LateUpdate uses. It also arms the trashcan to watch for the touch release.
        /// </summary>
        private void CheckmarkDragStarted(CheckMarkDragController checkMarkController, PointerEventData eventData)
        {
            checkMarkDragIndex = checkmarkControllerList.IndexOf(checkMarkController);
            checkmarksList[checkMarkDragIndex].transform.position = eventData.position;

            checkmarkBunchIn = true;
            bunchCheckmarkTimer = 0f;

            trashcanController.CanDrop(true);

            // Freeze the pickup animation so it can be scrubbed while dragging
            for(int i = 0; i < transformsList.Count; i++)
            {
                Animator itemAnimator = transformsList[i].GetComponent<Animator>();
                itemAnimator.enabled = true;
                
                // With speed 0 the pickup clip does not play by itself. CheckmarkDrag sets its
                // normalized time directly.
                itemAnimator.SetTrigger(PickupCheckmarkID);
                itemAnimator.speed = 0f;
            }

            isDragging = true;
            dragPosition = eventData.position;
        }

        /// <summary>
        /// Puts every checkmark back at the world position recorded when its item arrived. The
        /// trashcan is disarmed.
        /// </summary>
        private void CheckmarkDragStopped(CheckMarkDragController checkMarkController)
        {
            checkmarkBunchIn = false;
            for(int i = 0; i < checkmarksList.Count; i++)
            {
                checkmarksList[i].transform.position = initialCheckmarksPositions[i];
            }

            trashcanController.CanDrop(false);

            for(int i = 0; i < transformsList.Count; i++)
            {
                Animator itemAnimator = transformsList[i].GetComponent<Animator>();
                itemAnimator.enabled = true;
                // Animator speed is still 0 from the drag start, so each item holds the first
                // frame of the pickup clip.
                transformsList[i].GetComponent<Animator>().Play(PickupCheckmarkID, 0, 0f);
            }

            isDragging = false;
        }

        private bool isDragging = false;
        private Vector2 dragPosition;

        /// <summary>
        /// Maps pointer x to a normalized clip time: 0 at the first item's x and 1 at the
        /// trashcan's x. With the first item at 100, the trashcan at 500 and the pointer at 300,
        /// the time is 0.5. It is clamped to 0.99, and every item gets the same value.
        /// </summary>
        private void CheckmarkDrag(PointerEventData eventData)
        {
            dragPosition = eventData.position;
            for(int i = 0; i < transformsList.Count; i++)
            {
                float remap = Utils.Remap(dragPosition.x, transformsList[0].position.x, trashcanController.transform.position.x, 0f, 1f);
                transformsList[i].GetComponent<Animator>().Play(PickupCheckmarkID, 0, Mathf.Clamp(remap, 0f, 0.99f));
            }
        }

        /// <summary>
        /// Starts every item's return at once, with no stagger, swapping the from and to lists.
        /// Only the coroutine for index 0, started last, carries EndExitProgressReset. With an
        /// empty list nothing calls it.
        /// </summary>
        private IEnumerator ExitProgressResetCoroutine(int animationID)
        {
            Action endAction = null;
            for(int i = transformsList.Count - 1; i >= 0; i--)
            {
                if(i == 0)
                {
                    endAction = EndExitProgressReset;
                }
                StartCoroutine(AnimateItem(targetPositions, initialPositions, i, animationID, endAction));
            }
            yield return null;
        }

        /// <summary>
        /// Undoes the bunch-in setup: checkmark buttons come back and drag handlers are removed.
        /// Layout and input are restored, and ResetProgressEndedHandler and scroll touch handling
        /// resume.
        /// </summary>
        private void EndExitProgressReset()
        {
            for(int i = 0; i < transformsList.Count; i++)
            {
                transformsList[i].GetComponent<PathElement>().EnableCheckmarkButton(true);
                checkmarkControllerList[i].CheckMarkClickDownEvent -= CheckmarkDragStarted;
                checkmarkControllerList[i].CheckMarkDragEvent -= CheckmarkDrag;
                checkmarkControllerList[i].CheckMarkClickUpEvent -= CheckmarkDragStopped;
                checkmarkControllerList[i].enabled = false;
            }
            bunchedIn = false;
            horizontalLayoutGroup.enabled = true;

            InputManager.Instance.SetLockedZones(InputManager.Zone.NONE);

            if (ResetProgressEndedHandler != null)
            {
                ResetProgressEndedHandler();
            }
            scrollViewController.IgnoreScreenTouched(false);
        }

        /// <summary>
        /// Can be reached from a path element's close event before the scroll has run. In that case
        /// it subscribes itself to the scroll event, scrolls to item 0 and returns, and the second
        /// call proceeds. DelegateExists compares only the method, not the target.
        /// </summary>
        private void ContinueBunchInAnimation()
        {
            if (!scrollViewController.DelegateExists(ContinueBunchInAnimation))
            {
                scrollViewController.GotoItemDoneEvent += ContinueBunchInAnimation;
                scrollViewController.GotoItem(0);
                return;
            }
            
            for (int i = 0; i < transform.childCount; i++)
            {
                PathElement pathElement = transform.GetChild(i).GetComponent<PathElement>();
                if (pathElement != null)
                {
                    // Handlers are removed from every element, including one that has just closed.
                    pathElement.CloseProgressAnimationEndEvent -= ContinueBunchInAnimation;
                }
            }

            // Unsubscribing from both event sources keeps a later scroll or close from starting a
            // second bunch-in.
            scrollViewController.GotoItemDoneEvent -= ContinueBunchInAnimation;

            bunchInAnimationCoroutine = StartCoroutine(BunchInAnimationCoroutine());
        }

        private IEnumerator BunchInAnimationCoroutine()
        {
            // The layout group would otherwise override the anchored positions this animation
            // sets, and the scroll rect would let the content move under it.
            horizontalLayoutGroup.enabled = false;
            scrollRect.enabled = false;

            // Make sure everything is clear
            transformsList.Clear();
            targetPositions.Clear();
            initialPositions.Clear();

            checkmarkControllerList.Clear();
            initialCheckmarksPositions.Clear();
            checkmarksList.Clear();

            trashcanAnimator.SetTrigger(TrashcanShowID);

            // Cache initial positions
            for(int i = 0; i < transform.childCount; i++)
            {
                Transform child = transform.GetChild(i);
                if(child.gameObject.activeInHierarchy == false)
                {
                    continue;
                }
                RectTransform rectTransform = child.GetComponent<RectTransform>();
                transformsList.Add(rectTransform);
                initialPositions.Add(rectTransform.anchoredPosition);
                checkmarksList.Add(child.GetComponent<PathElement>().CheckMarkObject);

                rectTransform.GetComponent<PathElement>().EnableCheckmarkButton(false);
                checkmarkControllerList.Add(rectTransform.GetComponent<PathElement>().CheckMarkController);
            }

            // Calculate target positions
            float xAnchorPosition = transformsList[0].anchoredPosition.x + XAnchorOffset;

            for(int i = 0; i < transformsList.Count; i++)
            {
                Vector2 targetPosition = Vector2.zero;
                bool doRecheckSpot = true;
                int currentRecheks = 0;

                // Rerolls while the candidate is within minOffset of any earlier target.
                // currentRecheks grows once per clashing earlier target, not once per roll. After
                // more than maxRechecks clashes, the last candidate is kept even if it is too
                // close.
                while(doRecheckSpot)
                {
                    doRecheckSpot = false;
                    targetPosition = new Vector2(xAnchorPosition + (maxSpread * 0.5f - UnityEngine.Random.Range(minSpread, maxSpread)), transformsList[i].anchoredPosition.y - (maxSpread * 0.5f - UnityEngine.Random.Range(minSpread, maxSpread)));


                    for(int j = 0; j < targetPositions.Count; j++)
                    {
                        if((targetPosition - targetPositions[j]).magnitude < minOffset)
                        {
                            doRecheckSpot = true;
                            currentRecheks++;
                        }
                    }

                    if(currentRecheks > maxRechecks)
                    {
                        break;
                    }
                }

                targetPositions.Add(targetPosition);
                // Zero for now. AnimateItem writes the checkmark's world position once the item
                // reaches its target.
                initialCheckmarksPositions.Add(Vector2.zero);
            }


            // All input is locked while items travel. FinishedBunchInAnimation unlocks it.
            InputManager.Instance.SetLockedZones(InputManager.Zone.ALL);

            // Do UI animations
            Action finishAction = null;
            // Items start in reverse order, so item 0 starts last and, with equal moveTime,
            // arrives last. Its endAction therefore runs after all items are in place.
            // BunchInAnimationEndedHandler fires after the final wait, while item 0 is still
            // moving.
            for(int i = transformsList.Count - 1; i >= 0; i--)
            {
                if(i == 0)
                {
                    finishAction = FinishedBunchInAnimation;
                }
                StartCoroutine(AnimateItem(initialPositions, targetPositions, i, BunchInID, finishAction));
                yield return new WaitForSeconds(timeBetweenItems);
            }
            
            if (BunchInAnimationEndedHandler != null)
            {
                BunchInAnimationEndedHandler();
            }
        }

        /// <summary>
        /// Runs when item 0 arrives. Only then do checkmarks become draggable and input unlock.
        /// </summary>
        private void FinishedBunchInAnimation()
        {
            InputManager.Instance.SetLockedZones(InputManager.Zone.NONE);
            for(int i = 0; i < checkmarkControllerList.Count; i++)
            {
                checkmarkControllerList[i].CheckMarkClickDownEvent += CheckmarkDragStarted;
                checkmarkControllerList[i].CheckMarkDragEvent += CheckmarkDrag;
                checkmarkControllerList[i].CheckMarkClickUpEvent += CheckmarkDragStopped;
                checkmarkControllerList[i].enabled = true;
            }
        }

        /// <summary>
        /// Waits one frame before starting. It returns early whenever transformsList has been
        /// cleared, so an abort leaves the item where it is. On arrival it records the checkmark's
        /// world position, which LateUpdate and CheckmarkDragStopped depend on.
        /// </summary>
        private IEnumerator AnimateItem(List<Vector2> fromList, List<Vector2> toList, int index, int animationID, Action endAction)
        {
            yield return null;
            if(transformsList.Count == 0)
            {
                yield break;
            }
            Animator animator = transformsList[index].GetComponent<Animator>();
            animator.enabled = true;
            animator.SetTrigger(animationID);
            animator.speed = 1f;
            float timer = 0;
            while (timer < moveTime)
            {
                float value = animationSpeed.Evaluate(timer / moveTime);
                if(transformsList.Count == 0)
                {
                    yield break;
                }
                transformsList[index].anchoredPosition = Vector2.Lerp(fromList[index], toList[index], value);
                timer += Time.deltaTime;
                yield return null;
            }
            if(transformsList.Count == 0)
            {
                yield break;
            }
            transformsList[index].anchoredPosition = toList[index];
            initialCheckmarksPositions[index] = checkmarksList[index].transform.position;
            checkmarkControllerList[index].DragMode(false);
            if(endAction != null)
            {
                endAction();
            }
        }

        /// <summary>
        /// Runs after Update, so the positions set here are the ones drawn this frame. Each other
        /// checkmark keeps its recorded offset from the dragged one, shrunk by the capped fraction.
        /// An offset of (200, 0) with fraction 0.85 becomes (30, 0).
        /// </summary>
        private void LateUpdate()
        {
            if(checkmarkBunchIn == false)
            {
                return;
            }

            if(isDragging)
            {
                checkmarksList[checkMarkDragIndex].transform.position = dragPosition;
            }

            bunchCheckmarkTimer += Time.deltaTime;
            float fraction = bunchCheckmarkTimer / checkMarkBunchInTime;

            fraction = fraction > maxCheckmarkBunchInPercentage ? maxCheckmarkBunchInPercentage : fraction;
            for (int i = 0; i < checkmarksList.Count; i++)
            {
                if(i == checkMarkDragIndex)
                {
                    continue;
                }
                
                checkmarksList[i].transform.position = checkmarksList[checkMarkDragIndex].transform.position + Vector3.Lerp(initialCheckmarksPositions[i] - initialCheckmarksPositions[checkMarkDragIndex], Vector2.zero, fraction);
            }
        }

        /// <summary>
        /// Called by the trashcan drop. It hides each checkmark and resets each clustered element's
        /// progress, records the reset with the current SKU and submodel name, then plays the
        /// return animation with the ResetAllProgress trigger.
        /// </summary>
        private void ResetProgress()
        {
            choosePathUI.ExitProgressResetView();
            for(int i = 0; i < transformsList.Count; i++)
            {
                checkmarksList[i].SetActive(false);
                transformsList[i].GetComponent<PathElement>().ResetProgress(true, false);
            }
            Tracking.Instance.TrackStateResetModelProgression(DbixApplication.Instance.SkuDraft.SkuId, DbixApplication.Instance.Submodel.Name);
            ExitProgressResetAnimation(ResetAllProgressID);
        }
    }
}
