using System.Collections.Generic;

namespace LEGO.DBILib
{
    /// <summary>
    /// An explosion shown in a step: its parts are drawn moved by ExplodedTransformation relative to
    /// the rig.
    /// </summary>
    public class Explode
    {
        public Explode() { }

        public Explode Parent { get; internal set; }

        public string Name { get; internal set; }

        public Transformation RigTransformation { get; internal set; }

        public Transformation ExplodedTransformation { get; internal set; }

        public List<ExplodedPart> ExplodedParts { get; internal set; } = new List<ExplodedPart>();
    }
}
