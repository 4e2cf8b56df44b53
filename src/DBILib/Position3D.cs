using System.Numerics;

namespace LEGO.DBILib
{
    /// <summary>
    /// A point as the file writes it, in a right-handed system. UnityValue is the same point in the
    /// engine's left-handed system, mirrored along X.
    /// </summary>
    public struct Position3D
    {
        public Position3D(Vector3 value)
        {
            Value = value;
        }

        public Vector3 Value { get; set; }

        public Vector3 UnityValue { get { return new Vector3(-Value.X, Value.Y, Value.Z); } }
    }
}
