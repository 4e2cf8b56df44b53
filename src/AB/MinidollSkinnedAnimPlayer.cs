/*
 * Sets up the skinned animation player for the minidoll rig. On Awake it registers each named clip
 * with its hand limits, loop count, play chance, speed and reactive item trigger. It also works
 * out which hands are free by counting the children under each wrist joint. The base class holds
 * handAccessoryState and the entry table; this subclass supplies only the rig's joint paths,
 * threshold and clips.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LEGO.AB
{
    public class MinidollSkinnedAnimPlayer : SkinnedAnimationPlayer
    {
        protected override void RefreshHandAccessoryState()
        {
            // The state is reset first so that flags from an earlier refresh don't linger; the two
            // checks below each OR in the flag for one free hand.
            handAccessoryState = HandAccessoryState.NONE;
            var pathR = spineJointT.Find("J_Clav_RI/J_Shoulder_RI/J_Elbow_RI/J_Wrist_RI");
            var pathL = spineJointT.Find("J_Clav_LE/J_Shoulder_LE/J_Elbow_LE/J_Wrist_LE");

            // A wrist with three or fewer children counts as free: with 3 children RIGHT_FREE is
            // set, with 4 it is not. Both wrist paths must exist under spineJointT.
            if (pathR.childCount <= 3) { handAccessoryState |= HandAccessoryState.RIGHT_FREE; }
            if (pathL.childCount <= 3) { handAccessoryState |= HandAccessoryState.LEFT_FREE; }
            // Neither hand passed its check, so the state becomes BOTH_BUSY instead of staying at
            // NONE.
            if (handAccessoryState == HandAccessoryState.NONE) { handAccessoryState = HandAccessoryState.BOTH_BUSY; }
        }

        private void Awake()
        {
            // The base setup runs before any entry is added.
            base.Awake();

            #region ANIMATION ENTRIES ADD

            	AddAnimationEntry ("idle",  new SkinnedAnimEntry () { name = "idle",  limits = HandAccessoryState.NONE});
            AddAnimationEntry ("idle2", new SkinnedAnimEntry () { name = "idle2", loopCount = 2, limits = HandAccessoryState.NONE });
            AddAnimationEntry ("idle3", new SkinnedAnimEntry () { name = "idle3",                  limits = HandAccessoryState.BOTH_FREE});
            AddAnimationEntry ("idle4", new SkinnedAnimEntry () { name = "idle4",                  limits = HandAccessoryState.BOTH_FREE});
            AddAnimationEntry ("wave",  new SkinnedAnimEntry () { name = "wave",  customPlayChance = 0.5f, limits = HandAccessoryState.RIGHT_FREE});

            AddAnimationEntry("dressed1", new SkinnedAnimEntry () { name = "dressed1", limits = HandAccessoryState.NONE, reactiveAnimations = new KeyValuePair<Model.BaseItem.ItemType, int>(Model.BaseItem.ItemType.Torso, 0)});
            AddAnimationEntry("dressed2", new SkinnedAnimEntry () { name = "dressed2", limits = HandAccessoryState.NONE, reactiveAnimations = new KeyValuePair<Model.BaseItem.ItemType, int>(Model.BaseItem.ItemType.Legs, 0)});

            // The two HandAccessory entries differ only in the int paired with the item type: 1
            // for the left-hand key and 0 for the right. Both play at 0.7 speed.
            AddAnimationEntry ("reactivelefthand",  new SkinnedAnimEntry () { name = "reactivelefthand",  limits = HandAccessoryState.NONE, reactiveAnimations = new KeyValuePair<Model.BaseItem.ItemType, int>(Model.BaseItem.ItemType.HandAccessory, 1), clipSpeed = 0.7f});
            AddAnimationEntry ("reactiverighthand", new SkinnedAnimEntry () { name = "reactiverighthand", limits = HandAccessoryState.NONE, reactiveAnimations = new KeyValuePair<Model.BaseItem.ItemType, int>(Model.BaseItem.ItemType.HandAccessory, 0), clipSpeed = 0.7f});

            #endregion
        }
    }
}
