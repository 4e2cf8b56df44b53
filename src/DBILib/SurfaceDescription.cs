/*
 * A value type giving a surface a numeric color id and a shader chosen from the nested Shader
 * enum.
 */
namespace LEGO.DBILib
{
    public struct SurfaceDescription
    {
        public int ColorId { get; internal set; }
        public Shader ShaderId { get; internal set; }

        public enum Shader
        {
            ShinyPlastic,
            MattePlastic,
            ShinySteel,
            BrushedSteel,
            MatteSteel,
            Glitter,
        }
    }
}
