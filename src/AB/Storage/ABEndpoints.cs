/*
 * Holds the web endpoints that the asset providers request. Three configuration addresses are
 * fixed, one per backend, and every other endpoint comes from a public, process-wide name-to-URL
 * table filled at run time through AddEndpoint. Each named property looks up its private key in
 * that table and falls back to an empty string when nothing was registered. As a result, requests
 * built before registration get empty base URLs rather than an exception.
 */
using System;
using System.Collections.Generic;

namespace LEGO.AB.Storage
{
     /// <summary>
    /// Endpoints for loading XML from the web.
    /// </summary>
    public static class ABEndpoints
    {
        /// <summary>
        /// Selected in ABWebAssetProvider.ConfigurationAsset by the LIVE, WEBQA and DEV backends.
        /// </summary>
        public static readonly string AvatarLiveConfigurationGOURL = "https://live.avatar.example/go/15/2";
        public static readonly string AvatarQAConfigurationGOURL = "https://webqa.avatar.example/go/15/2";
        public static readonly string AvatarDevConfigurationGOURL = "https://dev.avatar.example/go/15/2";
        
        public static readonly string PreferencesXML = "AvatarBuilderPrefs";
        public static readonly string VersionTXT = "AvatarBuilderVersion";

        /// <summary>
        /// Each property checks ContainsKey before indexing, so a missing entry yields String.Empty
        /// instead of a KeyNotFoundException.
        /// </summary>
        public static string AddOutfitToUser { get { return endpoints.ContainsKey(addOutfitToUser) ? endpoints[addOutfitToUser]: String.Empty; } }
        public static string DeleteOutfitFromUser { get { return endpoints.ContainsKey(deleteOutfitFromUser) ? endpoints[deleteOutfitFromUser]: String.Empty; } }
        public static string GetActiveOutfitForUser { get { return endpoints.ContainsKey(getActiveOutfitForUser) ? endpoints[getActiveOutfitForUser]: String.Empty; } }
        public static string GetAllItemsAvailableForUser { get { return endpoints.ContainsKey(getAllItemsAvailableForUser) ? endpoints[getAllItemsAvailableForUser]: String.Empty; } }
        public static string GetItemsForCurrentUser { get { return endpoints.ContainsKey(getItemsForCurrentUser) ? endpoints[getItemsForCurrentUser]: String.Empty; } }
        public static string GetItemForUser { get { return endpoints.ContainsKey(getItemForUser) ? endpoints[getItemForUser]: String.Empty; } }
        public static string GetItemInfo { get { return endpoints.ContainsKey(getItemInfo) ? endpoints[getItemInfo]: String.Empty; } }
        public static string GetItemBundle { get { return endpoints.ContainsKey(getItemBundle) ? endpoints[getItemBundle]: String.Empty; } }
        public static string GetOutfitForUser { get { return endpoints.ContainsKey(getOutfitForUser) ? endpoints[getOutfitForUser]: String.Empty; } }
        public static string SetMyActiveOutfit { get { return endpoints.ContainsKey(setMyActiveOutfit) ? endpoints[setMyActiveOutfit]: String.Empty; } }
        public static string BrickService { get { return endpoints.ContainsKey(brickService) ? endpoints[brickService]: String.Empty; } }
        
        public static string Connectome { get { return endpoints.ContainsKey(connectome) ? endpoints[connectome]: String.Empty; } }
        
        public static string ShareAvatar { get { return endpoints.ContainsKey(shareAvatar) ? endpoints[shareAvatar]: String.Empty; } }

        /// <summary>
        /// These key strings must match, exactly and case-sensitively, the names passed to
        /// AddEndpoint, or the matching property stays empty.
        /// </summary>
        private static readonly string addOutfitToUser = "AddOutfitToUser";
        private static readonly string deleteOutfitFromUser = "DeleteOutfitFromUser";
        private static readonly string getActiveOutfitForUser = "GetActiveOutfitForUser";
        private static readonly string getAllItemsAvailableForUser = "GetAllItemsAvailableForUser";
        private static readonly string getItemsForCurrentUser = "GetItemsForCurrentUser";
        private static readonly string getItemForUser = "GetItemForUser";
        private static readonly string getItemInfo = "GetItemInfo";
        private static readonly string getItemBundle = "GetItemBundle";
        private static readonly string getOutfitForUser = "GetOutfitForUser";
        private static readonly string setMyActiveOutfit = "SetMyActiveOutfit";
        private static readonly string brickService = "BrickService";
        private static readonly string shareAvatar = "ShareAvatar";

        /// <summary>
        /// Unlike the other keys, this one is public, so callers can register the connectome
        /// endpoint by this field.
        /// </summary>
        public static readonly string connectome = "Connectome";

        /// <summary>
        /// The table is filled only through AddEndpoint or by direct writes, since the dictionary
        /// itself is public.
        /// </summary>
        public static readonly Dictionary<string, string> endpoints = new Dictionary<string, string>();

        public static void AddEndpoint(string name, string value)
        {
            // The first registration wins. A later AddEndpoint call with the same name is ignored
            // instead of overwriting, so re-registering an endpoint requires editing the
            // dictionary directly.
            if (!endpoints.ContainsKey(name))
            {
                endpoints[name] = value;
            }
        }
    }

}
