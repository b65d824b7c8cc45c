/*
 * Builds one invoice rule set that appends a line to PD.Notes for each kind of condition, then
 * runs a create and two modifies and compares each run against the full list of expected lines.
 * The first rule rewrites PD.Notes to held: on every run, so each assertion shows only that run's
 * lines. The last rule filters PD.Customers by comparing each customer's rating with the invoice's
 * quantity.
 */
using System;
using Xunit;

namespace Tests
{
    public class ConditionTests
    {
        /// <summary>
        /// Notes rule that keeps previous content, so a passing condition adds its text as a new
        /// line.
        /// </summary>
        private static string Note(string text, string condition) =>
            $@"{{""DataType"":""Calculate Expression"",""SetValueTo"":""PD.Notes"",""Expression"":""{text}"",""KeepPreviousContent"":true,""Condition"":[{condition}]}}";

        private static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines);

        [Fact]
        public void RuleConditionsDecideWhichRulesRun()
        {
            const string large = @"""BasicConditions"":{""Conditions"":[{""Property"":""PD.Amount"",""Operator"":"">"",""Value"":100}]}";
            // Matches when the name expands to INV- followed only by digits.
            const string title = @"""Value"":""%PROPERTY_0%"",""RegExp"":""^INV-\\d+$""";
            var vault = new TestVault(TestVault.Rules($@"{{""Class"":""CL.Invoice"",""Properties"":[
                {{""DataType"":""Calculate Expression"",""SetValueTo"":""PD.Notes"",""Expression"":""held:""}},
                {{""DataType"":""Remove Property"",""SetValueTo"":""PD.Description"",""Condition"":[{{""ConditionType"":""Basic Conditions"",""BasicConditions"":{{""Conditions"":[{{""Property"":""PD.Amount"",""Value"":50}}]}}}}]}},
                {Note("basic", $@"{{""ConditionType"":""Basic Conditions"",{large}}}")},
                {Note("reversed", $@"{{""ConditionType"":""Basic Conditions"",""ReverseConditions"":true,{large}}}")},
                {Note("amount changed", @"{""ConditionType"":""Changed Propertyvalues"",""PropertyValues"":[""PD.Amount""]}")},
                {Note("description changed", @"{""ConditionType"":""Changed Propertyvalues"",""PropertyValues"":[""PD.Description""]}")},
                {Note("quantity kept", @"{""ConditionType"":""Changed Propertyvalues"",""ValueChanged"":""Propertyvalue Not Changed"",""PropertyValues"":[""PD.Quantity""]}")},
                {Note("was large", $@"{{""ConditionType"":""Conditions for Previous Object Version"",{large}}}")},
                {Note("advanced", @"{""ConditionType"":""Advanced Conditions"",""AdvancedConditions"":""%PROPERTY_{PD.Amount}% > 10 AND %PROPERTY_{PD.Quantity}% < 5""}")},
                {Note("title", $@"{{""ConditionType"":""Match with RegExp"",{title}}}")},
                {Note("odd title", $@"{{""ConditionType"":""Match with RegExp"",""MatchRegExp"":""Do not Match with RegExp"",{title}}}")},
                {Note("files edited", @"{""ConditionType"":""File Modified"",""FileChangeType"":""Files Edited""}")},
                {Note("added", @"{""ConditionType"":""File Modified"",""FileChangeType"":""File Added""}")},
                {Note("added large", $@"{{""ConditionType"":""File Modified"",""FileChangeType"":""File Added""}},{{""ConditionType"":""Basic Conditions"",{large}}}")},
                {Note("removed", @"{""ConditionType"":""File Modified"",""FileChangeType"":""File Removed""}")},
                {Note("edited", @"{""ConditionType"":""File Modified"",""FileChangeType"":""Existing File Edited""}")},
                {Note("renamed", @"{""ConditionType"":""File Modified"",""FileChangeType"":""File Renamed""}")},
                {{""DataType"":""Filter Lookup Values"",""SetValueTo"":""PD.Customers"",""FilteringRules"":{{""Condition"":[{{""ConditionType"":""Comparing to Main Object"",
                    ""FromRelatedObject"":""%PROPERTY_{{PD.Rating}}%"",""ComparingOptions"":"">="",""FromMainObject"":""%PROPERTY_{{PD.Quantity}}%""}}]}}}}]}}"));

            // The create has amount 150 and quantity 4, which pass basic and advanced. Every set
            // property counts as changed, so quantity kept fails. With no previous version, was
            // large fails. The new file counts both as files edited and as file added.
            vault.Run(@"{""op"":""create"",""type"":""OT.Invoice"",""class"":""CL.Invoice"",""properties"":{""0"":""INV-7"",""PD.Customer"":1,""PD.Customers"":[1,2,3],""PD.Amount"":150,""PD.Quantity"":4,""PD.Description"":""d""},
                ""files"":[{""title"":""scan"",""extension"":""txt"",""content"":""page 1""}]}");
            var invoice = new MFilesAPI.ObjVer();
            invoice.SetIDs(102, 1, 1);
            Assert.Equal(Lines("held:", "basic", "amount changed", "description changed", "advanced", "title", "files edited", "added", "added large"), vault.Text(invoice, "PD.Notes"));
            // Related >= main: Rating (Acme 5, Globex 3, Initech 8) >= Quantity 4
            Assert.Equal("Acme; Initech", vault.Text(invoice, "PD.Customers"));

            // Amount 50 makes the Remove Property rule clear Description, which then counts as
            // changed in the same run. The previous version had 150, so was large holds. Scan's
            // new content counts as an existing file edited, and letter counts as added.
            vault.Run(@"{""op"":""modify"",""type"":""OT.Invoice"",""id"":1,""properties"":{""0"":""Invoice seven"",""PD.Amount"":50},
                ""files"":[{""title"":""scan"",""content"":""page 2""},{""title"":""letter"",""extension"":""txt"",""content"":""hi""}]}");
            Assert.Equal(Lines("held:", "reversed", "amount changed", "description changed", "quantity kept", "was large", "advanced", "odd title", "files edited", "added", "edited"),
                vault.Text(invoice, "PD.Notes"));

            // Quantity 6 fails the advanced condition because 6 < 5 is false; amount and
            // description don't change; scan is removed and letter renamed.
            vault.Run(@"{""op"":""modify"",""type"":""OT.Invoice"",""id"":1,""properties"":{""PD.Quantity"":6},""files"":[{""title"":""scan"",""remove"":true},{""title"":""letter"",""rename"":""cover""}]}");
            Assert.Equal(Lines("held:", "reversed", "odd title", "files edited", "removed", "renamed"), vault.Text(invoice, "PD.Notes"));
            // A rating of at least 6 leaves only Initech (8) of the kept Acme and Initech.
            Assert.Equal("Initech", vault.Text(invoice, "PD.Customers"));
        }
    }
}
