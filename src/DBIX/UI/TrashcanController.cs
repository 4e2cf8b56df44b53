/*
 * Acts as a drop target. Awake sizes the 2D box collider to the image. CanDrop(true) subscribes to
 * touch release, and TouchEnded checks whether the release lands in the collider or the linked
 * drag controller reports being over the trashcan. If so it plays a drop sound and raises
 * ItemDroppedEvent.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LEGO.DBIX.UI
{
    [RequireComponent(typeof(BoxCollider2D))]
    public class TrashcanController : MonoBehaviour
    {
        public delegate void ItemDroppedHandler();
        public event ItemDroppedHandler ItemDroppedEvent;

        [SerializeField] private CheckMarkDragController checkMarkDragController;

        protected bool canDrop;

        private BoxCollider2D boxColllider;


        void Awake()
        {
            Vector2 size = GetComponent<Image>().rectTransform.sizeDelta;
            boxColllider = GetComponent<BoxCollider2D>();
            boxColllider.size = new Vector3(size.x, size.y, 0);
        }

        public void CanDrop(bool drop = true)
        {
            canDrop = drop;
            if(drop == true)
            {
                InputManager.Instance.AnyTouchExitRecognized += TouchEnded;
            }
        }

        public void TouchEnded(InputManager.Zone zone, Vector2 pos)
        {
            // A release outside the main zone returns early and leaves the subscription in place.
            if(zone.HasFlag(InputManager.Zone.MAIN) == false)
            {
                return;
            }

            if (boxColllider.bounds.Contains(pos) || (checkMarkDragController != null && checkMarkDragController.InTrashCan == true))
            {
                DbixApplication.Instance.AudioManager.PlayTrashDrop();

                if (ItemDroppedEvent != null)
                {
                    ItemDroppedEvent();
                }
            }

            // Any main-zone release, hit or miss, disarms the trashcan until CanDrop(true) is
            // called again.
            canDrop = false;
            InputManager.Instance.AnyTouchExitRecognized -= TouchEnded;
        }

        private void OnDisable()
        {
            InputManager.Instance.AnyTouchExitRecognized -= TouchEnded;
        }
    }
}
