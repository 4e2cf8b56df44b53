using UnityEngine;

namespace LEGO.AB
{
    /// <summary>
    /// An LXFML model as the avatar builder uses it: its bricks with their parts and bones, and the
    /// brick groups. LxfmlReader fills it; bone poses are already in the engine's coordinates.
    /// </summary>
    public class Lxfml
    {
        public Brick[] bricks;

        /// <summary>
        /// Null when the file has no groups, so callers test for null rather than for an empty
        /// array.
        /// </summary>
        public BrickGroup[] groups;

        public class Brick
        {
            public string designId;
            public Part[] parts;

            public class Part
            {
                /// <summary>
                /// The design number without its revision, for example "3626" for "3626;A".
                /// </summary>
                public string designId;
                public int refId;

                /// <summary>
                /// One colour id per surface; the shader ids of the file are dropped.
                /// </summary>
                public int[] materials;

                /// <summary>
                /// One decoration id per decorated surface, 0 for none; null when the part has no
                /// decoration attribute.
                /// </summary>
                public int[] decorations;
                public bool materialLocked;
                public bool applyMouldColor;
                public Bone[] bones;

                public class Bone
                {
                    public Vector3 position;
                    public Quaternion rotation;
                }
            }
        }

        public class BrickGroup
        {
            /// <summary>
            /// The refIDs of the parts of the group's bricks, brick by brick in the group's order.
            /// </summary>
            public int[] partRefs;
        }
    }
}
