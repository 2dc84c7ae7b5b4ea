// Stand-in for the historian client API's types: errors, enums, tag metadata, query arguments and results.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace ElleLix.Historian
{
    /// <summary>
    /// Defines plain data holders for a historian client: error codes and error kinds, enums for
    /// data type, interpolation, quality, retrieval mode and data version, tag metadata, query
    /// argument bags, and result rows for history, analog summary and state summary queries. None
    /// of these types has any logic; they only carry values between the caller and the code that
    /// runs queries. Each query argument class exposes its tag-name collections as get-only
    /// properties that start empty, so callers add names to the existing collection rather than
    /// assigning a new one. The history query arguments default their interpolation to
    /// useSystemDefault, while every other field keeps the default value of its type until it is
    /// set.
    /// </summary>
    public class HistorianAccessError
    {
        public enum ErrorTypeValue { None, Custom, Server, Network }

        public enum ErrorValue
        {
            Success = 0,
            ErrSecurity = 1,
            InvalidQueryId = 2,
            QueryIdMoreInfo = 3,
            QueryLimitExceeded = 4,
            NoTagFound = 5,
            NoDataExists = 6,
            NoRunTime = 7,
            NoRuntimeData = 8,
            Historian_Server_No_Data = 9,
            NoData = 10,
            Historian_Server_No_Valid_Data = 30,
            Historian_Server_Connected_Offline = 127,
            Historian_Server_Unable_To_Connect = 129,
        }

        public ErrorValue ErrorCode { get; set; }
        public ErrorTypeValue ErrorType { get; set; }
        public string ServerName { get; set; }
        public string ErrorDescription { get; set; }
    }

    public class LazyHistoryQueryAccessError
    {
        public HistorianAccessError Error { get; set; }
    }

    public enum HistorianDataType
    {
        DiscreteType, Int2Type, Int4Type, Int8Type, Real4Type, Real8Type, UInt2Type, StringType, WideStringType, BlobType, StructureType
    }

    public enum HistorianInterpolationType
    {
        StairStep = 0,
        Linear = 1,
        aaHistorianInterpolationTypeCount = 2,
        useSystemDefault = 254,
    }

    public enum HistorianQualityRule { Extended, Good, Optimistic }

    public enum HistorianQualityType : uint { Good = 0, LicenseViolation = 0x8000 }

    public static class QualityDetail
    {
        public const uint MaximumTagCountExceeded = 33;
    }

    public enum HistorianRetrievalMode { Cyclic = 0, Delta = 1, Full = 2, Interpolated = 3 }

    public enum HistorianDataVersion { Latest, Original }

    public class MetadataNamespace
    {
        public string Namespace { get; set; }
        public string Account { get; set; }
        public string Password { get; set; }
        public string Algorithm { get; set; }
    }

    public class HistorianTag
    {
        public string TagName { get; set; }
        public string TagDescription { get; set; }
        public string EngineeringUnit { get; set; }
        public string MessageOn { get; set; }
        public string MessageOff { get; set; }
        public string SourceTag { get; set; }
        public string SourceServer { get; set; }
        public HistorianDataType TagDataType { get; set; }
        public HistorianInterpolationType TagInterpolationType { get; set; }
        public bool AnalogSummaryTag { get; set; }
        public bool StateSummaryTag { get; set; }
        public int TagDeadbandType { get; set; }
        public int TagStorageType { get; set; }
        public uint StorageRate { get; set; }
        public uint TimeDeadBand { get; set; }
        public bool ApplyScaling { get; set; }
        public bool ServerTimestamp { get; set; }
        public double IntegralDivisor { get; set; }
        public double MaxEU { get; set; }
        public double MinEU { get; set; }
        public double MaxRaw { get; set; }
        public double MinRaw { get; set; }
        public double RateDeadBand { get; set; }
        public double RolloverValue { get; set; }
        public double ValueDeadBand { get; set; }
    }

    public class NamespaceHistoryQueryArgs
    {
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public HistorianRetrievalMode RetrievalMode { get; set; }
        public ulong Resolution { get; set; }
        public float ValueDeadband { get; set; }
        public uint TimeDeadband { get; set; }
        public HistorianDataVersion DataVersion { get; set; }
        public uint BatchSize { get; set; }
        public string Option { get; set; }
        public uint SkipRows { get; set; }
        public HistorianQualityRule QualityRule { get; set; }
        public HistorianInterpolationType InterpolationType { get; set; } = HistorianInterpolationType.useSystemDefault;
        public StringCollection TagNames { get; } = new StringCollection();
    }

    public class NamespaceAnalogSummaryQueryArgs
    {
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public HistorianRetrievalMode RetrievalMode { get; set; }
        public ulong Resolution { get; set; }
        public HistorianDataVersion DataVersion { get; set; }
        public uint BatchSize { get; set; }
        public string Option { get; set; }
        public uint SkipRows { get; set; }
        public StringCollection TagNames { get; } = new StringCollection();
        public StringCollection SliceByTagNames { get; } = new StringCollection();
    }

    public class NamespaceStateSummaryQueryArgs
    {
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public HistorianRetrievalMode RetrievalMode { get; set; }
        public ulong Resolution { get; set; }
        public HistorianDataVersion DataVersion { get; set; }
        public uint BatchSize { get; set; }
        public uint SkipRows { get; set; }
        public uint MaxStates { get; set; }
        public StringCollection TagNames { get; } = new StringCollection();
    }

    public class HistoryQueryResult
    {
        public string TagName { get; set; }
        public double Value { get; set; }
        public string StringValue { get; set; }
        public DateTime EndDateTime { get; set; }
        public uint OpcQuality { get; set; }
        public uint Quality { get; set; }
        public uint QualityDetail { get; set; }
    }

    public class AnalogSummaryQueryResult
    {
        public string TagName { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public uint QualityDetail { get; set; }
        public uint OpcQuality { get; set; }
        public double PercentGood { get; set; }
        public double First { get; set; }
        public DateTime FirstDateTime { get; set; }
        public double Last { get; set; }
        public DateTime LastDateTime { get; set; }
        public double Minimum { get; set; }
        public DateTime MinimumDateTime { get; set; }
        public double Maximum { get; set; }
        public DateTime MaximumDateTime { get; set; }
        public double Average { get; set; }
        public double StdDev { get; set; }
        public double Integral { get; set; }
        public uint ValueCount { get; set; }
        public IEnumerable<Tuple<string, object>> States { get; set; }
    }

    public class StateSummaryQueryResult
    {
        public string TagName { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public DateTime LastDateTime { get; set; }
        public uint OpcQuality { get; set; }
        public uint QualityDetail { get; set; }
        public double Value { get; set; }
        public string StringValue { get; set; }
        public uint StateCount { get; set; }
        public uint ContainedStateCount { get; set; }
        public double StateTimeAverage { get; set; }
        public double StateTimeMaximum { get; set; }
        public double StateTimeMinimum { get; set; }
        public double StateTimePercent { get; set; }
        public double StateTimeTotal { get; set; }
        public double StateTimeAverageContained { get; set; }
        public double StateTimeMaximumContained { get; set; }
        public double StateTimeMinimumContained { get; set; }
        public double StateTimePercentContained { get; set; }
        public double StateTimeTotalContained { get; set; }
    }
}
