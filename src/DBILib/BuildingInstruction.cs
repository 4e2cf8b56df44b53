using System.Collections.Generic;

namespace LEGO.DBILib
{
    public class BuildingInstruction
    {
        /// <summary>
        /// Keyed by bag number, so two bags with the same number cannot both be stored.
        /// </summary>
        public Dictionary<uint, Bag> Bags { get; } = new Dictionary<uint, Bag>();

        public Elements LooseElements { get; } = new Elements();

        public List<Behavior> Behaviors { get; internal set; } = new List<Behavior>();

        public List<BrickGroupSystem> BrickGroupsSystems { get; internal set; } = new List<BrickGroupSystem>();

        public SubBuild RootSubBuild { get; internal set; } = new SubBuild();
        /// <summary>
        /// Steps in build order, kept apart from the sub-build tree.
        /// </summary>
        public List<Step> ChronologicalSteps { get; } = new List<Step>();

        public BuildingInstruction() { }

        public string Name { get; internal set; }

        /// <summary>
        /// The bag that holds the brick, or null for a loose element.
        /// </summary>
        public Bag GetBagForBrick(Brick brick)
        {
            foreach (Bag bag in Bags.Values)
            {
                if (bag.Elements.Bricks.Contains(brick))
                    return bag;
            }
            return null;
        }

        /// <summary>
        /// The bricks of that bag; empty when there is no such bag.
        /// </summary>
        public List<Brick> GetBricksForBag(uint bagNumber)
        {
            Bag bag;
            return Bags.TryGetValue(bagNumber, out bag) ? bag.Elements.Bricks : new List<Brick>();
        }
    }
}
