using UnityEngine;

namespace LEGO.DBIX {
    /// <summary>
    /// This is a utility script used to link a prefab to the current scene.
    /// </summary>
    public class PrefabLinker : MonoBehaviour {
        [SerializeField]
        GameObject prefab;
        [SerializeField]
        bool inactiveAfterAwake;
    
        private void Awake() {
            // The instance becomes a child of this object, so deactivating this object below hides
            // it too.
            Object.Instantiate(prefab, transform);
            if (inactiveAfterAwake)
            {
                // Awake of the instance has already run during Instantiate, so setting up happens
                // before it is hidden.
                gameObject.SetActive(false);
            }
        }
    }
}
