using System.Collections.Generic;

namespace AnalyzerGateway.EasyRA.Models
{
    /// <summary>
    /// EasyRA order payload exchanged with the server.
    /// </summary>
    public class RequestPost
    {
        /// <summary>Protocol version.</summary>
        public string Version { get; set; }

        /// <summary>Unique identifier.</summary>
        public string Uuid { get; set; }

        /// <summary>Request date.</summary>
        public string RequestDate { get; set; }

        /// <summary>Animal name.</summary>
        public string NameOfAnimal { get; set; }

        /// <summary>Owner name.</summary>
        public string NameOfOwner { get; set; }

        /// <summary>Requested test codes.</summary>
        public List<string> ResearchRequest { get; set; }

        /// <summary>Patient birth date.</summary>
        public string BirthDate { get; set; }

        /// <summary>Gender.</summary>
        public string Gender { get; set; }

        /// <summary>Patient age.</summary>
        public string Age { get; set; }

        /// <summary>Weight.</summary>
        public string Weight { get; set; }

        /// <summary>Order status.</summary>
        public string Status { get; set; }

        /// <summary>RIMS URIT ID.</summary>
        public long UritId { get; set; }

        /// <summary>HL7 message payload.</summary>
        public string Hl7Message { get; set; }
    }

    /// <summary>
    /// Generic server response envelope.
    /// </summary>
    public class ServerResponse<T>
    {
        /// <summary>
        /// Payload of the response; it is left at its type default when the server sends none.
        /// </summary>
        public T Data { get; set; }
        /// <summary>
        /// Success flag carried separately from StatusCode.
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// Status code carried in the response body, separate from the transport status.
        /// </summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// Message text returned by the server.
        /// </summary>
        public string Message { get; set; }
    }
}
