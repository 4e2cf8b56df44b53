using LEGO.Base;

namespace LEGO.AB
{
    /// <summary>
    /// The main AB commands exposed to the native code.
    /// </summary>
    public interface IMainAB : IMainCommon
    {
        #region Accessors from AB to native code

        /// <summary>
        /// Gets the AB configuration XML.
        /// </summary>
        /// <returns>The XML as a string.</returns>
        string GetABConfigurationXml();

        /// <summary>
        /// Gets the AB connectome XML.
        /// </summary>
        /// <returns>The XML as a string.</returns>
        string GetABConnectomeXml();

        /// <summary>
        /// Gets the AB item list.
        /// </summary>
        /// <returns>The XML as a string.</returns>
        string GetABItemList();

        /// <summary>
        /// Wardrobe browsing is now available
        /// </summary>
        void OnWardrobeReady();

        /// <summary>
        /// Sets a profile's ABOutfit's image
        /// </summary>
        /// <param name="imagePath">the location of the png image in storage</param>
        void OnSetProfileOutfitImageURL(string imagePath);

        /// <summary>
        /// reports to the native app that the AB Tutorial has ended
        /// </summary>
        void OnFinishedABTutorial();

        /// <summary>
        /// reports to the native app when a shared avatar has animated out
        /// </summary>
        void OnABSharedAvatar();

        /// <summary>
        ///  Navigates to a new state in the code and passes on the parameters on the navigate call 
        /// </summary>
        /// <param name="trackState">the state of this custom track</param>
        void OnTrackNavigation(string trackState);

        /// <summary>
        /// If there are more than 1 params, the xys will be packed in a string with format : 
        /// {key}<>{value}[]...{key}<>{value}
        /// </summary>
        /// <param name="action">unique identifier key of action</param>
        /// <param name="value">value packed as key<value pairs separated by [], of the custom action</param>
        void OnTrackCustom(string action, string value = "");

        /// <summary>
        /// report to the native app that builder changer got closed
        /// </summary>
        void OnABExit();

        #endregion Accessors from AB to native code
    }
}
