/*
 * Sets the inherited feature path for these settings to "DBIX_EOP".
 */
namespace LEGO.DBIX
{
    public class EOPSetting : UserSettings
    {
        public EOPSetting()
        {
            featurePath = "DBIX_EOP";
        }
    }
}
