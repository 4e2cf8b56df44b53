using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Xml;
using LEGO.DBILib.Internal;
using LEGO.DBILib.Internal.Loader;

namespace LEGO.DBILib
{
    /// <summary>
    /// Reads an instruction file, then derives what the file leaves implicit: the build order of
    /// the steps, each step's camera and model transformation, DontShootInEye, the bags and the
    /// loose elements.
    /// </summary>
    public static class BuildingInstructionFactory
    {
        /// <summary>
        /// The group system whose groups are the bags; each group's name is its bag number.
        /// </summary>
        internal const string BagsGroupSystem = "Bags";

        /// <summary>
        /// The preset camera that the root falls back on when the file sets none.
        /// </summary>
        internal const float DefaultCameraDistance = 100f;
        internal const float DefaultFieldOfView = 60f;

        public static BuildingInstruction Create(Stream stream)
        {
            XmlNode lxfml = ModelFactory.ReadLxfmlNode(stream);
            BuildingInstruction instruction = LoaderFactory.Create(lxfml).CreateBuildingInstruction(lxfml);

            OrderSteps(instruction.RootSubBuild);
            instruction.ChronologicalSteps.AddRange(instruction.RootSubBuild.ChronologicalSteps);
            for (int i = 0; i < instruction.ChronologicalSteps.Count; i++)
            {
                Step step = instruction.ChronologicalSteps[i];
                step.ChronologicalIndex = i;
                step.Camera = ResolveCamera(step.BICamera, step.Parent)
                    ?? (step.LocalIndex > 0 ? step.Parent.Steps[step.LocalIndex - 1].Camera : SubBuildCamera(step.Parent));
                step.ModelTransformation = new Transformation(StepMatrix(step));
                step.DontShootInEye = Step.HasBehavior(step.Behaviors, Step.DontShootInEyeBehavior)
                    || step.InBricks.Exists(b => Step.HasBehavior(b.Behaviors, Step.DontShootInEyeBehavior)
                        || (b.Brick != null && Step.HasBehavior(b.Brick.Behaviors, Step.DontShootInEyeBehavior)));
            }
            ReadBags(instruction);
            return instruction;
        }

        /// <summary>
        /// The steps of a step's sub-builds are built before the step that adds them.
        /// </summary>
        static void OrderSteps(SubBuild subBuild)
        {
            foreach (Step step in subBuild.Steps)
            {
                foreach (SubBuild inner in step.SubBuilds)
                {
                    OrderSteps(inner);
                    subBuild.ChronologicalSteps.AddRange(inner.ChronologicalSteps);
                }
                subBuild.ChronologicalSteps.Add(step);
            }
        }

        /// <summary>
        /// A custom camera wins; a preset is placed around the sub-build's pivot; Inherited gives
        /// null, so the caller takes the camera from elsewhere.
        /// </summary>
        static CameraInfo ResolveCamera(BICamera camera, SubBuild subBuild)
        {
            if (camera.CustomCamera != null)
                return camera.CustomCamera;
            if (camera.CameraType == BICamera.Type.Inherited)
                return null;
            Transformation transformation = camera.ToTransform();
            return new CameraInfo
            {
                Name = camera.CameraType.ToString(),
                Distance = camera.CameraDistance,
                HorizontalFieldOfView = DefaultFieldOfView,
                Transformation = new Transformation(transformation.Position.Value + subBuild.Orientation.Pivot, transformation.Rotation.Value)
            };
        }

        /// <summary>
        /// The camera a sub-build's first step starts from: its own, else that of the sub-build
        /// around it, else the standard preset.
        /// </summary>
        static CameraInfo SubBuildCamera(SubBuild subBuild)
        {
            CameraInfo camera = ResolveCamera(subBuild.BICamera, subBuild);
            if (camera != null)
                return camera;
            if (subBuild.Parent != null)
                return SubBuildCamera(subBuild.Parent.Parent);
            var preset = new BICamera { CameraType = BICamera.Type.Standard, CameraDistance = DefaultCameraDistance };
            return ResolveCamera(preset, subBuild);
        }

        /// <summary>
        /// A step's own orientation, applied before its sub-build's when it inherits; without an
        /// own orientation an inheriting step takes its sub-build's, and one that does not inherit
        /// keeps the model as it is.
        /// </summary>
        static Matrix4x4 StepMatrix(Step step)
        {
            Matrix4x4 local = step.LocalOrientation == null ? Matrix4x4.Identity : OrientationMatrix(step.LocalOrientation, step.LocalOrientationReference);
            return step.LocalOrientationReference.Inherit ? local * SubBuildMatrix(step.Parent) : local;
        }

        static Matrix4x4 SubBuildMatrix(SubBuild subBuild)
        {
            Matrix4x4 own = OrientationMatrix(subBuild.Orientation, subBuild.OrientationReference);
            return subBuild.OrientationReference.Inherit && subBuild.Parent != null ? own * StepMatrix(subBuild.Parent) : own;
        }

        /// <summary>
        /// Rotates about the pivot (X, then Y, then Z) and moves by the translation, in the frame of
        /// the reference bone when there is one.
        /// </summary>
        static Matrix4x4 OrientationMatrix(BIOrientation orientation, BIOrientationReference reference)
        {
            Matrix4x4 matrix = Matrix4x4.CreateTranslation(-orientation.Pivot)
                * Matrix4x4.CreateRotationX(orientation.Rotation.X)
                * Matrix4x4.CreateRotationY(orientation.Rotation.Y)
                * Matrix4x4.CreateRotationZ(orientation.Rotation.Z)
                * Matrix4x4.CreateTranslation(orientation.Pivot + orientation.Translation);
            if (reference.ReferenceBone == null)
                return matrix;
            Transformation bone = reference.ReferenceBone.Transformation;
            Matrix4x4 boneMatrix = Matrix4x4.CreateFromQuaternion(bone.Rotation.Value) * Matrix4x4.CreateTranslation(bone.Position.Value);
            Matrix4x4.Invert(boneMatrix, out Matrix4x4 toBone);
            return toBone * matrix * boneMatrix;
        }

        /// <summary>
        /// The groups of the Bags group system are the bags; every placed brick in no bag is loose.
        /// </summary>
        static void ReadBags(BuildingInstruction instruction)
        {
            foreach (BrickGroupSystem system in instruction.BrickGroupsSystems)
            {
                if (!String.Equals(system.Name, BagsGroupSystem, StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (BrickGroup group in system.Groups)
                {
                    if (!uint.TryParse(group.Name, out uint number))
                        continue;
                    if (!instruction.Bags.TryGetValue(number, out Bag bag))
                        instruction.Bags[number] = bag = new Bag { Number = number };
                    bag.Elements.Bricks.AddRange(group.Bricks);
                }
            }
            foreach (Brick brick in instruction.RootSubBuild.GetSubBuildBricks())
            {
                if (brick != null && instruction.GetBagForBrick(brick) == null && !instruction.LooseElements.Bricks.Contains(brick))
                    instruction.LooseElements.Bricks.Add(brick);
            }
        }
    }
}
