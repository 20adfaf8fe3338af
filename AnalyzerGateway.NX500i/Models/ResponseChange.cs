namespace AnalyzerGateway.NX500i.Models
{
    /// <summary>
    /// Status holds the literal "ok" or "Error"; the error fields are expected only in the error
    /// case.
    /// </summary>
    public class ResponseChange
    {
        //  ok/Error
        public string Status { get; set; }
        public string Uuid { get; set; }
        //  Implementation-Note: Optional message. In case of an error, it is the human-readable 
        //  error description.
        public string Message { get; set; }
        // In case of an error, the error identifier is sent as id. The id can
        // be a 24-digit hex value for immediate logging.
        public string ErrorId { get; set; }
        // In case of an error, an optional internal error code is sent as errorCode.
        public string ErrorCode { get; set; }
        // In case of an error, a machine readable error message is sent errorMessage.
        public string ErrorMessage { get; set; }
    }
}
