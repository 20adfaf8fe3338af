/*
 * Runs the same cases through both adapter validators, EasyStat and iSmart30Vet, each built over
 * an AdapterConfiguration. Validate is expected to collect every error into one result instead of
 * stopping at the first. A valid baseline is altered one field at a time for the host rules and
 * jointly for the error-list tests.
 */
using AnalyzerGateway.EasyStat.Configuration;
using AnalyzerGateway.iSmart30Vet.Configuration;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Configuration;
using Xunit;

namespace AnalyzerGateway.Tests
{
    public class ValidatorLibraryTests
    {
        /// <summary>
        /// A configuration both validators accept, so each test can change only the fields it
        /// checks.
        /// </summary>
        private static AdapterConfiguration Valid() => new AdapterConfiguration
        {
            AdapterHost = "127.0.0.1", AdapterPort = 5067, EquipmentId = "EQ-00001",
            LogRetentionDays = 90, ComPort = "COM3", BaudRate = 9600
        };

        /// <summary>
        /// Each entry makes a validator from a configuration, so every theory using this data runs
        /// once per validator.
        /// </summary>
        public static TheoryData<System.Func<AdapterConfiguration, IConfigurationValidator>> Validators =>
            new TheoryData<System.Func<AdapterConfiguration, IConfigurationValidator>>
            {
                c => new EasyStatConfigValidator(c),
                c => new ISmart30VetConfigValidator(c)
            };

        [Theory, MemberData(nameof(Validators))]
        public void ValidConfigurationPasses(System.Func<AdapterConfiguration, IConfigurationValidator> create)
        {
            var result = create(Valid()).Validate();
            Assert.True(result.IsValid);
            Assert.Empty(result.Errors);
        }

        [Theory, MemberData(nameof(Validators))]
        public void EveryErrorIsReportedTogether(System.Func<AdapterConfiguration, IConfigurationValidator> create)
        {
            // Six fields are wrong at once: a leading-zero host, port 70000, a space in the code,
            // retention 400, a non-COM port name and baud 12345.
            var config = new AdapterConfiguration
            {
                AdapterHost = "01.2.3.4", AdapterPort = 70000, EquipmentId = "EQ 00001",
                LogRetentionDays = 400, ComPort = "ttyS0", BaudRate = 12345
            };
            var result = create(config).Validate();
            Assert.False(result.IsValid);
            // One error per bad field, six in all.
            Assert.Equal(6, result.Errors.Count);
            Assert.Contains(result.Errors, e => e.Contains("неверный формат"));
            Assert.Contains(result.Errors, e => e.Contains("недопустимые символы"));
            // The baud-rate error quotes 115200.
            Assert.Contains(result.Errors, e => e.Contains("115200"));
        }

        [Theory]
        [InlineData("256.1.1.1", false)]
        [InlineData("1..2.3", false)]
        [InlineData("lab-server.local", true)]
        [InlineData("-bad.host", false)]
        public void HostRules(string host, bool ok)
        {
            var config = Valid();
            config.AdapterHost = host;
            Assert.Equal(ok, new EasyStatConfigValidator(config).Validate().IsValid);
            Assert.Equal(ok, new ISmart30VetConfigValidator(config).Validate().IsValid);
        }

        [Fact]
        public void TooLongHostAndShortCodeAndNegativeRetentionAreReported()
        {
            var config = Valid();
            // A 254-character host is reported as too long.
            config.AdapterHost = new string('a', 254);
            // EQ1 has 3 characters, below the 5 to 32 length range.
            config.EquipmentId = "EQ1";
            config.LogRetentionDays = -1;
            // Port 0 is outside 1 to 65535.
            config.AdapterPort = 0;
            var errors = new ISmart30VetConfigValidator(config).Validate().Errors;
            Assert.Contains(errors, e => e.Contains("слишком длинный"));
            Assert.Contains(errors, e => e.Contains("от 5 до 32"));
            Assert.Contains(errors, e => e.Contains("отрицательным"));
            Assert.Contains(errors, e => e.Contains("от 1 до 65535"));
        }
    }
}
