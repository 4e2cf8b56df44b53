/*
 * Converts DBILib and System.Numerics values to their Unity equivalents and cleans up Unity
 * material names.
 */
using LEGO.DBILib;

using UnityEngine;

namespace LEGO.Base
{
    public static class DBIExtensions
    {
        public static Vector3 ToUnityVector3(this System.Numerics.Vector3 v)
        {
            return new Vector3(v.X, v.Y, v.Z);
        }

        public static Quaternion ToUnityQuaternion(this System.Numerics.Quaternion q)
        {
            return new Quaternion(q.X, q.Y, q.Z, q.W);
        }

        public static Matrix4x4 ToTRSMatrix4x4(this Transformation t)
        {
            // Scale is always one; only position and rotation come from the transformation.
            return Matrix4x4.TRS(t.Position.UnityValue.ToUnityVector3(), t.Rotation.UnityValue.ToUnityQuaternion(), Vector3.one);
        }

        public static string CleanName(this Material m)
        { 
            // Removes every " (Instance)" that Unity appends to the name of an instantiated
            // material.
            return m.name.Replace(" (Instance)", string.Empty);
        }
    }
}
