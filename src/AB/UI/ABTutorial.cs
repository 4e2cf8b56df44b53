/*
 * Drives a step-by-step tutorial overlay through TutorialState in response to EventManager events.
 * Each state change first broadcasts a ToggleTutorialCanvasEvent that hides the tutorial and
 * world-space canvas groups, then shows only the canvas group for the new step. Subscriptions
 * start in OnEnable and end in OnDisable or on Finish. Finish also reports completion to the
 * builder and deactivates this object. Once Finish is reached, state, canvas and move events are
 * ignored.
 */
using UnityEngine;
using UnityEngine.Animations;
using LEGO.Base;

namespace LEGO.AB.UI
{
    public class ABTutorial : MonoBehaviour
    {
        [Space]
        [SerializeField] CanvasGroup _cgTutorial = default;
        [SerializeField] CanvasGroup _cgWorldSpace = default;

        [SerializeField] CanvasGroup _cgPanelSelectMiniFigOrDoll = default;
        [SerializeField] CanvasGroup _cgPanelEditAvatar = default;
        [SerializeField] CanvasGroup _cgPanelCustomizeHead = default;

        [Space]
        [SerializeField] Transform headAccArrowHolder = default;

        [SerializeField] Transform headAccDown = default;
        [SerializeField] Transform headAccSide = default;

        [Space]
        [SerializeField] PositionConstraint headAccArrowPositionConstraint = default;
        [SerializeField] PositionConstraint headAccArrowPositionConstraintDown = default;

        [SerializeField] GameObject[] arrows = default;

        TutorialState _tutorialState;
        Transform _tempMovePos;

        public enum TutorialState
        {
            None,
            ArrowMinifig,
            ArrowPencil,
            ArrowHeadAcc,
            Finish
        };

        void Awake()
        {
            // Awake runs before OnEnable, so the hide event sent by this state change does not
            // reach this component's own listener.
            ToggleArrows(false);
            ChangeTutorialState(TutorialState.None);
        }

        void OnEnable()
        {
            // Listening only starts if the EventManager exists at enable time; otherwise this
            // component gets no events until it is enabled again.
            if (EventManager.Instance != null)
            {
                EventManager.Instance.StartListening<OnInitABTutorialEvent>(InitTutorial);
                EventManager.Instance.StartListening<OnInitGhostABTutorialEvent>(InitGhostTutorial);
                EventManager.Instance.StartListening<ToggleTutorialCanvasEvent>(ToggleTutorialCanvas);
                EventManager.Instance.StartListening<MoveWorldSpaceCanvasTutorialEvent>(MoveWorldSpaceCanvasTutorial);
                EventManager.Instance.StartListening<ChangeStateEvent<TutorialState>>(OnChangeTutorialState);
            }
        }

        void OnDisable()
        {
            OnFinishSubscriptions();
        }

        void OnApplicationQuit()
        {
            // Disabling runs OnDisable, which drops the subscriptions while quitting.
            enabled = false;
        }

        void InitTutorial(OnInitABTutorialEvent e)
        {
            // An off event is ignored: it neither hides the arrows nor changes the state.
            if (e.on)
            {
                ToggleArrows(true);
                ChangeTutorialState(TutorialState.ArrowMinifig);
            }
        }

        void InitGhostTutorial(OnInitGhostABTutorialEvent e)
        {
            // The ghost run shows the first step's panel but keeps the arrows hidden.
            ToggleArrows(false);
            ChangeTutorialState(TutorialState.ArrowMinifig);
        }

        void OnChangeTutorialState(ChangeStateEvent<TutorialState> e)
        {
            // Finish is final, so later state requests are ignored.
            if (_tutorialState == TutorialState.Finish)
            {
                return;
            }

            ChangeTutorialState(e.state);
        }

        void ToggleTutorialCanvas(ToggleTutorialCanvasEvent e)
        {
            if (_tutorialState == TutorialState.Finish)
            {
                return;
            }

            ToggleCanvasGroup(_cgTutorial, e.on);
            ToggleCanvasGroup(_cgWorldSpace, e.on);
        }

        void MoveWorldSpaceCanvasTutorial(MoveWorldSpaceCanvasTutorialEvent e)
        {
            if (_tutorialState == TutorialState.Finish)
            {
                return;
            }
            // The edit panel moves only when a position transform is found for the given avatar.
            _tempMovePos = WardrobeGUI.GetAvatarPos(e.active);

            if (_tempMovePos != null)
            {
                _cgPanelEditAvatar.transform.position = WardrobeGUI.GetAvatarPos(e.active).position;
            }
        }

        void ChangeTutorialState(TutorialState newState)
        {
            if (EventManager.Instance != null)
            {
                // Sent before the new state is stored, so when the new state is Finish, the
                // previous state still lets ToggleTutorialCanvas hide the canvases.
                EventManager.Instance.TriggerEvent(new ToggleTutorialCanvasEvent(false));
            }

            _tutorialState = newState;

            switch (_tutorialState)
            {
                case TutorialState.None:
                    ToggleCanvasGroup(_cgPanelSelectMiniFigOrDoll, false);
                    ToggleCanvasGroup(_cgPanelEditAvatar, false);
                    ToggleCanvasGroup(_cgPanelCustomizeHead, false);
                    break;
                case TutorialState.ArrowMinifig:
                    ToggleCanvasGroup(_cgPanelSelectMiniFigOrDoll, true);
                    ToggleCanvasGroup(_cgPanelEditAvatar, false);
                    ToggleCanvasGroup(_cgPanelCustomizeHead, false);
                    break;
                case TutorialState.ArrowPencil:
                    ToggleCanvasGroup(_cgPanelEditAvatar, true);
                    ToggleCanvasGroup(_cgPanelSelectMiniFigOrDoll, false);
                    ToggleCanvasGroup(_cgPanelCustomizeHead, false);
                    break;
                case TutorialState.ArrowHeadAcc:
                    // Phones point the down arrow's constraint at headAccDown and hide the side
                    // arrow; other devices do the reverse with headAccSide.
                    if (AvatarBuilderGUI.Device == AvatarBuilderGUI.DeviceType.PHONE)
                    {
                        headAccArrowPositionConstraint.gameObject.SetActive(false);
                        AssignConstraint(headAccDown, headAccArrowPositionConstraintDown);
                    }
                    else
                    {
                        headAccArrowPositionConstraintDown.gameObject.SetActive(false);
                        AssignConstraint(headAccSide, headAccArrowPositionConstraint);
                    }
                    // The head step's panel is shown only after its arrow constraint has been set
                    // up.
                    ToggleCanvasGroup(_cgPanelCustomizeHead, true);
                    ToggleCanvasGroup(_cgPanelSelectMiniFigOrDoll, false);
                    ToggleCanvasGroup(_cgPanelEditAvatar, false);
                    break;
                case TutorialState.Finish:
                    ToggleCanvasGroup(_cgPanelSelectMiniFigOrDoll, false);
                    ToggleCanvasGroup(_cgPanelEditAvatar, false);
                    ToggleCanvasGroup(_cgPanelCustomizeHead, false);
                    AvatarBuilder.Instance.Main.OnFinishedABTutorial();
                    // Subscriptions are removed before deactivation, so no later event reaches
                    // this object.
                    OnFinishSubscriptions();
                    this.gameObject.SetActive(false);
                    break;
            }
        }

        void ToggleArrows(bool on)
        {
            for (int i = 0; i < arrows.Length; i++)
            {
                arrows[i].gameObject.SetActive(on);
            }
        }

        void AssignConstraint(Transform trans, PositionConstraint posCon)
        {
            // ConstraintSource is a struct, so the changed copy of source 0 has to be written
            // back; its weight is kept. The constraint needs at least one source.
            ConstraintSource csTemp = posCon.GetSource(0);
            csTemp.sourceTransform = trans;

            posCon.SetSource(0, csTemp);
        }

        void OnFinishSubscriptions()
        {
            if (EventManager.Instance != null)
            {
                EventManager.Instance.StopListening<OnInitABTutorialEvent>(InitTutorial);
                EventManager.Instance.StopListening<OnInitGhostABTutorialEvent>(InitGhostTutorial);
                EventManager.Instance.StopListening<ToggleTutorialCanvasEvent>(ToggleTutorialCanvas);
                EventManager.Instance.StopListening<MoveWorldSpaceCanvasTutorialEvent>(MoveWorldSpaceCanvasTutorial);
                EventManager.Instance.StopListening<ChangeStateEvent<TutorialState>>(OnChangeTutorialState);
            }
        }

        static void ToggleCanvasGroup(CanvasGroup cg, bool isOn)
        {
            if (cg == null)
            {
                LEGOLogger.LogDebug("No canvas given");
                return;
            }

            // Alpha, interaction and raycast blocking switch together, so a hidden group neither
            // shows nor catches input.
            cg.alpha = isOn ? 1.0f : 0.0f;
            cg.interactable = isOn;
            cg.blocksRaycasts = isOn;
        }
    }
}
