/*
 * Describes a named system holding a list of brick groups, which starts empty rather than null.
 */
using System.Collections.Generic;

namespace LEGO.DBILib
{
    public class BrickGroupSystem
    {
        public List<BrickGroup> Groups { get; internal set; } = new List<BrickGroup>();

        public BrickGroupSystem() { }
        public string Name { get; internal set; }
    }
}
