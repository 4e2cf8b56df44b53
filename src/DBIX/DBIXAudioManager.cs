/*
 * Plays the app's UI and build-step sound effects and switches overall sound on or off. Each sound
 * group has its own AudioSource, and its clips come from the shared DBIXAudioData asset. All
 * playback goes through AudioUtils.PlayASound; some calls pass true as its third argument, while
 * others leave it at its default. ToggleAudio moves between the data's normal and silence states
 * and raises OnAudioStateChangedEvent, which DBIXManager relays to the host application.
 */
using UnityEngine;
using LEGO.Base;
using LEGO.DBIX.Model;

namespace LEGO.DBIX
{
    public class DBIXAudioManager : MonoBehaviour
    {
        #region Fields

        /// <summary>
        /// Holds the clips plus the normal and silence states with their transition time, which
        /// every method below reads.
        /// </summary>
        [Space (10f), Header("COMMON AUDIO"), Space(10f)]
        [SerializeField] private DBIXAudioData _dbixAudioData;

        /// <summary>
        /// One source per sound group; the step source serves both the forward and back clips, and
        /// the bag source serves both appear and tap.
        /// </summary>
        [Space (20f)]
        [SerializeField] private AudioSource _clickSource;
        [SerializeField] private AudioSource _modelCompleteSource;
        [SerializeField] private AudioSource _toggleEOPSource;
        [SerializeField] private AudioSource _stepSource;
        [SerializeField] private AudioSource _bagSource;
        [SerializeField] private AudioSource _turnToggleSource;
        [SerializeField] private AudioSource _turnLoopSource;
        [SerializeField] private AudioSource _toggleHiddenButtonsSource;
        [SerializeField] private AudioSource _checkMarkSource;
        [SerializeField] private AudioSource _checkMarkClickSource;
        [SerializeField] private AudioSource _toggleTrashingSource;
        [SerializeField] private AudioSource _dropTrashSource;
        [SerializeField] private AudioSource _toggleHiddenSource;
        [SerializeField] private AudioSource _frameSnapSource;

        public delegate void AudioStateChangedHandler(bool soundOn);
        /// <summary>
        /// Raised only by ToggleAudio, with the requested state, after the transition has been
        /// started; the Play methods raise nothing.
        /// </summary>
        public event AudioStateChangedHandler OnAudioStateChangedEvent;

        #endregion Fields

        /// <summary>
        /// True transitions to the normal state and false to silence, both over _transitionTime.
        /// The event fires either way, even when the requested state is already the current one.
        /// </summary>
        public void ToggleAudio(bool isOn)
        {
            if (isOn)
            {
                _dbixAudioData.normal.TransitionTo(_dbixAudioData._transitionTime);
            }
            else
            {
                _dbixAudioData.silence.TransitionTo(_dbixAudioData._transitionTime);
            }

            OnAudioStateChangedEvent?.Invoke(isOn);
        }

        /// <summary>
        /// Plays the generic click for UI Buttons
        /// </summary>
        /// <param name="changePitch">Should the pitch be changed on each click?</param>
        public void PlayGenericClickSound(bool changePitch = false)
        {
            AudioUtils.PlayASound(_clickSource, _dbixAudioData.clickClip, changePitch);
        }

        public void PlayEOPClickSound()
        {
            AudioUtils.PlayASound(_toggleEOPSource, _dbixAudioData.toggleEOPClip, true);
        }

        /// <summary>
        /// Forward and back use different clips but the same source; usePitch is handed straight to
        /// PlayASound.
        /// </summary>
        public void PlayNextOrBackStepSound(bool isNextStep, bool usePitch)
        {
            if (isNextStep)
            {
                AudioUtils.PlayASound(_stepSource, _dbixAudioData.stepForwardClip, usePitch);
            }
            else
            {
                AudioUtils.PlayASound(_stepSource, _dbixAudioData.stepBackClip, usePitch);
            }
        }

        /// <summary>
        /// Defaults to the short clip; pass false for the long one. Both clips share one source.
        /// </summary>
        public void PlayOnModelCompleteSound(bool isShort = true)
        {
            if (isShort)
            {
                AudioUtils.PlayASound(_modelCompleteSource, _dbixAudioData.modelCompleteShortClip);
            }
            else
            {
                AudioUtils.PlayASound(_modelCompleteSource, _dbixAudioData.modelCompleteLongClip);
            }
        }

        public void PlayBagAppearSound()
        {
            AudioUtils.PlayASound(_bagSource, _dbixAudioData.bagAppearClip);
        }

        public void PlayBagTapSound()
        {
            AudioUtils.PlayASound(_bagSource, _dbixAudioData.bagTapClip);
        }

        public void ToggleOnTurn(bool isTurning)
        {
        }

        /// <summary>
        /// Picks the on or off clip from isOn. This follows the same pattern as ToggleHidden but
        /// uses a separate source.
        /// </summary>
        public void ToggleHiddenButtons(bool isOn)
        {
            AudioUtils.PlayASound(_toggleHiddenButtonsSource, isOn ? _dbixAudioData.toggleHiddenButtonsOnClip : _dbixAudioData.toggleHiddenButtonsOffClip);
        }

        public void ToggleHidden(bool isOn)
        {
            if (isOn)
            {
                AudioUtils.PlayASound(_toggleHiddenSource, _dbixAudioData.toggleHiddenOnClip);
            }
            else
            {
                AudioUtils.PlayASound(_toggleHiddenSource, _dbixAudioData.toggleHiddenOffClip);
            }
        }

        /// <summary>
        /// The checkmark click and the checkmark itself use separate sources and separate clips.
        /// </summary>
        public void PlayCheckmarkClick()
        {
            AudioUtils.PlayASound(_checkMarkClickSource, _dbixAudioData.checkMarkClickClip, true);
        }

        public void PlayCheckmark()
        {
            AudioUtils.PlayASound(_checkMarkSource, _dbixAudioData.checkMarkClip);
        }

        public void PlayDeleteButtonClickSound()
        {
            AudioUtils.PlayASound(_toggleTrashingSource, _dbixAudioData.toggleTrashingClip, true);
        }

        public void PlayTrashDrop()
        {
            AudioUtils.PlayASound(_dropTrashSource, _dbixAudioData.dropTrashClip, true);
        }

        public void PlayFrameSnap ()
        {
            AudioUtils.PlayASound(_frameSnapSource, _dbixAudioData.frameSnapClip, true);
        }
        
    }
}
