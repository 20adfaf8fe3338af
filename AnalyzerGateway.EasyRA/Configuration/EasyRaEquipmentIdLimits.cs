/*
 * Equipment ID length limits, plus a Russian UI hint restating them and the allowed characters.
 */
namespace AnalyzerGateway.EasyRA.Configuration
{
    public static class EasyRaEquipmentIdLimits
    {
        public const int MinLength = 5;
        public const int MaxLength = 128;
        public const string HintText = "(5-128 символов: A-Z, a-z, 0-9, -, _)";
    }
}
