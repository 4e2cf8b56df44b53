/*
 * Wraps a list of bricks that can't be replaced, only filled or emptied.
 */
using System.Collections.Generic;
namespace LEGO.DBILib
{
    public class Elements
    {
        public List<Brick> Bricks { get; } = new List<Brick>();
        public Elements() { }
    }
}
