/*
 * Plain data holders for one stored analysis result and its analyte measurements, with each item
 * pointing back to its parent through AnalysisResultId. The constructor gives every new result an
 * empty Items list, so callers can add items without checking for null.
 */
using System;
using System.Collections.Generic;

namespace EasyAnalyzerGateway.Core.Data
{
    /// <summary>
    /// Analysis Result main record from database
    /// </summary>
    public class AnalysisResultDto
    {
        public int Id { get; set; }
        public string SpecimenId { get; set; }
        public string EquipmentId { get; set; }
        public string SampleType { get; set; }
        public DateTime ReceivedDateTime { get; set; }
        public string RawData { get; set; }
        public DateTime? SentDateTime { get; set; }
        public string Hl7Message { get; set; }
        public string AckResponse { get; set; }
        public List<AnalysisResultItemDto> Items { get; set; }

        public AnalysisResultDto()
        {
            // Starts empty rather than null, so code that loops over or adds to Items works on a
            // freshly built result that has no measurements yet.
            Items = new List<AnalysisResultItemDto>();
        }
    }

    /// <summary>
    /// Analysis Result item (analyte measurement) from database
    /// </summary>
    public class AnalysisResultItemDto
    {
        public int Id { get; set; }
        public int AnalysisResultId { get; set; }
        public string AnalyteCode { get; set; }
        public string AnalyteValue { get; set; }
        public int? SequenceNumber { get; set; }
    }
}
