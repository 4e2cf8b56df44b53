/*
 * Raises an inspector-configured event when Unity reports that the particle system on this
 * GameObject has stopped.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using LEGO.Base;

[System.Serializable] 
public class ParticlesStopCallback : UnityEvent {}

public class ParticlesCallbackController : MonoBehaviour {
    [SerializeField] 
    private ParticlesStopCallback particlesStopCallback = null;

    void OnParticleSystemStopped()
    {
        particlesStopCallback?.Invoke();
    }
}
