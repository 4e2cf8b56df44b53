/*
 * Wraps one sub-build for BiPlayer: it collects the sub-build's steps and the StepBricks of its
 * bricks, and hides or shows those bricks relative to the player's target step. The constructor
 * reads BiPlayer.BricksMap, so it must run after the player has created its bricks, and Initialize
 * links the parent wrapper afterwards. Hiding either takes this sub-build's bricks from steps
 * before the target, or the parent build's bricks placed before the target sub-build's first step.
 */
using System.Collections.Generic;
using LEGO.Base;
using LEGO.DBIX.Model;
using LEGO.DBILib;
using UnityEngine;

namespace LEGO.DBIX
{
    /// <summary>
    /// Main Custom DBI subbuild wrapper class
    /// </summary>
    public class BiSubBuild
    {
        #region private members

        private BiPlayer biPlayer;

        #endregion private members

        #region public members

        /// <summary>
        /// Holds only the bricks that have a StepBrick in the player's map; others are skipped.
        /// </summary>
        public List<StepBrick> stepBricks;
        public List<Step> steps;
        public SubBuild subBuild;

        /// <summary>
        /// Null for the wrapper of the path itself.
        /// </summary>
        public Step parentStep;
        public BiSubBuild parentSubBuild;
        /// <summary>
        /// Bricks hidden by the last DisableSubBuild; EnableSubBuild removes from it each brick it
        /// shows again.
        /// </summary>
        private List<StepBrick> disabledBricks;
        public bool disabled;
        #endregion public members

        #region constructor

        public BiSubBuild(BiPlayer biPlayer, Step parentS, SubBuild subB)
        {
            this.biPlayer = biPlayer;

            this.subBuild = subB;
            this.parentStep = parentS;

            stepBricks = new List<StepBrick>();
            disabledBricks = new List<StepBrick>();

            steps = subBuild.GetSubBuildSteps();
            var bricks = subBuild.GetSubBuildBricks();
            StepBrick outBrick;
            foreach (var br in bricks)
            {
                if (biPlayer.BricksMap.TryGetValue(br, out outBrick))
                {
                    stepBricks.Add(outBrick);
                }
            }
        }

        #endregion constructor

        #region public methods

        public void Initialize(BiSubBuild parent)
        {
            this.parentSubBuild = parent;
        }

        /// <summary>
        /// Disable all the bricks that are a part of the subbuild.
        /// </summary>
        public void DisableSubBuild(bool force)
        {
            // Forced mode hides this sub-build's bricks from steps before the target step;
            // otherwise it hides the parent build's bricks placed before the target sub-build's
            // first step.
            this.disabled = true;

            this.disabledBricks.Clear();
            // The cleared list is replaced by a new one, so only the bricks hidden by this call
            // are recorded.
            this.disabledBricks = force ? GetActiveBricksInCurrentSubBuild() : GetBricksBeforeSubBuild();
            
            foreach (var b in disabledBricks)
            {
                b.ToggleVisible(false);
            }
        }

        /// <summary>
        /// Enable all the previously disabled bricks.
        /// </summary>
        public void EnableSubBuild()
        {
            // Shows the bricks of this sub-build's steps up to and including the target step,
            // whatever list was hidden before.
            this.disabled = false;

            StepBrick outBrick;
            var enabled = new List<StepBrick>();

            foreach (Step s in steps)
            {
                if (s.ChronologicalIndex <= biPlayer.TargetBiStep.ChronologicalIndex)
                {
                    foreach (var br in s.InBricks)
                    {
                        if (biPlayer.BricksMap.TryGetValue(br.Brick, out outBrick))
                        {
                            outBrick.ToggleVisible(true);
                            enabled.Add(outBrick);
                        }
                    }
                }
            }

            foreach (var br in enabled)
            {
                disabledBricks.Remove(br);
            }
        }

        #endregion public methods

        #region private methods

        /// <summary>
        /// Generate the list of bricks that have become visible.
        /// </summary>
        private List<StepBrick> GetActiveBricksInCurrentSubBuild()
        {
            List<StepBrick> activeBricks = new List<StepBrick>();
           
            foreach (var step in steps)
            {
                // Strictly before the target, so the target step's own bricks are not included.
                if (step.ChronologicalIndex < biPlayer.TargetBiStep.ChronologicalIndex)
                {
                    activeBricks.AddRange(GetStepBricks(step));
                }
            }

            return activeBricks;
        }

        /// <summary>
        /// Generate the list of bricks for the subbuild in parent build.
        /// </summary>
        private List<StepBrick> GetBricksBeforeSubBuild()
        {
            // Steps of the build that owns this sub-build's parent step; the cutoff is the first
            // step of the player's target sub-build.
            var parentBuildSteps = subBuild.Parent.Parent.GetSubBuildSteps();
            var activeBricks = new List<StepBrick>();

            foreach (var step in parentBuildSteps)
            {
                if (step.ChronologicalIndex < biPlayer.TargetSubBuild.steps[0].ChronologicalIndex)
                {
                    activeBricks.AddRange(GetStepBricks(step));
                }
            }

            return activeBricks;
        }

        /// <summary>
        /// Returns the step of this sub-build with the highest chronological index below that of s,
        /// or null if none; for steps 3, 7 and 9 and s at 8 it returns 7.
        /// </summary>
        public Step GetPreviousStep(Step s)
        {
            Step ret = null;
            foreach (var st in subBuild.Steps)
            {
                if (st.ChronologicalIndex < s.ChronologicalIndex)
                {
                    if (ret != null)
                    {
                        if (ret.ChronologicalIndex < st.ChronologicalIndex)
                        {
                            ret = st;
                        }
                    }
                    else
                    {
                        ret = st;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Get all the bricks belonging to a single step.
        /// </summary>
        private List<StepBrick> GetStepBricks(Step step)
        {
            var bricks = new List<StepBrick>();
            StepBrick brick;

            // Bricks without a StepBrick in the player's map are skipped rather than throwing.
            foreach (var stepBrick in step.InBricks)
            {
                if (biPlayer.BricksMap.TryGetValue(stepBrick.Brick, out brick))
                {
                    bricks.Add(brick);
                }
            }

            return bricks;
        }
        #endregion private methods
    }
}
