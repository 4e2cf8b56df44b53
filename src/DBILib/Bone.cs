/*
 * Pairs a transformation with a list of behaviors, which starts empty rather than null.
 */
using System.Collections.Generic;

namespace LEGO.DBILib
{
    public class Bone
    {
        public List<Behavior> Behaviors { get; internal set; } = new List<Behavior>();

        public Bone() { }
        public Transformation Transformation { get; internal set; }
    }
}
