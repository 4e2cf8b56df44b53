/*
 * Describes a named reference to a brick whose behavior list, unlike its other members, any code
 * may replace.
 */
using System.Collections.Generic;
namespace LEGO.DBILib
{
    public class InBrick
    {
        public InBrick() { }
        public List<Behavior> Behaviors { get; set; } = new List<Behavior>();

        public string Name { get; internal set; }

        public Brick Brick { get; internal set; }
    }
}
