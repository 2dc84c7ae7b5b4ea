// Stand-in for the historian framework's models (ElleLix.Historian.Models): the members the plug-in uses.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Threading;

namespace ElleLix.Historian.Models
{
    public class Tag
    {
        public Guid TagId { get; set; }
        public string FQN { get; set; }
        public string Source { get; set; }
        public string TagName { get; set; }
        public string Description { get; set; }
        public string TagType { get; set; }
        public string InterpolationType { get; set; }
        public string EngUnit { get; set; }
        public string MessageOn { get; set; }
        public string MessageOff { get; set; }
        public bool ApplyScaling { get; set; }
        public bool ServerTimestamp { get; set; }
        public int DeadbandType { get; set; }
        public int StorageType { get; set; }
        public long StorageRate { get; set; }
        public long TimeDeadband { get; set; }
        public double IntegralDivisor { get; set; }
        public double EngUnitMax { get; set; }
        public double EngUnitMin { get; set; }
        public double MaxRaw { get; set; }
        public double MinRaw { get; set; }
        public double RateDeadband { get; set; }
        public double RolloverValue { get; set; }
        public double ValueDeadband { get; set; }
        public Dictionary<string, object> ExtendedProperties { get; set; } = new Dictionary<string, object>();
    }

    public enum TagExtendedPropertyDataType { String }

    public class TagExtendedProperty
    {
        public string FullyQualifiedName { get; set; }
        public string PropertyName { get; set; }
        public string Text { get; set; }
        public string Type { get; set; }
        public double? Value { get; set; }
        public bool ReadOnly { get; set; }
    }

    public class TagMetrics { }

    public class PropertyOverrides { }

    public class TagGroup
    {
        public string GroupID { get; set; }
        public string GroupName { get; set; }
        public string ParentID { get; set; }
        public string Scope { get; set; }
        public string Type { get; set; }
    }

    public class SystemParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class RepositoryResponse<T>
    {
        public RepositoryResponse(IEnumerable<T> items, int count, NameValueCollection headers)
        {
            Items = items;
            Count = count;
            Headers = headers;
        }

        public IEnumerable<T> Items { get; }
        public int Count { get; }
        public NameValueCollection Headers { get; }
    }

    public class RepositoryOperationResponse
    {
        public HttpStatusCode StatusCode { get; set; }
        public string ErrorMessage { get; set; }
        public bool Success { get; set; }
    }

    public class TagRepositoryRequest
    {
        public IEnumerable<string> FullyQualifiedNames { get; set; }
        public IEnumerable<string> TagIds { get; set; }
        public bool AllVersions { get; set; }
        public bool IncludeExtendedProperties { get; set; }
        public bool Count { get; set; }
        public int Top { get; set; }
        public int Skip { get; set; }
        public string Filter { get; set; }
        public string SkipToken { get; set; }
        public string Key { get; set; }
        public CancellationToken RequestCancellationToken { get; set; }
    }

    public class ProcessValue
    {
        public string FullyQualifiedName { get; set; }
        public double? Value { get; set; }
        public string StringValue { get; set; }
        public DateTime DateTime { get; set; }
        public int OpcQuality { get; set; }
        public int Quality { get; set; }
        public int QualityDetail { get; set; }
    }

    public class HistorianQueryParameter
    {
        public DateTimeOffset? StartTime { get; set; }
        public DateTimeOffset? EndTime { get; set; }
        public string RetrievalMode { get; set; }
        public string QualityRule { get; set; }
        public string InterpolationType { get; set; }
        public string Option { get; set; }
        public string Version { get; set; }
        public long Resolution { get; set; }
        public double ValueDeadband { get; set; }
        public long TimeDeadband { get; set; }
        public uint Skip { get; set; }
        public int Top { get; set; }
        public IEnumerable<string> FullyQualifiedTagNames { get; set; }
        public Dictionary<string, string> UserQueryOptions { get; set; } = new Dictionary<string, string>();
    }

    public class SummaryQueryParameter : HistorianQueryParameter
    {
        public string SessionId { get; set; }
        public bool IsEvaluateAnalogSummary { get; set; }
        public bool IsEvaluateStateSummary { get; set; }
        public IEnumerable<string> SliceBy { get; set; }
    }

    public class SkipToken
    {
        public string FQN { get; set; }
        public string EndDateTime { get; set; }
        public string QueryParams { get; set; }
        public string QueryId { get; set; }
        public string InstanceId { get; set; }
        public uint SkipRows { get; set; }
    }

    public enum ODataRetrievalMode { Cyclic = 0, Delta = 1, Full = 2, Interpolated = 3 }

    public class AnalogStatistics
    {
        public double First { get; set; }
        public DateTime FirstDateTime { get; set; }
        public double Last { get; set; }
        public DateTime LastDateTime { get; set; }
        public double Maximum { get; set; }
        public DateTime MaxDateTime { get; set; }
        public double Minimum { get; set; }
        public DateTime MinDateTime { get; set; }
        public double Average { get; set; }
        public double StdDev { get; set; }
        public double Integral { get; set; }
        public long Count { get; set; }
    }

    public class StateStatistics
    {
        public double Average { get; set; }
        public long Count { get; set; }
        public double Maximum { get; set; }
        public double Minimum { get; set; }
        public double Percent { get; set; }
        public string Text { get; set; }
        public double Total { get; set; }
        public double Value { get; set; }
        public DateTime LastDateTime { get; set; }
    }

    public class Summary
    {
        public string FullyQualifiedName { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public int OpcQuality { get; set; }
        public double PercentGood { get; set; }
        public AnalogStatistics Analog { get; set; }
        public IEnumerable<StateStatistics> Split { get; set; }
        public IEnumerable<StateStatistics> Contained { get; set; }
    }

    public class AnalogSummary : AnalogStatistics
    {
        public string FQN { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public int OpcQuality { get; set; }
        public double PercentGood { get; set; }
        public Dictionary<string, object> DynamicProperties { get; set; } = new Dictionary<string, object>();
    }

    public class StateSummary
    {
        public string FQN { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public DateTime LastDateTime { get; set; }
        public int OpcQuality { get; set; }
        public string Text { get; set; }
        public double Value { get; set; }
        public long Count { get; set; }
        public long CountContained { get; set; }
        public double Average { get; set; }
        public double AverageContained { get; set; }
        public double Maximum { get; set; }
        public double MaximumContained { get; set; }
        public double Minimum { get; set; }
        public double MinimumContained { get; set; }
        public double Percent { get; set; }
        public double PercentContained { get; set; }
        public double Total { get; set; }
        public double TotalContained { get; set; }
    }

    public enum CommentType { ProcessValue = 1 }

    public enum CommentSharedMode { Private = 0, Public = 1, All = 2 }

    public enum CommentStatus { Success, PartialSuccess, Failed }

    public class Comment
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string Type { get; set; }
        public string SharedMode { get; set; }
        public string CreatedUserId { get; set; }
        public string CreatedUserGivenName { get; set; }
        public bool Update { get; set; }
        public DateTimeOffset? SharedTime { get; set; }
        public DateTimeOffset DateCreated { get; set; }
        public DateTimeOffset DateModified { get; set; }
        public Dictionary<string, object> DynamicProperties { get; set; } = new Dictionary<string, object>();
    }

    public class CommentResult
    {
        public string Id { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class CommentResponse
    {
        public HttpStatusCode StatusCode { get; set; }
        public CommentStatus OperationStatus { get; set; }
        public string ErrorMessage { get; set; }
        public List<CommentResult> FailedResults { get; set; }
    }

    public enum ContentStatus { Success, Failure }

    public class Content
    {
        public string Name { get; set; }
        public string URL { get; set; }
        public string UserID { get; set; }
        public string CreatedUserFirstName { get; set; }
        public string ChartType { get; set; }
        public bool Overwrite { get; set; }
        public bool Update { get; set; }
        public bool Duplicate { get; set; }
        public int SharedMode { get; set; }
        public int ContentType { get; set; }
        public DateTimeOffset? SharedDateTime { get; set; }
        public DateTimeOffset? LastAccessedDateTime { get; set; }
        public DateTimeOffset CreatedDateTime { get; set; }
        public DateTimeOffset LastModifiedDateTime { get; set; }
        public IEnumerable<string> Keywords { get; set; } = new List<string>();
        public Dictionary<string, object> DynamicProperties { get; set; } = new Dictionary<string, object>();
    }

    public class ContentQueryParameter
    {
        public bool IncludeLayoutData { get; set; }
        public bool IsEmbedChart { get; set; }
        public bool UpdateLookup { get; set; }
        public IEnumerable<string> Name { get; set; }
        public IEnumerable<string> URL { get; set; }
        public IEnumerable<string> Keywords { get; set; }
    }

    public class ContentResult
    {
        public HttpStatusCode StatusCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class ContentResponse
    {
        public ContentStatus OperationStatus { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string ErrorMessage { get; set; }
        public List<ContentResult> FailedResults { get; set; }
        public List<Content> Contents { get; set; } = new List<Content>();
    }

    public class TagSuggest
    {
        public string FieldName { get; set; }
        public string Value { get; set; }
        public string DisplayText { get; set; }
        public long Count { get; set; }
        public double SearchRanking { get; set; }
        public Dictionary<string, object> ExtendedProperties { get; set; } = new Dictionary<string, object>();
    }

    public class TagSuggestQueryParameters
    {
        public string Query { get; set; }
        public string Filter { get; set; }
        public string Type { get; set; }
        public bool IncludeSearchSummary { get; set; }
        public int Top { get; set; }
        public int Skip { get; set; }
        public IEnumerable<string> SearchFields { get; set; }
        public CancellationToken SearchCancellationToken { get; set; }
    }

    public class TagSearchQueryParameters
    {
        public string Query { get; set; }
        public string KeyFieldName { get; set; }
        public string KeyValue { get; set; }
        public string Type { get; set; }
        public string SkipToken { get; set; }
        public int Top { get; set; }
        public CancellationToken SearchCancellationToken { get; set; }
    }

    public class TagSearch
    {
        public string TagName { get; set; }
        public string Name { get; set; }
        public string FQN { get; set; }
        public string Source { get; set; }
        public string DisplayText { get; set; }
        public double SearchRanking { get; set; }
    }

    public class SavedContent { }

    public class Tenant { }

    public class TenantGroup { }

    public class Cluster { }

    public class DataSource { }

    public class DataSubscription { }
}

namespace ElleLix.Historian.Query
{
    using System;
    using System.Collections.Generic;

    public class CommentQueryParameter
    {
        public IEnumerable<string> FQN { get; set; }
        public string Type { get; set; }
        public DateTimeOffset? StartDateTime { get; set; }
        public DateTimeOffset? EndDateTime { get; set; }
        public int Top { get; set; }
        public string SharedMode { get; set; }
    }
}

namespace ElleLix.Historian.ContentCommon.Models
{
    using System;

    [Flags]
    public enum ShareMode
    {
        privateAnalysis = 1,
        tenantAnalysis = 2,
        publicAnalysis = 4,
        privateEmbed = 8,
        tenantEmbed = 16,
        publicEmbed = 32,
        privateMobile = 64,
        tenantMobile = 128,
        publicMobile = 256,
    }
}
