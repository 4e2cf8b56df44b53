using UnityEngine;
using UnityEngine.UI;

namespace LEGO.DBIX.UI
{
    /// <summary>
    /// A card in the choose-your-path lists (a submodel or a path): its button, cover image,
    /// franchise colours and completion animation, and its place in the list.
    /// </summary>
    public abstract class BaseElement : MonoBehaviour
    {
        [SerializeField] protected Button button;
        [SerializeField] protected Image mainImage;
        [SerializeField] protected Animator animator;
        [SerializeField] protected GameObject checkMark;

        /// <summary>
        /// The camera that films the confetti of a completion.
        /// </summary>
        protected GameObject particleCamera;

        protected int completeTriggerID = Animator.StringToHash("Complete");
        protected int justCompletedTriggerID = Animator.StringToHash("JustCompleted");

        public int indexInList;

        public RectTransform RectTransform { get; private set; }

        protected virtual void Awake()
        {
            RectTransform = GetComponent<RectTransform>();
        }

        /// <summary>
        /// The card takes the franchise's primary colour.
        /// </summary>
        protected virtual void SetColors(Color primaryColor, Color secondaryColor)
        {
            button.GetComponent<Image>().color = primaryColor;
        }

        protected void SetSprite(Sprite sprite)
        {
            mainImage.sprite = sprite;
        }

        protected Sprite CreateSpriteFromTexture(Texture2D texture)
        {
            return LEGO.Base.Utils.CreateSpriteFromTexture(texture);
        }

        /// <summary>
        /// Called when the list stops on its items; the confetti camera is switched on for the
        /// completion animation that the card may start.
        /// </summary>
        public virtual void CheckTriggerConfetti()
        {
            if (particleCamera != null)
                particleCamera.SetActive(true);
        }
    }
}
