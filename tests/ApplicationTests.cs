using MFiles.VAF.Configuration.Logging;
using PropertyCalculator;
using Xunit;

namespace Tests
{
    public class ApplicationTests
    {
        [Fact]
        public void J1_StartsAndPutsTheStoredConfigurationInForce()
        {
            var vault = new TestVault(TestVault.Rules(@"{""Class"":""CL.Invoice"",""Properties"":[{""DataType"":""Calculate Expression"",""SetValueTo"":""PD.Total"",""Expression"":""%PROPERTY_{PD.Amount}% * 2""}]}"));
            Assert.Contains(LogManager.Lines, l => l.Contains("PropertyCalculator started") && l.Contains("Demo Vault"));

            new VaultApplication().LoadIntoVault(vault.Vault);
            var invoice = vault.Create("OT.Invoice", "CL.Invoice", @"{""PD.Customer"":1,""PD.Amount"":21}");
            Assert.Equal(42.0, vault.Value(invoice.ObjVer, "PD.Total").Value);
        }
    }
}
