/*
 * A UserSettings entry stored under its own feature path.
 */
namespace LEGO.DBIX.UI
{
	public class MoreButtonSetting : UserSettings
	{
		public MoreButtonSetting()
		{
			featurePath = "DBIX_MoreButtonPressed";
		}
	}
}
