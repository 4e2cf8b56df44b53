using System.Collections.Generic;

namespace LEGO.DBILib
{
    public class ExplodedPart
    {
        public ExplodedPart() { }

        public Explode Parent { get; internal set; }

        public Part Part { get; internal set; }

        /// <summary>
        /// The variant shown while exploded, when it differs from the part's own design.
        /// </summary>
        public Identifier? Variant { get; internal set; }

        public IPartDeformation PartDeformation { get; internal set; }

        public List<Arrow> Arrows { get; internal set; } = new List<Arrow>();
    }
}
