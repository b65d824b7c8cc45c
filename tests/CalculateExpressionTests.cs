/*
 * Checks that Calculate Expression rules on invoices set number, boolean, text, multi-line, date
 * and lookup targets from expanded placeholders, including values reached through a referenced
 * object. It also checks that a target is emptied when the result doesn't fit its type or when no
 * expression is given.
 */
using System;
using MFilesAPI;
using Xunit;

namespace Tests
{
    public class CalculateExpressionTests
    {
        /// <summary>
        /// Leaves out the Expression key when expression is null; extra is appended raw and must
        /// start with a comma.
        /// </summary>
        private static string Rule(string target, string expression, string extra = "") =>
            $@"{{""DataType"":""Calculate Expression"",""SetValueTo"":""{target}""{(expression == null ? "" : $@",""Expression"":""{expression}""")}{extra}}}";

        [Fact]
        public void SetsEveryTargetTypeFromTheExpandedExpression()
        {
            var vault = new TestVault(TestVault.Rules($@"{{""Class"":""CL.Invoice"",""Properties"":[
                {Rule("PD.Total", "%PROPERTY_{PD.Amount}% * %PROPERTY_{PD.Quantity}%")},
                {Rule("PD.IsLarge", "%PROPERTY_{PD.Total}% > 100")},
                {Rule("PD.Description", "Invoice for %PROPERTY_{PD.Customer}%")},
                {Rule("PD.Notes", "Total %PROPERTY_{PD.Total}%", @",""KeepPreviousContent"":true,""AddNewValuesToBeginning"":true")},
                {Rule("PD.DueDate", "%PROPERTY_{PD.InvoiceDate}%")},
                {Rule("PD.Country", "%PROPERTY_{PD.Customer}.PROPERTY_{PD.Country}%")},
                {Rule("PD.Countries", "%PROPERTY_{PD.Customer}.PROPERTY_{PD.Country}% %PROPERTY_{PD.Customers}.PROPERTY_{PD.Country}%")},
                {Rule("PD.Rating", "%PROPERTY_{PD.Description}% * 2")},
                {Rule("PD.CustomerCode", "%PROPERTY_{9A8B7C6D-1001-4E5F-A1B2-C3D4E5F60001}.PROPERTY_{PD.CustomerCode}%")},
                {Rule("PD.Days", null)}]}}"));

            var invoice = vault.Create("OT.Invoice", "CL.Invoice",
                @"{""PD.Customer"":1,""PD.Customers"":[1,2],""PD.Amount"":12.5,""PD.Quantity"":10,""PD.InvoiceDate"":""2026-12-01"",""PD.Days"":7,""PD.Rating"":3}");
            // After the modify, Total is 12.5 × 4 = 50; IsLarge, listed after Total, sees the new
            // 50 and yields false.
            vault.Run(@"{""op"":""modify"",""type"":""OT.Invoice"",""id"":1,""properties"":{""PD.Quantity"":4}}");

            Assert.Equal(50.0, vault.Value(invoice.ObjVer, "PD.Total").Value);
            Assert.Equal(false, vault.Value(invoice.ObjVer, "PD.IsLarge").Value);
            Assert.Equal("Invoice for Acme", vault.Text(invoice.ObjVer, "PD.Description"));
            // The create wrote Total 125 (12.5 × 10) and the modify wrote 50;
            // AddNewValuesToBeginning puts the newer line first.
            Assert.Equal($"Total 50{Environment.NewLine}Total 125", vault.Text(invoice.ObjVer, "PD.Notes"));
            Assert.Equal(new DateTime(2026, 12, 1), vault.Value(invoice.ObjVer, "PD.DueDate").Value);
            Assert.Equal("Finland", vault.Text(invoice.ObjVer, "PD.Country"));
            Assert.Equal("Finland; Sweden", vault.Text(invoice.ObjVer, "PD.Countries"));
            Assert.Equal("ACM-001", vault.Text(invoice.ObjVer, "PD.CustomerCode"));
            // Rating's expression multiplies text by 2, so the rating of 3 is emptied; Days has no
            // expression and loses its 7.
            Assert.True(vault.Value(invoice.ObjVer, "PD.Rating").IsNULL());
            Assert.True(vault.Value(invoice.ObjVer, "PD.Days").IsNULL());
        }
    }
}
