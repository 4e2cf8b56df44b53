/*
 * Drives a legacy Animation component, continuously playing randomly chosen idle clips and letting
 * callers override them with a named clip or a reactive clip matched by item type and connection
 * ID. Each frame, Update asks the subclass to refresh the hand state, and if no clip routine is
 * running it draws an eligible idle entry. PlayAnimationRoutine is the one playback path: it sets
 * the clip speed, plays the clip loopCount times and then clears animating so Update picks the
 * next idle. Entries should be registered under the same string held in their name field, because
 * the idle path looks entries up by that field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LEGO.AB.Model;
using LEGO.Base;
using UnityEngine;

namespace LEGO.AB
{
    public abstract class SkinnedAnimationPlayer : MonoBehaviour
    {
        public class SkinnedAnimEntry
        {
            public string name;
            /// <summary>
            /// Key is the item type that triggers this clip and Value its connection ID; an
            /// Undefined key marks an ordinary idle clip.
            /// </summary>
            public KeyValuePair<BaseItem.ItemType, int> reactiveAnimations;
            /// <summary>
            /// The clip is eligible only when all of these bits are set in the current hand state,
            /// so NONE always qualifies.
            /// </summary>
            public HandAccessoryState limits;
            /// <summary>
            /// Compared with a fresh Random.value on every draw, so 0.25 keeps the entry eligible
            /// roughly a quarter of the time.
            /// </summary>
            public float customPlayChance = 1f;
            public float fadeValue = 0.4f;
            public int loopCount = 1;
            public float clipSpeed = 1f;

            public bool ReactiveAnimation => reactiveAnimations.Key != BaseItem.ItemType.Undefined;
        }
        [Flags]
        public enum HandAccessoryState {
            NONE          = 0,
            LEFT_FREE  = 1 << 0,
            RIGHT_FREE = 1 << 1,
            BOTH_FREE  = LEFT_FREE | RIGHT_FREE,
            /// <summary>
            /// A separate bit, not the absence of the free bits, so NONE and BOTH_BUSY are
            /// different states.
            /// </summary>
            BOTH_BUSY  = 1 << 2
        }

        protected HandAccessoryState handAccessoryState;
        protected Dictionary<string, SkinnedAnimEntry> animationEntries;

        protected Transform spineJointT;
        protected SkinnedAnimEntry currentActiveAnimEntry;
        protected Animation animComponent;
        protected bool animating;
        protected bool firstRun = true;

        protected virtual void Awake()
        {
            animationEntries = new Dictionary<string, SkinnedAnimEntry>();
            animComponent = GetComponent<Animation>();
        }

        protected abstract void RefreshHandAccessoryState();

        public Transform SetSpineJointT { set => spineJointT = value; }
        public HandAccessoryState HandsState => handAccessoryState;

        protected void AddAnimationEntry(string animName, SkinnedAnimEntry entry)
        {
            // Assigning through the indexer replaces an entry registered under the same name
            // instead of throwing.
            animationEntries[animName] = entry;
        }

        void OnDisable()
        {
            animating = false;
            // Stopped routines never reach their own reset, so the flag is cleared here for Update
            // to start a new idle clip once re-enabled.
            StopAllCoroutines();
        }

        public void ReturnToIdleAnimation()
        {
            StopAllCoroutines();
            animating = false;
            // Calling Update directly starts the next idle clip now instead of on the next frame.
            Update();
        }
        void Update()
        {
            RefreshHandAccessoryState();
            if( !animating )
            {
                var animName = GetRandomNonReactiveAnimationName();
                currentActiveAnimEntry = animationEntries[animName];
                StartCoroutine(PlayAnimationRoutine(animName));
            }
        }
        IEnumerator PlayAnimationRoutine(string name)
        {
            animating = true;
            animComponent[name].speed = currentActiveAnimEntry.clipSpeed;
            for (int i = 0; i < currentActiveAnimEntry.loopCount; i++)
            {
                // From the second pass on, the clip is rewound so each loop replays from its
                // start.
                if( i > 0 )
                    animComponent[name].normalizedTime = 0f;

                if( firstRun )
                {
                    // On first run, we don't need to blend anything
                    // Therefore we just play whatever animation we want at the normalized time we want.
                    animComponent.Play(name);
                    firstRun = false;
                }
                else
                    animComponent.CrossFade(name, currentActiveAnimEntry.fadeValue);

                // We have a bug in unity where the normalized time might not reach 1.0f or more
                // Therefore we add an error check here that shrinks the margin a bit
                while( animComponent[name].normalizedTime < 0.98f ) yield return null;
            }
            animating = false;
        }

        public void PlayCustomAnimation(string name)
        {
            // Only one routine may drive the clip; animating stays true, so Update will not
            // replace this clip while it plays.
            StopAllCoroutines();
            currentActiveAnimEntry = animationEntries[name];
            StartCoroutine(PlayAnimationRoutine(name));
        }

        public void PlayCustomAnimationType(int connectionID, bool interruptReactives, params BaseItem.ItemType[] types)
        {
            BaseItem.ItemType type;
            // types must hold at least one element, or types[0] throws.
            if( types.Length > 1 )
                type = Utils.RandomFromList(new List<BaseItem.ItemType> (types) );
            else
                type = types[0];

            // If we reached here and we're currently not playing a reactive animation, play the reaction.
            // If we chose to interrupt reactives, do so.
            if (currentActiveAnimEntry == null || !currentActiveAnimEntry.ReactiveAnimation || interruptReactives)
            {
                // Run through the animationEntries until we find a reaction with our desired connectionID and type
                foreach( var kvp in animationEntries)
                {
                    // Every match restarts playback, so when several entries match, the last one
                    // enumerated is the one left playing.
                    if(kvp.Value.reactiveAnimations.Key == type && kvp.Value.reactiveAnimations.Value == connectionID)
                    {
                        StopAllCoroutines();
                        currentActiveAnimEntry = kvp.Value;
                        StartCoroutine(PlayAnimationRoutine(kvp.Value.name));
                    }
                }
            }
        }

        string GetRandomNonReactiveAnimationName()
        {
            // The mask test keeps entries whose limits are contained in the hand state: with
            // LEFT_FREE (1) and limits BOTH_FREE (3), 1 & 3 gives 1, not 3, so the entry is
            // skipped.
            return Utils.RandomFromList(animationEntries.Where(
                d => !d.Value.ReactiveAnimation &&
                     UnityEngine.Random.value <= d.Value.customPlayChance &&
                     (handAccessoryState & d.Value.limits) == d.Value.limits).
                    Select(d => d.Value.name).
                    ToList());
        }
    }
}
