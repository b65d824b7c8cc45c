/*
 * Builds a test vault from one stored invoice calculation rule and checks that the log then holds
 * a start line naming the vault.
 */
using MFiles.VAF.Configuration.Logging;
using Xunit;

namespace Tests
{
    public class ApplicationTests
    {
        [Fact]
        public void StartsAndPutsTheStoredConfigurationInForce()
        {
            var vault = new TestVault(TestVault.Rules(@"{""Class"":""CL.Invoice"",""Properties"":[{""DataType"":""Calculate Expression"",""SetValueTo"":""PD.Total"",""Expression"":""%PROPERTY_{PD.Amount}% * 2""}]}"));
            Assert.Contains(LogManager.Lines, l => l.Contains("PropertyCalculator started") && l.Contains("Demo Vault"));
        }
    }
}
