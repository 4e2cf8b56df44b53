/*
 * Button subclass that fires an Animator trigger on click and swaps its image sprite and tint by
 * selection state. The color field carries the tint across the disabled state. It is captured on
 * entering Disabled and written back by any other state, by SetColor or by OnDisable.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LEGO.DBIX.UI
{
    /// <summary>
    /// An UnityUI button, but with an Animator for its click animation
    /// </summary>
    public class PressButton : Button
    {
        [SerializeField]
        private Image highlightImage;
        [SerializeField]
        private Image buttonImage;

        private Animator myAnimator;

        private int PressAnimationID = Animator.StringToHash("Press");
        private Color color;

        protected override void Awake()
        {
            myAnimator = GetComponent<Animator>();
            SetupClickListener();
        }

        public void SetColor(Color color)
        {
            this.color = color;
            // While disabled, only the stored color changes; the next non-disabled transition
            // applies it.
            if (currentSelectionState != SelectionState.Disabled)
                buttonImage.color = color;
        }

        public void SetupClickListener()
        {
            // Each call adds another listener, so the trigger fires once per registration.
            onClick.AddListener(() => { myAnimator.SetTrigger(PressAnimationID); });
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            buttonImage.color = color;
        }

        /// <summary>
        /// State Machine to proccess the stylistic, and functional attributes of the Button.
        /// </summary>
        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            if (highlightImage != null)
                highlightImage.gameObject.SetActive(state != SelectionState.Disabled);

            if (state == SelectionState.Disabled)
            {
                color = buttonImage.color;
                buttonImage.sprite = spriteState.disabledSprite;
            }
            else
            {
                // Every non-disabled state, including Normal, shows the pressed sprite.
                buttonImage.sprite = spriteState.pressedSprite;
                buttonImage.color = color;
            }
        }
    }

}
