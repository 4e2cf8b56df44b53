/*
 * A value type storing a position and a rotation, built either from a vector and a quaternion or
 * by taking apart a 4x4 matrix.
 */
using System.Numerics;
namespace LEGO.DBILib
{
    public struct Transformation
    {
        public Transformation(Vector3 position, Quaternion rotation)
        {
            Position = new Position3D { Value = position };
            Rotation = new Rotation3D { Value = rotation };
        }

        public Transformation(Matrix4x4 transform)
        {
            Position = new Position3D { Value = transform.Translation };
            // CreateFromRotationMatrix reads only the upper 3x3 part of the matrix, so the
            // translation doesn't affect the rotation.
            Rotation = new Rotation3D { Value = Quaternion.CreateFromRotationMatrix(transform) };
        }

        public Position3D Position { get; internal set; }

        public Rotation3D Rotation { get; internal set; }
    }

}
