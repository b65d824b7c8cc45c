using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Rules on lookups, objects, versions and files (example/lookups), each run through the application.</summary>
    public class LookupsTests
    {
        private static string Nl(string text) => text.Replace("\n", System.Environment.NewLine);

        [Fact]
        public void J13_GroupingLevelRunsItsNestedRulesInOrderWhereTheirConditionsHold()
        {
            var vault = new TestVault(TestVault.Rules(@"{""Class"":""CL.Project"",""Properties"":[
                {""DataType"":""Grouping Level"",""GroupName"":""Outer"",
                 ""Condition"":[{""ConditionType"":""Basic Conditions"",""BasicConditions"":{""Conditions"":[{""Property"":""PD.MinimumRating"",""Operator"":"">"",""Value"":0}]}}],
                 ""Properties"":[
                    {""DataType"":""Calculate Expression"",""SetValueTo"":""PD.Description"",""Expression"":""outer %PROPERTY_{PD.ProjectCode}%""},
                    {""DataType"":""Grouping Level"",""GroupName"":""Inner"",
                     ""Condition"":[{""ConditionType"":""Basic Conditions"",""BasicConditions"":{""Conditions"":[{""Property"":""PD.Done"",""Value"":true}]}}],
                     ""Properties"":[
                        {""DataType"":""Calculate Expression"",""SetValueTo"":""PD.Notes"",""Expression"":""inner sees %PROPERTY_{PD.Description}%""},
                        {""DataType"":""Filter Lookup Values""}]},
                    {""DataType"":""Calculate Expression"",""SetValueTo"":""PD.WantedCodes"",""Expression"":""not done"",
                     ""Condition"":[{""ConditionType"":""Advanced Conditions"",""AdvancedConditions"":""'%PROPERTY_{PD.Done}%' <> 'true'""}]}]}]}"));
            Assert.Contains("finding: Error: Project.Outer Group.Inner Group.Filter Values.Property for Value: Property for Value cannot be empty.", vault.Output.ToString());

            var project = vault.Create("OT.Project", "CL.Project", @"{""PD.ProjectCode"":""APO"",""PD.MinimumRating"":1,""PD.Done"":false}");
            Assert.Equal("outer APO", vault.Text(project.ObjVer, "PD.Description"));
            Assert.Equal("", vault.Text(project.ObjVer, "PD.Notes"));
            Assert.Equal("not done", vault.Text(project.ObjVer, "PD.WantedCodes"));

            vault.Run($@"{{""op"":""modify"",""type"":""OT.Project"",""id"":{project.ObjVer.ID},""properties"":{{""PD.Done"":true,""PD.WantedCodes"":null}}}}");
            Assert.Equal("inner sees outer APO", vault.Text(project.ObjVer, "PD.Notes"));
            Assert.Equal("", vault.Text(project.ObjVer, "PD.WantedCodes"));

            var other = vault.Create("OT.Project", "CL.Project", @"{""PD.ProjectCode"":""ZED"",""PD.MinimumRating"":0}");
            Assert.Equal("", vault.Text(other.ObjVer, "PD.Description"));
        }

        [Fact]
        public void J5_FilterLookupValuesKeepsTheReferencedObjectsThatPassTheCondition()
        {
            var vault = new TestVault(TestVault.Rules(@"{""Class"":""CL.Project"",""Properties"":[
                {""DataType"":""Filter Lookup Values"",""SetValueTo"":""PD.KeyCustomers"",""FilteringRules"":{""LookUpValuesFrom"":""PD.Customers"",
                 ""Condition"":[{""ConditionType"":""Comparing to Main Object"",""FromMainObject"":""%PROPERTY_{PD.MinimumRating}%"",""ComparingOptions"":""<="",""FromRelatedObject"":""%PROPERTY_{PD.Rating}%""}]}},
                {""DataType"":""Filter Lookup Values"",""SetValueTo"":""PD.ListedCustomers"",""FilteringRules"":{
                 ""Condition"":[{""ConditionType"":""Basic Conditions"",""BasicConditions"":{""Conditions"":[{""Property"":""PD.Country"",""Operator"":""!="",""Value"":""SE""}]}}]}}]}"));

            var project = vault.Create("OT.Project", "CL.Project", @"{""PD.ProjectCode"":""APO"",""PD.Customers"":[3,2,1],""PD.ListedCustomers"":[2,3],""PD.MinimumRating"":5}");
            Assert.Equal("Initech; Acme", vault.Text(project.ObjVer, "PD.KeyCustomers"));
            Assert.Equal("Initech", vault.Text(project.ObjVer, "PD.ListedCustomers"));

            vault.Run($@"{{""op"":""modify"",""type"":""OT.Project"",""id"":{project.ObjVer.ID},""properties"":{{""PD.Customers"":[],""PD.ListedCustomers"":[1,2]}}}}");
            Assert.True(vault.Value(project.ObjVer, "PD.KeyCustomers").IsNULL());
            Assert.Equal("Acme", vault.Text(project.ObjVer, "PD.ListedCustomers"));
        }
    }
}
