/*
 * A UserSettings entry stored under its own feature path.
 */
namespace LEGO.DBIX.UI
{
	public class GhostSetting : UserSettings
	{
		public GhostSetting()
		{
			featurePath = "DBIX_Ghost";
		}
	}
}
