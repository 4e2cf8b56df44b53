using System;

namespace LEGO.DBILib
{
    /// <summary>
    /// A design, variant, decoration brief or sticker sheet id with its revision. Two identifiers
    /// are equal when both id and revision are.
    /// </summary>
    public struct Identifier : IEquatable<Identifier>
    {
        public int Id { get; set; }

        public string Revision { get; set; }

        public bool Equals(Identifier other)
        {
            return Id == other.Id && Revision == other.Revision;
        }

        public override bool Equals(object obj)
        {
            return obj is Identifier other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Id, Revision);
        }

        public static bool operator ==(Identifier a, Identifier b) { return a.Equals(b); }

        public static bool operator !=(Identifier a, Identifier b) { return !a.Equals(b); }

        /// <summary>
        /// "id;revision" as the 5.5 files write it, or the id alone when there is no revision.
        /// </summary>
        public override string ToString()
        {
            return String.IsNullOrEmpty(Revision) ? Id.ToString() : Id + ";" + Revision;
        }
    }
}
