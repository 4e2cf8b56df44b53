using System.Collections.Generic;
using LEGO.DBILib.Internal;

namespace LEGO.DBILib
{
    /// <summary>
    /// One building step. The loader reads what the file holds; BuildingInstructionFactory then
    /// fills in ChronologicalIndex, Camera, ModelTransformation and DontShootInEye.
    /// </summary>
    public class Step
    {
        internal const string MinibuildEopBehavior = "MinibuildEop";
        internal const string DontShowEopBehavior = "DontShowEop";
        internal const string DontShootInEyeBehavior = "DontShootInEye";

        public Step() { }

        public string Name { get; internal set; }

        public SubBuild Parent { get; internal set; }

        public List<InBrick> InBricks { get; internal set; } = new List<InBrick>();

        public List<Explode> Explosions { get; internal set; } = new List<Explode>();

        /// <summary>
        /// Sub-builds made before this step and added to the model in it.
        /// </summary>
        public List<SubBuild> SubBuilds { get; internal set; } = new List<SubBuild>();

        public List<Behavior> Behaviors { get; internal set; } = new List<Behavior>();

        internal BICamera BICamera { get; set; } = new BICamera();

        public Box InBricksCameraFitting { get; internal set; }

        public Box VisibleElementsCameraFitting { get; internal set; }

        public Box SubBuildElementsCameraFitting { get; internal set; }

        public BIOrientationReference LocalOrientationReference { get; internal set; } = new BIOrientationReference(true);

        /// <summary>
        /// Null when the file gives the step no orientation of its own.
        /// </summary>
        public BIOrientation LocalOrientation { get; internal set; }

        /// <summary>
        /// Zero-based position among the steps of the parent sub-build.
        /// </summary>
        public int LocalIndex { get; internal set; }

        public Arrow.VisualDesign ArrowDesign { get; internal set; }

        /// <summary>
        /// Zero-based position in build order over the whole instruction.
        /// </summary>
        public int ChronologicalIndex { get; internal set; }

        public CameraInfo Camera { get; internal set; }

        /// <summary>
        /// How the whole model is placed while this step is shown.
        /// </summary>
        public Transformation ModelTransformation { get; internal set; } = new Transformation(System.Numerics.Vector3.Zero, System.Numerics.Quaternion.Identity);

        /// <summary>
        /// True when the step or one of its new bricks carries the DontShootInEye behavior.
        /// </summary>
        public bool DontShootInEye { get; internal set; }

        /// <summary>
        /// The step ends a mini build, whose end-of-page parts list is shown in its own form.
        /// </summary>
        public bool MinibuildEopStep()
        {
            return HasBehavior(Behaviors, MinibuildEopBehavior);
        }

        public bool DontShowEopStep()
        {
            return HasBehavior(Behaviors, DontShowEopBehavior);
        }

        /// <summary>
        /// True when a brick added in this step has a sticker part.
        /// </summary>
        public bool StepHasSticker()
        {
            foreach (InBrick inBrick in InBricks)
            {
                if (inBrick.Brick != null && inBrick.Brick.Parts.Exists(p => p.PartType == Part.Type.Sticker))
                    return true;
            }
            return false;
        }

        internal static bool HasBehavior(List<Behavior> behaviors, string name)
        {
            return behaviors != null && behaviors.Exists(b => b.Name == name);
        }
    }
}
