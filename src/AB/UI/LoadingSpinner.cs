/*
 * Rotates the object about its local Z axis every frame, so its speed pulses.
 */
using UnityEngine;

namespace LEGO.AB.UI
{
    public class LoadingSpinner : MonoBehaviour
    {
        public float degreesPerSec = 540;

        void Update()
        {
            Vector3 euler = transform.localEulerAngles;
            // The speed factor is 0.2 plus the sine term, capped at 1. At the default it runs
            // between 108 and 540 degrees per second.
            euler.z += Mathf.Clamp01(0.2f + Mathf.Abs(Mathf.Sin(Time.realtimeSinceStartup * 3.65f))) * degreesPerSec * Time.deltaTime;
            transform.localEulerAngles = euler;
        }
    }
}
