/*
 * Holds a pivot, a rotation and a translation vector, each starting at zero and settable by any
 * code.
 */
using System.Numerics;

namespace LEGO.DBILib
{
    public class BIOrientation
    {
        public Vector3 Pivot { get; set; } = Vector3.Zero;

        public Vector3 Rotation { get; set; } = Vector3.Zero;

        public Vector3 Translation { get; set; } = Vector3.Zero;

        public BIOrientation() { }
    }
}
