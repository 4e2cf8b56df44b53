/*
 * Describes a brick with its parts and behaviors, both starting as empty lists, plus design and
 * decoration identifiers and two strings, all set only within this assembly.
 */
using System.Collections.Generic;
namespace LEGO.DBILib
{
    public class Brick
    {
        public List<Part> Parts { get; internal set; } = new List<Part>();

        public List<Behavior> Behaviors { get; internal set; } = new List<Behavior>();

        public Brick() { }
        public Identifier Design { get; internal set; }

        public Identifier DecorationBrief { get; internal set; }

        public string PersistentId { get; internal set; }

        public string ItemNos { get; internal set; }
    }
}
