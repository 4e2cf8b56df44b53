// Stand-in for the Graphy plug-in's GraphyManager (the on-screen performance monitor): only the
// module states and positions that the project's Graphy UI interfaces name; nothing is measured.
using UnityEngine;

namespace Tayx.Graphy
{
    public class GraphyManager : MonoBehaviour
    {
        public enum ModuleState { Full, Basic, Off }

        public enum ModulePosition { TopLeft, TopRight, BottomLeft, BottomRight }
    }
}
