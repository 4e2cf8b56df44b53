using System.Collections.Generic;

namespace LEGO.DBILib
{
    /// <summary>
    /// A flex part bent by moving some of its bones.
    /// </summary>
    public class SkeletalDeformation : IPartDeformation
    {
        public SkeletalDeformation() { }

        public Part Part { get; internal set; }

        public IReadOnlyDictionary<Bone, Transformation> DeformedBones { get; internal set; } = new Dictionary<Bone, Transformation>();
    }
}
