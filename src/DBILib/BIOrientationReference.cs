namespace LEGO.DBILib
{
    /// <summary>
    /// Says where an orientation is measured from: a step inherits the orientation of its
    /// sub-build unless the file says otherwise; a sub-build starts its own. A reference bone
    /// makes the orientation relative to that bone.
    /// </summary>
    public class BIOrientationReference
    {
        public BIOrientationReference(bool isStep)
        {
            Inherit = isStep;
        }

        public Bone ReferenceBone { get; internal set; }

        public bool Inherit { get; internal set; }
    }
}
