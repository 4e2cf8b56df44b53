/*
 * Describes a named group of bricks with its own behaviors; both lists start empty, so callers can
 * add to them without a null check.
 */
using System.Collections.Generic;
namespace LEGO.DBILib
{
    public class BrickGroup
    {
        public List<Brick> Bricks { get; internal set; } = new List<Brick>();

        public List<Behavior> Behaviors { get; internal set; } = new List<Behavior>();
        public BrickGroup() { }
        public string Name { get; internal set; }
    }
}
