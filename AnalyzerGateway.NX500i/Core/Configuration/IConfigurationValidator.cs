/*
 * Defines one parameterless check that reports configuration problems as a ValidationResult.
 */
using EasyAnalyzerGateway.Core.Configuration;

namespace AnalyzerGateway.NX500i.Core.Configuration
{
    public interface IConfigurationValidator
    {
        ValidationResult Validate();
    }
}
