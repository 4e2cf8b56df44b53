/*
 * In Awake, adds each named layer to the culling mask of the Camera and Light on the same
 * GameObject, and to the event mask of its PhysicsRaycaster. Each target is changed only when its
 * flag is set and the component exists.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class CullingMaskLayer : MonoBehaviour
{
    public List<string> layers;
    public bool maskCamera;
    public bool maskLight;
    public bool maskPhysicsRaycaster;

    void Awake()
    {
        Camera camera = gameObject.GetComponent<Camera>();
        Light light = gameObject.GetComponent<Light>();
        PhysicsRaycaster physicsRaycaster = gameObject.GetComponent<PhysicsRaycaster>();

        foreach (var layer in layers)
        {
            // NameToLayer returns -1 for an unknown name, so that entry is logged and skipped. A
            // valid index such as 8 sets bit value 256 with OR, keeping any bits that were already
            // set.
            int layerIndex = LayerMask.NameToLayer(layer);
            if (layerIndex == -1)
            {
                Debug.LogError("Missing layer named: " + layer);
                continue;
            }

            if (maskCamera && camera != null)
            {
                camera.cullingMask |= 1 << layerIndex;
            }

            if (maskLight && light != null)
            {
                light.cullingMask |= 1 << layerIndex;
            }

            if (maskPhysicsRaycaster && physicsRaycaster != null)
            {
                physicsRaycaster.eventMask |= (1 << layerIndex);
            }
        }
    }
}
