/*
 * Moves the bricks root between per-step model transformations, either at once or as a timed
 * tween. Init hooks the player's pre- and post-step events: before a step the target matrix is
 * read from the target step, and after it the current matrix becomes that target's inverse.
 * Applying current then target therefore undoes the last step's transformation and adds the next
 * one. ApplyEMTTransformation snaps the root, StartTweenEMTTransform animates the same change
 * about a pivot, and StopTweenEMTTransform ends it early at the stored end pose. Init must run
 * first, since it sets the player, root and pivot.
 */
using System;
using System.Collections;
using LEGO.Base;
using UnityEngine;

namespace LEGO.DBIX
{
    public class EffectiveModelTransformationManager : MonoBehaviour
    {
        private const float TARGET_EMT_TRANSFORM_TIME = 0.8f;
        private const float MIN_EMT_TRANSFORM_SPEED = 1f; // MIN SPEED BECAUSE WHEN THERE IS NO TRANSFORM, SPEED CAN BE TOO DIFFERENT COMPARED TO DISTANCE TO REACH OR EVEN BE STILL        
        private const float MAX_EMT_TRANSFORM_SPEED = 200f; // ONCE WE GET A REALLY LONG DISTANCE, WE SET A MAX SPEED (SOMETHING THAT LOOKS STILL IN "WORLD SPACE" POV)
        private const float EPSILON = 0.0001f;

        /// <summary>
        /// Created in Init and destroyed in Clear; during a tween the bricks root is parented to
        /// it, so moving the pivot carries the whole model.
        /// </summary>
        private GameObject _pivot;
        private Transform _bricksRootTransform;

        private BiPlayer _biPlayer;

        /// <summary>
        /// Set to the inverse of the last reached step's matrix in OnPostStep, so composing it
        /// first removes that step's transformation before the target one is added.
        /// </summary>
        private Matrix4x4 _currentStepEMT = Matrix4x4.identity;
        private Matrix4x4 _targetStepEMT = Matrix4x4.identity;

        private Coroutine emtTranformCoroutine;
        private Action onCompleteEMTTransform;

        private Vector3 _targetPosition;
        private Quaternion _targetRotation;

        public bool IsEmtAnimationRunning { get; private set; } // RETURNS TRUE WHILE THE ANIM IS PLAYING

        public Matrix4x4 CurrentEmt => _currentStepEMT;

        public Matrix4x4 TargetEmt => _targetStepEMT;

        public void Init(BiPlayer biPlayer)
        {
            _biPlayer = biPlayer;
            _bricksRootTransform = _biPlayer.BricksRoot.transform;

            // Unsubscribing first keeps a repeated Init on the same player from registering each
            // handler twice.
            _biPlayer.OnPreStep -= OnPreStep;
            _biPlayer.OnPostStep -= OnPostStep;

            _biPlayer.OnPreStep += OnPreStep;
            _biPlayer.OnPostStep += OnPostStep;

            _currentStepEMT = Matrix4x4.identity;
            _targetStepEMT = Matrix4x4.identity;

            _pivot = new GameObject("BI_Pivot");
        }

        public void Clear()
        {
            Destroy(_pivot);
        }

        public void OnPreStep()
        {
            _targetStepEMT = _biPlayer.TargetBiStep.ModelTransformation.ToTRSMatrix4x4();
        }

        public void OnPostStep()
        {
            _currentStepEMT = _targetStepEMT.inverse;
        }

        public void ApplyEMTTransformation(Matrix4x4 currentStepEMT, Matrix4x4 targetStepEMT)
        {
            _currentStepEMT = currentStepEMT;
            _targetStepEMT = targetStepEMT;

            ApplyEMTTransformation();
        }

        /// <summary>
        /// Applies the previous sub-build step's transformation to the root, then leaves current
        /// set to that matrix's inverse and puts the saved target back. Returns true when that
        /// step's matrix differs from the target held before the call.
        /// </summary>
        public bool ApplyEMTTransformationToPreviousSubbuild(DBILib.Step prevSubBuildStep)
        {
            var actualStepEMT = _targetStepEMT;
            _targetStepEMT = prevSubBuildStep.ModelTransformation.ToTRSMatrix4x4();
            ApplyEMTTransformation();
            _currentStepEMT = prevSubBuildStep.ModelTransformation.ToTRSMatrix4x4().inverse;
            var emtChanged = prevSubBuildStep.ModelTransformation.ToTRSMatrix4x4() != actualStepEMT;
            _targetStepEMT = actualStepEMT;

            return emtChanged;
        }

        public void ApplyEMTTransformation(Action onCompleted = null)
        {
            var originalPos = _bricksRootTransform.position;
            var originalRot = _bricksRootTransform.rotation;

            // The current matrix goes first to remove the old transformation, then the target one;
            // rotations are composed on the left, so each is applied in world space.
            originalPos = _currentStepEMT.MultiplyPoint3x4(originalPos);
            originalRot = _currentStepEMT.rotation * originalRot;

            originalRot = _targetStepEMT.rotation * originalRot;
            originalPos = _targetStepEMT.MultiplyPoint3x4(originalPos);

            _bricksRootTransform.rotation = originalRot;
            _bricksRootTransform.position = originalPos;

            onCompleted?.Invoke();
        }

        public void StartTweenEMTTransform(Vector3 originalPos, Quaternion originalRot, Action onCompleted = null)
        {
            onCompleteEMTTransform = onCompleted;
            emtTranformCoroutine = StartCoroutine(TweenEMTTransform(originalPos, originalRot, onCompleted));
        }

        public void StopTweenEMTTransform()
        {
            if (!IsEmtAnimationRunning) return;

            StopCoroutine(emtTranformCoroutine);

            _bricksRootTransform.SetParent(null);
            _bricksRootTransform.position = _targetPosition;
            _bricksRootTransform.rotation = _targetRotation;

            DbixApplication.Instance.AudioManager.ToggleOnTurn(false);

            onCompleteEMTTransform?.Invoke();
            IsEmtAnimationRunning = false;
            emtTranformCoroutine = null;
        }

        /// <summary>
        /// Works out the end pose from the given pose, then moves a pivot from the first active
        /// child's current pose to that child's end pose, so the model turns about that child
        /// instead of the root's origin.
        /// </summary>
        private IEnumerator TweenEMTTransform(Vector3 originalPos, Quaternion originalRot, Action onCompleted = null)
        {
            IsEmtAnimationRunning = true;

            var rootOriginalPosition = _bricksRootTransform.position;
            var rootOriginalRotation = _bricksRootTransform.rotation;

            var targetPosition = originalPos;
            var targetRotation = originalRot;

            targetPosition = _currentStepEMT.MultiplyPoint3x4(targetPosition);
            targetRotation = _currentStepEMT.rotation * targetRotation;
            targetPosition = _targetStepEMT.MultiplyPoint3x4(targetPosition);
            targetRotation = _targetStepEMT.rotation * targetRotation;

            bool samePosition = Vector3.Distance(_bricksRootTransform.position, targetPosition) < EPSILON;
            // Rotations are compared by exact Euler angles, so any tiny difference counts as a
            // change.
            bool sameRotation = _bricksRootTransform.rotation.eulerAngles == targetRotation.eulerAngles;

            if (samePosition && sameRotation)
            {
                onCompleted?.Invoke();
                IsEmtAnimationRunning = false;
                yield break;
            }

            // Speed is distance over 0.8 s, clamped to 1..200. For 4 units: speed 5, time 0.8 s;
            // 0.4 units: 0.5 clamped to 1, time 0.4 s; 400 units: 500 clamped to 200, time 2 s. A
            // rotation-only change has distance 0 and tweenTime 0, so the loop below does not run
            // and the root snaps to the end pose.
            float theoreticalSpeed = Mathf.Clamp((targetPosition - _bricksRootTransform.position).magnitude / TARGET_EMT_TRANSFORM_TIME, MIN_EMT_TRANSFORM_SPEED, MAX_EMT_TRANSFORM_SPEED);
            float tweenTime = (targetPosition - _bricksRootTransform.position).magnitude / theoreticalSpeed;

            _targetPosition = targetPosition;
            _targetRotation = targetRotation;

            // The root is placed at its end pose for a moment so the first active child's end pose
            // can be read in world space.
            _bricksRootTransform.rotation = targetRotation;
            _bricksRootTransform.position = targetPosition;

            Transform firstActive = GetFirstActiveChild(_bricksRootTransform);

            if (firstActive != null)
            {
                DbixApplication.Instance.AudioManager.ToggleOnTurn(true);

                targetPosition = firstActive.position;
                targetRotation = firstActive.rotation;

                // The root goes back to its start pose before being parented under the pivot,
                // which keeps world pose, so the pivot starts at the child's current pose.
                _bricksRootTransform.position = rootOriginalPosition;
                _bricksRootTransform.rotation = rootOriginalRotation;

                _pivot.transform.position = firstActive.position;
                _pivot.transform.rotation = firstActive.rotation;
                _bricksRootTransform.SetParent(_pivot.transform, true);

                var time = 0f;

                var startLerpRotation = _pivot.transform.rotation;
                var startLerpPosition = _pivot.transform.position;
                while (time < tweenTime)
                {
                    _pivot.transform.rotation = Quaternion.Lerp(startLerpRotation, targetRotation, Mathf.Clamp01(time / tweenTime));
                    _pivot.transform.position = Vector3.Lerp(startLerpPosition, targetPosition, Mathf.Clamp01(time / tweenTime));

                    time += Time.deltaTime;

                    yield return null;
                }

                // Unparents and snaps to the stored end pose, since the last lerp step may stop
                // short of 1.
                _bricksRootTransform.SetParent(null);
                _bricksRootTransform.position = _targetPosition;
                _bricksRootTransform.rotation = _targetRotation;

                DbixApplication.Instance.AudioManager.ToggleOnTurn(false);
            }

            // With no active child the root was already left at its end pose above, with no
            // animation or sound.
            onCompleted?.Invoke();
            IsEmtAnimationRunning = false;
        }

        private Transform GetFirstActiveChild(Transform parent)
        {
            // Only direct children are checked, in sibling order.
            foreach (Transform child in parent)
            {
                if (child.gameObject.activeInHierarchy)
                {
                    return child;
                }
            }

            return null;
        }
    }
}
