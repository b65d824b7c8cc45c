/*
 * Checks that error cases stop only the operations their Block flags name. The shown message is
 * the general message, a line break, and the case message with placeholders expanded from the
 * object.
 */
using System;
using Xunit;

namespace Tests
{
    public class ErrorCaseTests
    {
        /// <summary>
        /// Builds an error case with one basic condition; flags are raw JSON pairs separated by
        /// commas.
        /// </summary>
        private static string Case(string message, string flags, string condition) =>
            $@"{{""ErrorMessage"":""{message}"",{flags},""Condition"":[{{""ConditionType"":""Basic Conditions"",""BasicConditions"":{{""Conditions"":[{condition}]}}}}]}}";

        /// <summary>
        /// The text Run returns for a blocked operation.
        /// </summary>
        private static string Blocked(string message) => "blocked: Invoice rules:" + Environment.NewLine + message + Environment.NewLine;

        [Fact]
        public void ErrorCasesBlockTheOperationsTheirFlagsName()
        {
            var vault = new TestVault(TestVault.Rules($@"{{""Class"":""CL.Invoice"",""GeneralErrorMessage"":""Invoice rules:"",""ErrorCases"":[
                {Case("%PROPERTY_0% is over 1000.", @"""BlockDelete"":true", @"{""Property"":""PD.Amount"",""Operator"":"">"",""Value"":1000}")},
                {Case("Quantity must not be 0.", @"""BlockModification"":true", @"{""Property"":""PD.Quantity"",""Value"":0}")},
                {Case("%PROPERTY_{PD.Customer}% is locked.", @"""BlockCheckOut"":true", @"{""Property"":""PD.Customer"",""Value"":3}")},
                {Case("%PROPERTY_0% is archived.", @"""BlockDestroy"":true,""BlockUsersOnly"":true", @"{""Property"":""0"",""Operator"":""contains"",""Value"":""archive""}")}]}}"));

            var large = vault.Create("OT.Invoice", "CL.Invoice", @"{""0"":""INV-8"",""PD.Customer"":2,""PD.Amount"":5000}");
            Assert.Equal(Blocked("INV-8 is over 1000."), vault.Run(@"{""op"":""delete"",""type"":""OT.Invoice"",""id"":1}"));
            Assert.False(vault.Vault.ObjectOperations.GetObjectInfo(large.ObjVer, true).Deleted);

            // BlockModification refuses the create too, by throwing; that message has no blocked
            // prefix and no trailing line break.
            var refused = Assert.Throws<Exception>(() => vault.Create("OT.Invoice", "CL.Invoice", @"{""PD.Customer"":2,""PD.Quantity"":0}"));
            Assert.Equal("Invoice rules:" + Environment.NewLine + "Quantity must not be 0.", refused.Message);
            var locked = vault.Create("OT.Invoice", "CL.Invoice", @"{""PD.Customer"":3}");
            // The refused create used no ID, so this invoice gets 2.
            Assert.Equal(2, locked.ObjVer.ID);
            Assert.Equal(Blocked("Initech is locked."), vault.Run(@"{""op"":""checkout"",""type"":""OT.Invoice"",""id"":2}"));
            // Customer 3 blocks only check-out, so the delete goes ahead.
            Assert.Equal("deleted" + Environment.NewLine, vault.Run(@"{""op"":""delete"",""type"":""OT.Invoice"",""id"":2}"));

            vault.Create("OT.Invoice", "CL.Invoice", @"{""0"":""INV-9 archive"",""PD.Customer"":2}");
            Assert.Equal(Blocked("INV-9 archive is archived."), vault.Run(@"{""op"":""destroy"",""type"":""OT.Invoice"",""id"":3}"));
            // BlockUsersOnly lets the destroy through when run as user -1; a second destroy then
            // finds no object.
            Assert.Equal("destroyed" + Environment.NewLine, vault.Run(@"{""op"":""destroy"",""type"":""OT.Invoice"",""id"":3,""user"":-1}"));
            Assert.StartsWith("failed: KeyNotFoundException: ", vault.Run(@"{""op"":""destroy"",""type"":""OT.Invoice"",""id"":3}"));

            Assert.Equal(4, vault.Create("OT.Invoice", "CL.Invoice", @"{""0"":""INV-10 archive"",""PD.Customer"":2}").ObjVer.ID);
            vault.Run(@"{""op"":""modify"",""type"":""OT.Invoice"",""id"":4,""properties"":{""0"":""INV-10""}}");
            // Version 1 still has the archive title, so destroying that version is blocked
            // although the latest title is INV-10; run as user -1 it succeeds, and version 2
            // remains.
            Assert.Equal(Blocked("INV-10 archive is archived."), vault.Run(@"{""op"":""destroy"",""type"":""OT.Invoice"",""id"":4,""version"":1}"));
            vault.Run(@"{""op"":""destroy"",""type"":""OT.Invoice"",""id"":4,""version"":1,""user"":-1}");
            Assert.Contains("102-4 version 2", vault.Run(@"{""op"":""show"",""type"":""OT.Invoice"",""id"":4}"));
        }
    }
}
