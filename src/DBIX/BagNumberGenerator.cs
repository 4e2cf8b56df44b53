/*
 * Renders a bag number into a texture. GenerateNumber spawns the number prefab under this object
 * at cameraObjectOffset, sets its text, has the snapshot camera capture a textureWidth by
 * textureHeight image, then removes the clone. While alive, the instance publishes itself through
 * the link asset so other objects can reach it.
 */
using UnityEngine;
using TMPro;
using LEGO.Base;

namespace LEGO.DBIX
{
    public class BagNumberGenerator : MonoBehaviour
    {
        [SerializeField] private BagNumberGeneratorLink bagNumberGeneratorLink;
        [SerializeField] private SnapshotCamera snapshotCamera;
        [SerializeField] private GameObject bagNumberPrefab;
        [SerializeField] private Vector3 cameraObjectOffset;
        [SerializeField] private int textureWidth = 512;
        [SerializeField] private int textureHeight = 512;

        private void Awake()
        {
            bagNumberGeneratorLink.bagNumberGenerator = this;
        }

        private void OnDestroy() 
        {
            bagNumberGeneratorLink.bagNumberGenerator = null;
        }

        public Texture2D GenerateNumber(int number)
        {
            GameObject prefabClone = Instantiate(bagNumberPrefab, transform);
            prefabClone.transform.localPosition = cameraObjectOffset;
            // Zero gives blank text. The first TextMeshPro found under the new clone is used.
            prefabClone.GetComponentInChildren<TextMeshPro>().text = number == 0 ? string.Empty : number.ToString();

            Texture2D snapshot = snapshotCamera.TakeSnapshot(textureWidth, textureHeight);

            // Deactivated before Destroy because Destroy only takes effect at the end of the
            // frame, so the clone stops rendering at once.
            prefabClone.SetActive(false);
            Destroy(prefabClone);
            return snapshot;
        }
    }
}
