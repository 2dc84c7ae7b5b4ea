/*
 * Declares status codes for repository results and three share-mode enumerations for embeds,
 * analyses and mobile views. The share modes use matching Private, Tenant and Public values
 * numbered 1 to 3, and each value carries a Description attribute with readable text.
 */
using System.ComponentModel;
using System.Web;

namespace ElleLix.Historian.OData.Repositories
{
    /// <summary>
    /// HResult Codes
    /// </summary>
    public enum HResult
    {
        /// <summary>
        /// OK is the first member and gets the value 0, so an HResult that was never assigned reads
        /// as OK.
        /// </summary>
        OK,
        FAIL,
        EXCEPTION,
        UNKNOWN,
        UNAUTHORIZED,
        STORAGEEXCEPTION,
        OBJECTNULL,
        DUPLICATERESOURCE,
        NOTFOUND
    }

    /// <summary>
    /// Enumeration for embed share modes.
    /// </summary>
    public enum EmbedShareMode
    {
        /// <summary>
        /// Numbering starts at 1, so a default value of 0 matches no named mode.
        /// </summary>
        [Description("Embed Share Mode is Private")]
        EmbedPrivateMode = 1,
        [Description("Embed Share Mode is Tenant")]
        EmbedTenantMode = 2,
        [Description("Embed Share Mode is Public")]
        EmbedPublicMode = 3,
    }

    /// <summary>
    /// Enumeration for analysis share modes.
    /// </summary>
    public enum AnalysisShareMode
    {
        /// <summary>
        /// Values match EmbedShareMode number for number.
        /// </summary>
        [Description("Analysis Share Mode is Private")]
        AnalysisPrivateMode = 1,
        [Description("Analysis Share Mode is Tenant")]
        AnalysisTenantMode = 2,
        [Description("Analysis Share Mode is Public")]
        AnalysisPublicMode = 3,
    }

    /// <summary>
    /// Enumeration for mobile share modes.
    /// </summary>
    public enum MobileShareMode
    {
        /// <summary>
        /// Values match the other two share-mode enums.
        /// </summary>
        [Description("Mobile Share Mode is Private")]
        MobilePrivateMode = 1,
        [Description("Mobile Share Mode is Tenant")]
        MobileTenantMode = 2,
        [Description("Mobile Share Mode is Public")]
        MobilePublicMode = 3,
    }
}
