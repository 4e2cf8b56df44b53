using System;

namespace LEGO.DBILib
{
    /// <summary>
    /// Thrown for a file whose format version this library does not read.
    /// </summary>
    public class VersionException : Exception
    {
        public VersionException(int major, int minor)
            : base(String.Format("LXFML version {0}.{1} is not supported", major, minor))
        {
        }
    }
}
