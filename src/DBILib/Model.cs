/*
 * A model read from a file: its name and bricks, set only inside this library.
 */
using System.Collections.Generic;

namespace LEGO.DBILib
{
    public class Model
    {
        public Model() { }

        public string Name { get; internal set; }

        public List<Brick> Bricks { get; internal set; } = new List<Brick>();
    }
}
