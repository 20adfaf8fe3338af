/*
 * Holds equipment-ID length bounds of 5 to 128, plus hint text that shows those bounds and the
 * allowed characters.
 */
namespace AnalyzerGateway.MindrayBC2800Vet.Configuration
{
    public static class MindrayBC2800VetEquipmentIdLimits
    {
        public const int MinLength = 5;

        public const int MaxLength = 128;

        public const string HintText = "(5-128 символов: A-Z, a-z, 0-9, -, _)";
    }
}
