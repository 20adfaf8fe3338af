namespace EasyAnalyzerGateway.Core.Models
{
    /// <summary>
    /// Код подтверждения HL7 (MSA-1)
    /// </summary>
    public enum AckStatus
    {
        Unknown,
        AA,
        AE,
        AR
    }
}
