/*
 * Switches its own GameObject off as soon as Awake runs.
 */
using UnityEngine;
using TMPro;

namespace LEGO.CYVODEX
{
    public class DeactivateObject : MonoBehaviour
    {
        void Awake()
        {
            // Deactivating here stops this object's later Start and Update calls.
            gameObject.SetActive(false);
        }

    }
}
