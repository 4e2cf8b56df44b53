using System.Collections.Generic;
using LEGO.DBILib.Internal;

namespace LEGO.DBILib
{
    /// <summary>
    /// A part of the model built on its own and added in its parent step. The root sub-build is the
    /// whole instruction; the sub-builds of its steps are the paths a viewer offers.
    /// </summary>
    public class SubBuild
    {
        public SubBuild() { }

        public string Name { get; internal set; }

        /// <summary>
        /// The step that adds this sub-build; null for the root.
        /// </summary>
        public Step Parent { get; internal set; }

        public List<Step> Steps { get; internal set; } = new List<Step>();

        /// <summary>
        /// This sub-build's steps and those of the sub-builds inside it, in build order: the steps
        /// of a step's sub-builds come just before the step.
        /// </summary>
        public List<Step> ChronologicalSteps { get; } = new List<Step>();

        public Arrow.VisualDesign ArrowDesign { get; internal set; }

        internal BICamera BICamera { get; set; } = new BICamera();

        public Box VisibleElementsCameraFitting { get; internal set; }

        public BIOrientationReference OrientationReference { get; internal set; } = new BIOrientationReference(false);

        public BIOrientation Orientation { get; internal set; } = new BIOrientation();

        public List<Behavior> Behaviors { get; internal set; } = new List<Behavior>();

        /// <summary>
        /// The first sub-build of that name below this one, searched depth first; null when absent.
        /// </summary>
        public SubBuild GetSubBuildWithName(string name)
        {
            foreach (Step step in Steps)
            {
                foreach (SubBuild subBuild in step.SubBuilds)
                {
                    if (subBuild.Name == name)
                        return subBuild;
                    SubBuild found = subBuild.GetSubBuildWithName(name);
                    if (found != null)
                        return found;
                }
            }
            return null;
        }

        /// <summary>
        /// The bricks added in all the steps of this sub-build, nested ones included, in build order.
        /// </summary>
        public List<Brick> GetSubBuildBricks()
        {
            var bricks = new List<Brick>();
            foreach (Step step in ChronologicalSteps)
            {
                foreach (InBrick inBrick in step.InBricks)
                    bricks.Add(inBrick.Brick);
            }
            return bricks;
        }

        /// <summary>
        /// A new list of the chronological steps, which the caller may extend.
        /// </summary>
        public List<Step> GetSubBuildSteps()
        {
            return new List<Step>(ChronologicalSteps);
        }

        /// <summary>
        /// Each variant that an explosion in these steps shows, once.
        /// </summary>
        public List<Identifier> GetVariantsInSteps()
        {
            var variants = new List<Identifier>();
            foreach (Step step in ChronologicalSteps)
            {
                foreach (Explode explode in step.Explosions)
                {
                    foreach (ExplodedPart part in explode.ExplodedParts)
                    {
                        if (part.Variant.HasValue && !variants.Contains(part.Variant.Value))
                            variants.Add(part.Variant.Value);
                    }
                }
            }
            return variants;
        }

        /// <summary>
        /// Position of the named path among the sub-builds that this one's steps add, in file order;
        /// -1 when there is none of that name.
        /// </summary>
        public int GetPathIndex(string pathName)
        {
            int index = 0;
            foreach (Step step in Steps)
            {
                foreach (SubBuild subBuild in step.SubBuilds)
                {
                    if (subBuild.Name == pathName)
                        return index;
                    index++;
                }
            }
            return -1;
        }
    }
}
