/*
 * While ghost mode is on, shows the bricks of steps after the current one as ghosts, and records
 * in _ghostedBricks which bricks it ghosted. It hooks the BiPlayer's pre-step and post-step
 * events. Before a step into a different parent it un-ghosts everything, and after each step it
 * recomputes ghosting for the current sub-build. Exiting the BiPlayer clears the mode and the list
 * without calling ToggleGhost on the bricks.
 */
using System.Collections.Generic;
using LEGO.Base;
using LEGO.DBILib;
using LEGO.DBIX.Model;

namespace LEGO.DBIX
{
    public class GhostingManager
    {
        private BiPlayer _biPlayer;
        private bool ghostModeOn;

        private List<StepBrick> _ghostedBricks;

        public delegate void ToggleGhostEventHandler(bool on);
		public event ToggleGhostEventHandler OnToggleGhostEvent;

        public GhostingManager(BiPlayer biPlayer)
        {
            _biPlayer = biPlayer;
            _ghostedBricks = new List<StepBrick>();

            _biPlayer.OnPreStep += OnPreStep;
            _biPlayer.OnPostStep += OnPostStep;

            DbixApplication.Instance.OnExitBiPlayer += CleanUp;
        }

        private void CleanUp()
        {
            ghostModeOn = false;
            _ghostedBricks.Clear();
        }

        public void ToggleGhostMode(bool on)
        {
            ghostModeOn = on;
            SetGhostMode(ghostModeOn);
            OnToggleGhostEvent?.Invoke(on);
        }

        /// <summary>
        /// Walks every step of the current sub-build. Later steps are ghosted or un-ghosted
        /// according to ghostModeOn, while the current and earlier steps are made solid and
        /// visible. Sticker bricks are skipped in both branches.
        /// </summary>
        private void SetGhostMode(bool on)
        {
            BiSubBuild subBuild = _biPlayer.CurrentSubBuild;
            int stepIndex = _biPlayer.CurrentBiStep.ChronologicalIndex;

            foreach (Step step in subBuild.steps)
            {
                List<StepBrick> stepBricks = _biPlayer.GetBricksInStep(step);
                int iterationStepIndex = step.ChronologicalIndex;

                // For example, with a current index of 5, a step with index 6 gets ghosted, while
                // steps with indexes up to 5 are made solid.
                if (iterationStepIndex > stepIndex)
                {
                    foreach (StepBrick brick in stepBricks)
                    {
                        //skip sticker brick
                        if(brick.Brick.IsStickerBrick())
                        {
                            continue;
                        }

                        if (ghostModeOn)
                        {
                            // The Contains check keeps a brick from being ghosted or listed twice.
                            if (!_ghostedBricks.Contains(brick))
                            {
                                brick.ToggleGhost(true);
                                _ghostedBricks.Add(brick);
                            }
                        }
                        else
                        {
                            if (_ghostedBricks.Contains(brick))
                            {
                                brick.ToggleGhost(false);
                                _ghostedBricks.Remove(brick);
                            }
                        }
                    }
                }
                else
                {
                    foreach (StepBrick brick in stepBricks)
                    {
                        //skip sticker brick
                        if(brick.Brick.IsStickerBrick())
                        {
                            continue;
                        }

                        brick.ToggleGhost(false);
                        brick.ToggleVisible(true);
                        _ghostedBricks.Remove(brick);
                    }

                }
            }
        }

        private void OnPreStep()
        {
            // Runs only when the target step has a different Parent from the current one; within
            // the same parent, the list is kept and refreshed after the step.
            if (ghostModeOn && _biPlayer.CurrentBiStep.Parent != _biPlayer.TargetBiStep.Parent)
            {
                foreach (StepBrick ghostedBrick in _ghostedBricks)
                {
                    ghostedBrick.ToggleGhost(false);
                }
                _ghostedBricks.Clear();
            }
        }

        private void OnPostStep()
        {
            if (ghostModeOn)
            {
                SetGhostMode(_biPlayer.SteppedForward);
            }
        }
    }
}
