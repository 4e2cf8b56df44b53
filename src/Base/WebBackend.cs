namespace LEGO.Base
{
	/// <summary>
	/// The environment the app is running in 
	/// </summary>
	public enum WebBackend
	{
		/// <summary>
		/// NONE is 0. The test screens pass it when loading only from bundled assets.
		/// </summary>
		NONE,
		DEV,
		WEBQA,
		LIVE
	}
}
