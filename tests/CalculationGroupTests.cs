/*
 * Checks which calculation groups apply: class groups only to their own class, custom groups to
 * any class when their group conditions hold, and a group bound to BeforeCheckInChanges. Every
 * target keeps its previous content, so each later run appends a line.
 */
using Xunit;

namespace Tests
{
    public class CalculationGroupTests
    {
        /// <summary>
        /// Builds a group with one rule; head is raw JSON naming the class or custom group and its
        /// options.
        /// </summary>
        private static string Group(string head, string target, string expression) =>
            $@"{{{head},""Properties"":[{{""DataType"":""Calculate Expression"",""SetValueTo"":""{target}"",""Expression"":""{expression}"",""KeepPreviousContent"":true}}]}}";

        [Fact]
        public void GroupsRunForTheirClassConditionsAndEvent()
        {
            var vault = new TestVault(TestVault.Rules(
                Group(@"""Class"":""CL.Invoice""", "PD.Notes", "finalize"),
                Group(@"""Class"":""CL.Invoice"",""EventHandlerForPropertyCalculation"":""BeforeCheckInChanges""", "PD.Email", "total %PROPERTY_{PD.Total}%"),
                Group(@"""Class"":""CL.Invoice""", "PD.Total", "%PROPERTY_{PD.Amount}%"),
                Group(@"""CustomGroup"":true,""GroupConditions"":{""Conditions"":[{""Property"":""PD.Customer"",""Value"":1}]}", "PD.CustomerCode", "ACME"),
                Group(@"""CustomGroup"":true", "PD.DateText", "common")));

            var invoice = vault.Create("OT.Invoice", "CL.Invoice", @"{""PD.Customer"":2,""PD.Amount"":5}", user: 2);
            var memo = vault.Create("OT.Document", "CL.Memo", @"{""0"":""Memo""}");
            Assert.Equal("finalize", vault.Text(invoice.ObjVer, "PD.Notes"));
            // At create, the BeforeCheckInChanges expression finds no Total; at the modify it
            // appends total 5.
            Assert.Equal("total ", vault.Text(invoice.ObjVer, "PD.Email"));
            // Customer 2 fails the custom group condition; changing to customer 1 later sets ACME.
            Assert.Equal("", vault.Text(invoice.ObjVer, "PD.CustomerCode"));
            Assert.Equal("common", vault.Text(invoice.ObjVer, "PD.DateText"));
            // Property 23 holds the name of user 2, who made the create; after the modify, which
            // gives no user, it holds another name.
            Assert.Equal("Bob", vault.Text(invoice.ObjVer, "23"));
            Assert.Equal("", vault.Text(memo.ObjVer, "PD.Notes"));
            Assert.Equal("common", vault.Text(memo.ObjVer, "PD.DateText"));

            vault.Run(@"{""op"":""modify"",""type"":""OT.Invoice"",""id"":1,""properties"":{""PD.Customer"":1}}");
            Assert.Equal("finalize\nfinalize".Replace("\n", System.Environment.NewLine), vault.Text(invoice.ObjVer, "PD.Notes"));
            Assert.Equal("total \ntotal 5".Replace("\n", System.Environment.NewLine), vault.Text(invoice.ObjVer, "PD.Email"));
            Assert.Equal("ACME", vault.Text(invoice.ObjVer, "PD.CustomerCode"));
            Assert.Equal("Alice", vault.Text(invoice.ObjVer, "23"));
        }
    }
}
