/*
 * A value type holding two strings, an image id and a surface name.
 */
namespace LEGO.DBILib
{
    public struct DecorationDescription
    {
        public string ImageId { get; internal set; }

        public string SurfaceName { get; internal set; }
    }

}
