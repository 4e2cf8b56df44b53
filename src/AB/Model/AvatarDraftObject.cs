using LEGO.Base;
using LEGO.Base.Assets;
using System;
using UnityEngine;

namespace LEGO.AB.Model
{
    /// <summary>
    /// Abstract base for a saved draft. It holds the save metadata, and subclasses supply the
    /// thumbnail, asset population, recipe reading and progress. The base is always constructed
    /// with interruptOnFail set to true.
    /// </summary>
    public abstract class AvatarDraftObject : CompoundEntity
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AvatarDraftObject"/> class.
        /// </summary>
        /// <param name="provider">The provider.</param>
        protected AvatarDraftObject(AssetProvider provider, string guid, DateTime timeStamp, AvatarType figureType, bool externalIP, string imagePath)
            : base(provider
            , interruptOnFail: true)
        {
            // Theme and IncludeThumbnail are not set here, so Theme starts as null and
            // IncludeThumbnail as false until someone assigns them.
            GUID = guid;
            TimeStamp = timeStamp;
            ImagePath = imagePath;
            ExternalIP = externalIP;
            FigureType = figureType;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The guid of the creation.
        /// </summary>
        public string GUID { get; set; }

        /// <summary>
        /// The file location of the thumbnail for this creation.
        /// </summary>
        public string ImagePath { get; set; }

        /// <summary>
        /// The stored thumbnail asset.
        /// </summary>
        public abstract TextureAsset Thumbnail { get; set; }

        /// <summary>
        /// This is the time of save
        /// </summary>
        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// Whether or not the draft was created by an external IP (i.e build mode)
        /// </summary>
        public bool ExternalIP { get; set; }

        /// <summary>
        ///  Indicates if the creation is linked to a theme. - The theme is what IP it is linked with.
        /// </summary>
        public string Theme { get; set; }

        /// <summary>
        /// Is the figure a standard, slider, or robot type?
        /// </summary>
        public AvatarType FigureType { get; set; }

        /// <summary>
        /// If the snapshot should be saved with the Avatar Draft
        /// </summary>
        public bool IncludeThumbnail { get; set; }
        #endregion Properties
        #region Methods

        /// <summary>
        /// Creates the thumbnail.
        /// </summary>
        /// <param name="force">if set to <c>true</c> [force].</param>
        public abstract void CreateThumbnail(bool force = false);

        /// <summary>
        /// Makes the thumbnail.
        /// </summary>
        protected TextureAsset MakeThumbnail()
        {
            // The thumbnail is fetched through the AvatarBuilder singleton's provider, not the
            // provider given to the constructor. ImagePath must already be set.
            var t = AvatarBuilder.Instance.Provider.ThumbnailAsset(this.ImagePath);

            // The as-cast gives null instead of throwing when the asset is not a TextureAsset, so
            // callers must handle a null thumbnail.
            return t as TextureAsset;
        }
        #endregion Methods

        #region AssetBundle

        /// <summary>
        /// Populates the base entities.
        /// </summary>
        protected abstract override void PopulateBaseEntities();

        /// <summary>
        /// Populates the data entities.
        /// </summary>
        protected abstract override void PopulateDataEntities();

        /// <summary>
        /// Reads the recipe.
        /// </summary>
        protected abstract override void ReadRecipe();

        /// <summary>
        /// The current progress of the downloading of the AB.
        /// </summary>
        public abstract override float Progress();

        #endregion AssetBundle
    }
}
