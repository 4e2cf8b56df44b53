/*
 * Lets touch gestures inspect one object. Pan and swipe gestures move and rotate the object given
 * to SetObjectToView, while a pinch moves the camera along its view direction. RegisterGestures
 * adds or removes the three handlers on the shared InputManager, and pan and orbit do nothing
 * until an object is set.
 */
using LEGO.DBILib;
using LEGO.Base;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Scripting;

namespace LEGO.DBIX.Validator
{
    public class ValidatorCamera : MonoBehaviour
    {
        public Camera Camera { get; private set; }

        /// <summary>
        /// Passing false removes the same handlers; calling with true twice subscribes each handler
        /// twice.
        /// </summary>
        public void RegisterGestures(bool register = true)
        {
    
            if (register)
            {
                InputManager.Instance.FullscreenPanGestureRecognized += Pan;
                InputManager.Instance.FullscreenSwipeGestureRecognized += Orbit;
                InputManager.Instance.FullscreenPinchGestureRecognized += Zoom;
            }
            else
            {
                InputManager.Instance.FullscreenPanGestureRecognized -= Pan;
                InputManager.Instance.FullscreenSwipeGestureRecognized -= Orbit;
                InputManager.Instance.FullscreenPinchGestureRecognized -= Zoom;
            }
        }

        CameraInfo _cameraInfo;
        GameObject _brick;

        [Space]
        [Range(0.0f, 10.0f)]
        [SerializeField]
        private float panSensitivity = 0.1f;

        [Space]
        [Range(0.0f, 200f)]
        [SerializeField]
        private float orbitSensitivity = 100f;

        [Space]
        [Range(0.0f, 200f)]
        [SerializeField]
        private float zoomSensitivity = 40f;

        public void SetObjectToView(GameObject obj)
        {
            // The Camera component is looked up only on the first call, and a whole-screen input
            // zone is registered for it at the same time.
            if (Camera == null)
            {
                Camera = this.GetComponent<Camera>();
                InputManager.Instance.AddInputZone(new InputManager.InputZone(InputManager.Zone.ALL, Camera));
            }
            
            _brick = obj;
        }

        public void Orbit(InputManager.Zone zone, Vector3 delta)
        {
            // Both turns are made in world space and scaled by orbitSensitivity in degrees; e.g. a
            // delta.x of 0.01 at 100 turns the object 1 degree about up.
            if (_brick != null)
            {
                // Rotate the object around the world up axis
                _brick.transform.Rotate(Vector3.up, -delta.x * orbitSensitivity, Space.World);

                // ...and then rotate around the world right axis
                _brick.transform.Rotate(Vector3.right, delta.y * orbitSensitivity, Space.World);
            }
        }

        void Pan(InputManager.Zone zone, Vector2 delta)
        {
            // With a delta of (0.5,0), a sensitivity of 0.1 and a distance of 10, the object moves
            // 0.5 units along world x.
            if (_brick != null)
            {
                // Base pan amount on zoom amount, so panning speed matches apparent object speed
                Vector3 pos = delta * panSensitivity * Vector3.Distance(this.transform.position, _brick.transform.position);
                _brick.transform.Translate(pos, Space.World);
            }
        }

        public void Zoom(InputManager.Zone zone, float delta)
        {
            // Zoom moves the camera, not the object, and runs even when no object is set; a
            // positive delta moves it forward.
            float movement = delta * zoomSensitivity;
            this.transform.position += this.transform.forward * movement;
        }
    }
}
