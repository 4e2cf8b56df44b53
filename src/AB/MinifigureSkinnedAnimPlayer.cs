/*
 * Sets up the skinned animation player for the minifigure rig. Awake registers idle, reactive,
 * wave and dance clips, almost all slowed to 0.85 speed. RefreshHandAccessoryState decides which
 * hands are free from the child count under each hand joint, and the result is stored in the base
 * class's handAccessoryState. This subclass supplies only the rig-specific joint paths, threshold
 * and clip table.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LEGO.AB
{
    public class MinifigureSkinnedAnimPlayer : SkinnedAnimationPlayer
    {
        protected override void RefreshHandAccessoryState()
        {
            // The state is reset so that only this refresh's results count; each free hand then
            // ORs in its flag.
            handAccessoryState = HandAccessoryState.NONE;
            var pathR = spineJointT.Find("shoulder_R/armUp_R/arm_R/wristTwist_R/wrist_R/hand_R");
            var pathL = spineJointT.Find("shoulder_L/armUp_L/arm_L/wristTwist_L/wrist_L/hand_L");

            // This rig's threshold is four children. A hand_R joint with 4 children leaves the
            // right hand free; one with 5 does not. Both six-joint paths must exist under
            // spineJointT.
            if (pathR.childCount <= 4) { handAccessoryState |= HandAccessoryState.RIGHT_FREE; }
            if (pathL.childCount <= 4) { handAccessoryState |= HandAccessoryState.LEFT_FREE; }
			// If no flag was set, both hands are marked busy instead of leaving the state at NONE.
			if (handAccessoryState == HandAccessoryState.NONE) { handAccessoryState = HandAccessoryState.BOTH_BUSY; }
        }

        private void Awake()
        {
            base.Awake();

            #region ANIMATION ENTRIES ADD

            // Every entry sets clipSpeed, mostly 0.85. Entries that set no limits keep the entry's
            // default.
            AddAnimationEntry ("idle1",     new SkinnedAnimEntry () { name = "idle1", clipSpeed = 0.85f });
            // idle2 and idle3 need both hands free, and idle2 also loops three times.
            AddAnimationEntry ("idle2",     new SkinnedAnimEntry () { name = "idle2", limits = HandAccessoryState.BOTH_FREE, loopCount = 3, clipSpeed = 0.85f });
            AddAnimationEntry ("idle3",     new SkinnedAnimEntry () { name = "idle3", clipSpeed = 0.85f, limits = HandAccessoryState.BOTH_FREE });
			AddAnimationEntry ("idle4",     new SkinnedAnimEntry () { name = "idle4", loopCount = 2, clipSpeed = 0.85f });
			AddAnimationEntry ("idle5",     new SkinnedAnimEntry () { name = "idle5", loopCount = 1, clipSpeed = 0.85f });
			AddAnimationEntry ("idle6",     new SkinnedAnimEntry () { name = "idle6", loopCount = 5, clipSpeed = 0.85f });

            // Each reactive entry pairs an item type with an int: HandAccessory with 1 for the
            // left key and 0 for the right, and Torso and Legs with 0.
            AddAnimationEntry ("reactivelefthand",  new SkinnedAnimEntry () { name = "reactivelefthand",  reactiveAnimations = new KeyValuePair<Model.BaseItem.ItemType, int>(Model.BaseItem.ItemType.HandAccessory, 1), clipSpeed = 0.85f});
            AddAnimationEntry ("reactiverighthand", new SkinnedAnimEntry () { name = "reactiverighthand", reactiveAnimations = new KeyValuePair<Model.BaseItem.ItemType, int>(Model.BaseItem.ItemType.HandAccessory, 0), clipSpeed = 0.85f});
			AddAnimationEntry ("reactivetorso",     new SkinnedAnimEntry () { name = "reactivetorso", reactiveAnimations = new KeyValuePair<Model.BaseItem.ItemType, int>(Model.BaseItem.ItemType.Torso, 0), clipSpeed = 0.85f});
            AddAnimationEntry ("reactivelegs",      new SkinnedAnimEntry () { name = "reactivelegs" , reactiveAnimations = new KeyValuePair<Model.BaseItem.ItemType, int>(Model.BaseItem.ItemType.Legs, 0), clipSpeed = 0.85f});

            // wave needs only the right hand free and plays at 0.55. dance needs both hands and
            // plays at 0.95.
            AddAnimationEntry ("wave",      new SkinnedAnimEntry () { name = "wave", limits = HandAccessoryState.RIGHT_FREE, clipSpeed = 0.55f});
			AddAnimationEntry ("dance",     new SkinnedAnimEntry () { name = "dance", limits = HandAccessoryState.BOTH_FREE, clipSpeed = 0.95f});

            #endregion
        }
    }
}
