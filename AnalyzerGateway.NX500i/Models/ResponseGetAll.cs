using System.Collections.Generic;

namespace AnalyzerGateway.NX500i.Models
{
    /// <summary>
    /// Result can be null when the response is built without data; callers should check it before
    /// use.
    /// </summary>
    public class ResponseGetAll
    {
        //  ok/Error
        public string Status { get; set; }
        public string Version { get; set; }
        public string ResponseDate { get; set; }
        //  Implementation-Note: Optional message. In case of an error, it is the human-readable 
        //  error description.
        public string Message { get; set; }
        public List<RequestPost> Result { get; set; }
    }
}
