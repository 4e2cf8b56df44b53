/*
 * Describes a building-instruction camera by its preset type, distance and local focus point, and
 * turns it into a Transformation. ToTransform picks a fixed position and rotation for each preset.
 * It scales the position by CameraDistance and then adds FocusPoint, and it leaves the rotation
 * unchanged. Inherited, or any value not listed, yields a default Transformation instead.
 */
using System.Numerics;

namespace LEGO.DBILib.Internal
{
    internal class BICamera
    {
        public enum Type
        {
            Inherited, //Undetermined; inherits camera from step
            Standard,
            StandardReverse,
            MinifigureStandard,
            MinifigureStandardReverse
        }

        internal Type CameraType { get; set; }

        internal float CameraDistance { get; set; }
        internal Vector3 FocusPoint { get; set; } = Vector3.Zero; //Local, for final position, add to parent sub-build's Pivot.

        internal CameraInfo CustomCamera { get; set; }

        public BICamera() { }

        /// <summary>
        /// Convert the camera into a transform
        /// </summary>
        internal Transformation ToTransform()
        {
            Quaternion cameraRotation;
            Vector3 cameraPosition;
            // Each preset pairs a fixed position with a fixed rotation; the position is only a
            // direction until it is scaled below.
            switch (CameraType)
            {
                case Type.Standard:
                    cameraPosition = new Vector3(-0.46878204f, 0.57630396f, 0.66941553f);
                    cameraRotation = new Quaternion(-0.2883015f, -0.2866609f, -0.090909414f, 0.90908927f);
                    break;
                case Type.StandardReverse:
                    cameraPosition = new Vector3(0.46871194f, 0.57630396f, 0.66946465f);
                    cameraRotation = new Quaternion(-0.28830627f, 0.28661332f, 0.09089432f, 0.9091042f);
                    break;
                case Type.MinifigureStandard:
                    cameraPosition = new Vector3(-0.61349887f, 0.28553784f, 0.7362658f);
                    cameraRotation = new Quaternion(-0.13566206f, -0.33684257f, -0.049112998f, 0.9304412f);
                    break;
                case Type.MinifigureStandardReverse:
                    cameraPosition = new Vector3(0.48203456f, 0.28553784f, 0.82831806f);
                    cameraRotation = new Quaternion(-0.13929792f, 0.25775388f, 0.037581548f, 0.95537776f);
                    break;
                // Inherited has no pose of its own here, so this returns early and ignores the
                // distance and the focus point.
                default:
                    return new Transformation();
            }

            // Scaling comes before the offset so the focus point itself isn't scaled: with
            // CameraDistance 10 and FocusPoint (1,2,3), Standard gives (-3.6878204, 7.7630396,
            // 9.6941553).
            cameraPosition *= CameraDistance;
            cameraPosition += FocusPoint; // And the focus position is the subbuilding's pivot

            return new Transformation(cameraPosition, cameraRotation);
        }
    }
}
