using System.Numerics;

namespace LEGO.DBILib
{
    /// <summary>
    /// A rotation as the file writes it. UnityValue is the same rotation in the engine's
    /// left-handed system: mirroring along X negates the Y and Z parts of the axis.
    /// </summary>
    public struct Rotation3D
    {
        public Quaternion Value { get; set; }

        public Quaternion UnityValue { get { return new Quaternion(Value.X, -Value.Y, -Value.Z, Value.W); } }
    }
}
