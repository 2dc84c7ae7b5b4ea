/*
 * Shapes a queued search-index message, where one envelope carries a message id, a tenant id and
 * an array of bodies. Each body gives an id and an operation, and has a fixed SavedContent type.
 * Add-or-update bodies also carry keywords and fields whose analyzer is fixed to nGram.
 */
using System.Diagnostics.CodeAnalysis;

namespace ElleLix.Historian.OData.Repositories
{
    public class SearchIndexQueuingInfo
    {
        public string _messageid { get; set; }
        public string _tenantid { get; set; }
        public SearchIndexQueuingInfoBody[] _body { get; set; }
    }

    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1402:FileMayOnlyContainASingleClass", Justification = "Reviewed.")]
    public class SearchIndexQueuingInfoBody
    {
        public string _id { get; set; }
        public string _operation { get; set; }
        public string _contenttype { get { return "SavedContent"; } }
    }

    public class SearchIndexQueuingInfoBodyForAddOrUpdate : SearchIndexQueuingInfoBody
    {
        public string[] _keywords { get; set; }
        public SearchIndexQueuingInfoField[] _fields { get; set; }
    }

    public class SearchIndexQueuingInfoField
    {
        public string _analyzers { get { return "nGram"; } }
        public string ContentName { get; set; }
    }
}
