using LEGO.Base;
using UnityEngine;

namespace LEGO.DBIX
{
    /// <summary>
    /// Scriptable Object for the uploaded bags (Open Bag or Save Contents mode).
    /// </summary>
    [CreateAssetMenu(menuName = "Open Bag Data")]
    public class OpenBagData : ScriptableObject
    {
        /// <summary>
        /// Data is filled in through the inspector or at runtime and read by the bag viewer code.
        /// </summary>
        public GameObject bagOpenInstance;
        public ColorBagContents colorBagContents;
        public GameObject bagOpenFXInstance;

        public SkinnedMeshRenderer bagRenderer;

        public UI.StepCameraSO bagCameraLink;

        public BagNumberGeneratorLink bagNumberGeneratorLink;
    }
}
