/*
 * Newtonsoft.Json turns these classes into the JSON body of a report request. Each property goes
 * out under the camelCase key in its JsonProperty attribute. Filters nests an OpendateTyped object
 * under the key "OpenDate.Typed". A list or filter left null is written as JSON null unless the
 * serializer settings say otherwise.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LormeDor.Plugins.Front.JoinLeader.DTOs
{
    /// <summary>
    /// Body of the back-office OLAP v2 report request.
    /// </summary>
    public class OLAPRequest
    {
        [JsonProperty("reportType")]
        public string ReportType { get; set; }

        [JsonProperty("groupByRowFields")]
        public List<string> GroupByRowFields { get; set; }

        /// <summary>
        /// Because the element type is object, each entry is written as whatever JSON its runtime
        /// type produces.
        /// </summary>
        [JsonProperty("groupByColFields")]
        public List<object> GroupByColFields { get; set; }

        [JsonProperty("aggregateFields")]
        public List<string> AggregateFields { get; set; }

        [JsonProperty("filters")]
        public Filters Filters { get; set; }
    }

    public class Filters
    {
        /// <summary>
        /// The dot is part of a single key name; it does not describe a nested path.
        /// </summary>
        [JsonProperty("OpenDate.Typed")]
        public OpendateTyped OpenDateTyped { get; set; }
    }

    public class OpendateTyped
    {
        [JsonProperty("filterType")]
        public string FilterType { get; set; }

        [JsonProperty("periodType")]
        public string PeriodType { get; set; }

        /// <summary>
        /// From and To are plain strings, so they are sent exactly as the caller formatted them;
        /// nothing here checks or converts the date format.
        /// </summary>
        [JsonProperty("from")]
        public string From { get; set; }

        [JsonProperty("to")]
        public string To { get; set; }

        /// <summary>
        /// A bool left unset is sent as false rather than omitted.
        /// </summary>
        [JsonProperty("includeLow")]
        public bool IncludeLow { get; set; }

        [JsonProperty("includeHigh")]
        public bool IncludeHigh { get; set; }
    }
}
