/*
 * Runs each lookup, object, version and file rule type against a TestVault whose stored rules
 * target projects and project documents, then reads back the resulting values, files and startup
 * findings. Invalid rules show up as finding lines in vault.Output when the vault is built, while
 * the valid rules of the same configuration still run. Objects are created and modified through
 * Run or Create, and results are read from the latest version, so each assertion reflects the
 * rules' last run.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Rules on lookups, objects, versions and files (example/lookups), each run through the application.</summary>
    public class LookupsTests
    {
        /// <summary>
        /// Turns \n in expected text into the platform line break that multi-line values use.
        /// </summary>
        private static string Nl(string text) => text.Replace("\n", System.Environment.NewLine);

        /// <summary>Creates a project document with the files (title.extension: content) as the host's create does; returns its ID.</summary>
        private static int CreateDocument(TestVault vault, string properties, params string[] files)
        {
            // Each file spec is split at its colons and its title at its dots, taking the first
            // two pieces, so a title needs exactly one dot and the content no further colon; the
            // content is trimmed.
            var output = vault.Run($@"{{""op"":""create"",""type"":""OT.ProjectDocument"",""class"":""CL.ProjectDocument"",""properties"":{properties},""files"":[{string.Join(",",
                files.Select(f => $@"{{""title"":""{f.Split(':')[0].Split('.')[0]}"",""extension"":""{f.Split(':')[0].Split('.')[1]}"",""content"":""{f.Split(':')[1].Trim()}""}}"))}]}}");
            // Expects output of the form word: type-id version n; splitting on hyphens and spaces
            // puts the ID at index 2, so x: 152-5 version 1 gives 5.
            return int.Parse(output.Split('-', ' ')[2]);
        }

        /// <summary>The files of the object's latest version as "title.extension: content", in their order.</summary>
        private static string Files(TestVault vault, int type, int id)
        {
            var objID = new MFilesAPI.ObjID();
            objID.SetIDs(type, id);
            // Reads the files of the latest version and decodes their contents as UTF-8.
            var info = vault.Vault.ObjectOperations.GetLatestObjectVersionAndProperties(objID, true);
            return string.Join(", ", info.Files.Select(f => $"{f.Title}.{f.Extension}: {System.Text.Encoding.UTF8.GetString(vault.Vault.ObjectFileOperations.DownloadFile(f))}"));
        }

        [Fact]
        public void GroupingLevelRunsItsNestedRulesInOrderWhereTheirConditionsHold()
        {
            // Outer needs a minimum rating above 0 and Inner needs Done true; the rules inside
            // each group run in their listed order.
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
            // Building the vault reports the nested Filter Lookup Values rule, which has no
            // SetValueTo, as an error naming its path through both groups; the other rules still
            // run.
            Assert.Contains("finding: Error: Project.Outer Group.Inner Group.Filter Values.Property for Value: Property for Value cannot be empty.", vault.Output.ToString());

            // Rating 1 passes Outer. Done false fails Inner but passes the advanced condition,
            // which compares Done as text with true.
            var project = vault.Create("OT.Project", "CL.Project", @"{""PD.ProjectCode"":""APO"",""PD.MinimumRating"":1,""PD.Done"":false}");
            Assert.Equal("outer APO", vault.Text(project.ObjVer, "PD.Description"));
            Assert.Equal("", vault.Text(project.ObjVer, "PD.Notes"));
            Assert.Equal("not done", vault.Text(project.ObjVer, "PD.WantedCodes"));

            // With Done true, Inner runs and sees the Description set earlier in the same run;
            // WantedCodes, cleared by this modify, is not set again.
            vault.Run($@"{{""op"":""modify"",""type"":""OT.Project"",""id"":{project.ObjVer.ID},""properties"":{{""PD.Done"":true,""PD.WantedCodes"":null}}}}");
            Assert.Equal("inner sees outer APO", vault.Text(project.ObjVer, "PD.Notes"));
            Assert.Equal("", vault.Text(project.ObjVer, "PD.WantedCodes"));

            // Rating 0 fails Outer, so none of the nested rules runs.
            var other = vault.Create("OT.Project", "CL.Project", @"{""PD.ProjectCode"":""ZED"",""PD.MinimumRating"":0}");
            Assert.Equal("", vault.Text(other.ObjVer, "PD.Description"));
        }

        [Fact]
        public void FilterLookupValuesKeepsTheReferencedObjectsThatPassTheCondition()
        {
            var vault = new TestVault(TestVault.Rules(@"{""Class"":""CL.Project"",""Properties"":[
                {""DataType"":""Filter Lookup Values"",""SetValueTo"":""PD.KeyCustomers"",""FilteringRules"":{""LookUpValuesFrom"":""PD.Customers"",
                 ""Condition"":[{""ConditionType"":""Comparing to Main Object"",""FromRelatedObject"":""%PROPERTY_{PD.Rating}%"",""ComparingOptions"":"">="",""FromMainObject"":""%PROPERTY_{PD.MinimumRating}%""}]}},
                {""DataType"":""Filter Lookup Values"",""SetValueTo"":""PD.ListedCustomers"",""FilteringRules"":{
                 ""Condition"":[{""ConditionType"":""Basic Conditions"",""BasicConditions"":{""Conditions"":[{""Property"":""PD.Country"",""Operator"":""!="",""Value"":""SE""}]}}]}}]}"));

            // KeyCustomers takes customers 3, 2, 1 (ratings 8, 3, 5) and keeps those rated at
            // least 5, in source order. ListedCustomers has no LookUpValuesFrom, so it filters its
            // own values and drops Globex, whose country is SE.
            var project = vault.Create("OT.Project", "CL.Project", @"{""PD.ProjectCode"":""APO"",""PD.Customers"":[3,2,1],""PD.ListedCustomers"":[2,3],""PD.MinimumRating"":5}");
            Assert.Equal("Initech; Acme", vault.Text(project.ObjVer, "PD.KeyCustomers"));
            Assert.Equal("Initech", vault.Text(project.ObjVer, "PD.ListedCustomers"));

            // An empty source empties KeyCustomers; the listed Acme and Globex filter down to
            // Acme.
            vault.Run($@"{{""op"":""modify"",""type"":""OT.Project"",""id"":{project.ObjVer.ID},""properties"":{{""PD.Customers"":[],""PD.ListedCustomers"":[1,2]}}}}");
            Assert.True(vault.Value(project.ObjVer, "PD.KeyCustomers").IsNULL());
            Assert.Equal("Acme", vault.Text(project.ObjVer, "PD.ListedCustomers"));
        }

        [Fact]
        public void OrderLookupValuesOrdersByTheExpandedTextAndKeepsTheFirst()
        {
            // Ordering is by the expanded text unless OrderType is Numerical; AmountOfLookups caps
            // how many values stay.
            var vault = new TestVault(TestVault.Rules(@"{""Class"":""CL.Project"",""Properties"":[
                {""DataType"":""Order Lookup Values"",""SetValueTo"":""PD.CustomersByName"",""LookupOrdering"":{""LookUpValuesFrom"":""PD.Customers"",""OrderBy"":""%PROPERTY_{PD.CustomerCode}%""}},
                {""DataType"":""Order Lookup Values"",""SetValueTo"":""PD.TopCustomers"",""LookupOrdering"":{""LookUpValuesFrom"":""PD.Customers"",""OrderType"":""Numerical"",""OrderBy"":""%PROPERTY_{PD.Rating}%"",""ReverseOrder"":true,""AmountOfLookups"":2}},
                {""DataType"":""Order Lookup Values"",""SetValueTo"":""PD.Customer"",""LookupOrdering"":{""LookUpValuesFrom"":""PD.Customers"",""OrderType"":""Numerical"",""OrderBy"":""%PROPERTY_{PD.Rating}%""}},
                {""DataType"":""Order Lookup Values"",""SetValueTo"":""PD.ListedCustomers"",""LookupOrdering"":{""OrderBy"":""%PROPERTY_{PD.CustomerCode}%""}}]}"));

            // By code text, the customers sort ACM-001, GLX-002, INI-003. By rating reversed they
            // sort 8, 5, 3, and the first two are kept. The single-value PD.Customer takes the
            // lowest rating, Globex's 3. ListedCustomers has no source and reorders its own two
            // values.
            var project = vault.Create("OT.Project", "CL.Project", @"{""PD.ProjectCode"":""APO"",""PD.Customers"":[3,1,2],""PD.ListedCustomers"":[3,1]}");
            Assert.Equal("Acme; Initech", vault.Text(project.ObjVer, "PD.ListedCustomers"));
            Assert.Equal("Acme; Globex; Initech", vault.Text(project.ObjVer, "PD.CustomersByName"));
            Assert.Equal("Initech; Acme", vault.Text(project.ObjVer, "PD.TopCustomers"));
            Assert.Equal("Globex", vault.Text(project.ObjVer, "PD.Customer"));

            // An empty source leaves TopCustomers empty.
            vault.Run($@"{{""op"":""modify"",""type"":""OT.Project"",""id"":{project.ObjVer.ID},""properties"":{{""PD.Customers"":[]}}}}");
            Assert.True(vault.Value(project.ObjVer, "PD.TopCustomers").IsNULL());
        }

        [Fact]
        public void ValuesFromMSLUAccumulatesTheExpressionOfEachListedObjectThatPasses()
        {
            // Each listed customer yields one value from its own properties; the condition
            // compares the customer's rating with the project's minimum.
            var vault = new TestVault(TestVault.Rules(@"{""Class"":""CL.Project"",""Properties"":[
                {""DataType"":""Values From MSLU"",""SetValueTo"":""PD.CustomerCodes"",""Expression"":""%PROPERTY_{PD.CustomerCode}% (%PROPERTY_{PD.Rating}%)"",
                 ""ValuesFromMSLU"":{""MultiselectLookup"":""PD.Customers"",""ConditionsForListedObject"":[{""ConditionType"":""Comparing to Main Object"",
                    ""FromRelatedObject"":""%PROPERTY_{PD.Rating}%"",""ComparingOptions"":"">="",""FromMainObject"":""%PROPERTY_{PD.MinimumRating}%""}]}},
                {""DataType"":""Values From MSLU"",""SetValueTo"":""PD.Countries"",""Expression"":""%PROPERTY_{PD.Country}%"",""KeepPreviousContent"":true,
                 ""ValuesFromMSLU"":{""MultiselectLookup"":""PD.Customers""}}]}"));

            // Only Initech (8) and Acme (5) reach the minimum of 4, and each adds one line in list
            // order; Countries has no condition and lists all three customers' countries.
            var project = vault.Create("OT.Project", "CL.Project", @"{""PD.ProjectCode"":""APO"",""PD.Customers"":[3,2,1],""PD.MinimumRating"":4}");
            Assert.Equal(Nl("INI-003 (8)\nACM-001 (5)"), vault.Text(project.ObjVer, "PD.CustomerCodes"));
            Assert.Equal("Norway; Sweden; Finland", vault.Text(project.ObjVer, "PD.Countries"));

            // CustomerCodes is rebuilt from Globex alone, while Countries keeps its previous
            // content, so Sweden, already present, adds nothing.
            vault.Run($@"{{""op"":""modify"",""type"":""OT.Project"",""id"":{project.ObjVer.ID},""properties"":{{""PD.Customers"":[2],""PD.MinimumRating"":1}}}}");
            Assert.Equal("GLX-002 (3)", vault.Text(project.ObjVer, "PD.CustomerCodes"));
            Assert.Equal("Norway; Sweden; Finland", vault.Text(project.ObjVer, "PD.Countries"));
        }

        [Fact]
        public void SearchObjectsAddsTheFoundObjectsOfTheTargetsType()
        {
            // Search conditions take the project's country dynamically, codes split at a
            // delimiter, the current object as a reference, or a constant.
            var vault = new TestVault(TestVault.Rules(@"{""Class"":""CL.Project"",""Properties"":[
                {""DataType"":""Search Objects"",""SetValueTo"":""PD.LocalCustomers"",""SearchObjects"":{""PropertyConditions"":[
                    {""SetValueTo"":""PD.Country"",""ValueType"":""Dynamic"",""Value"":""%PROPERTY_{PD.Country}%""}]}},
                {""DataType"":""Search Objects"",""SetValueTo"":""PD.ListedCustomers"",""SearchObjects"":{""KeepPreviousContent"":true,""PropertyConditions"":[
                    {""SetValueTo"":""PD.CustomerCode"",""Value"":""%PROPERTY_{PD.WantedCodes}%"",""SplitIntoMultipleValues"":true,""Delimiter"":"";""}]}},
                {""DataType"":""Search Objects"",""SetValueTo"":""PD.OpenTasks"",""SearchObjects"":{""MaxNumberOfResults"":2,""PropertyConditions"":[
                    {""SetValueTo"":""PD.Project"",""ValueType"":""PointToCurrentObject""},
                    {""SetValueTo"":""PD.Done"",""ValueType"":""Constant"",""StaticValue"":{""TypedValue"":{""DataType"":""Boolean"",""Value"":false}}}]}},
                {""DataType"":""Search Objects"",""SetValueTo"":""PD.Tasks"",""SearchObjects"":{""IncludeDeletedObjects"":true,""PropertyConditions"":[
                    {""SetValueTo"":""PD.Project"",""ValueType"":""PointToCurrentObject""}]}}]}",
                @"{""Class"":""CL.Customer"",""Properties"":[{""DataType"":""Search Objects"",""SetValueTo"":""PD.Country"",""SearchObjects"":{}}]}"));
            // The customer rule targets PD.Country, which holds no objects, so it is reported as
            // an error when the vault is built.
            Assert.Contains("finding: Error: Customer.Country: Search Objects.Property for Value: Property for Value have to list objects.", vault.Output.ToString());

            // Only Globex has country SE. The wanted codes split at semicolons, and XXX matches no
            // customer. No tasks exist yet, so OpenTasks stays empty.
            var project = vault.Create("OT.Project", "CL.Project", @"{""PD.ProjectCode"":""APO"",""PD.Country"":""SE"",""PD.WantedCodes"":""INI-003;ACM-001;XXX""}");
            Assert.Equal("Globex", vault.Text(project.ObjVer, "PD.LocalCustomers"));
            Assert.Equal("Initech; Acme", vault.Text(project.ObjVer, "PD.ListedCustomers"));
            Assert.True(vault.Value(project.ObjVer, "PD.OpenTasks").IsNULL());

            var id = project.ObjVer.ID;
            var tasks = new[] { "A", "B", "C" }.Select(t => vault.Create("OT.Task", "CL.Task", $@"{{""0"":""{t}"",""PD.Project"":{id},""PD.Done"":false}}")).ToList();
            // Acme has country FI, and Globex is appended after the kept Initech and Acme; of the
            // three open tasks pointing at the project, MaxNumberOfResults keeps two.
            vault.Run($@"{{""op"":""modify"",""type"":""OT.Project"",""id"":{id},""properties"":{{""PD.Country"":""FI"",""PD.WantedCodes"":""GLX-002;INI-003""}}}}");
            Assert.Equal("Acme", vault.Text(project.ObjVer, "PD.LocalCustomers"));
            Assert.Equal("Initech; Acme; Globex", vault.Text(project.ObjVer, "PD.ListedCustomers"));
            Assert.Equal("A; B", vault.Text(project.ObjVer, "PD.OpenTasks"));

            // The project is modified after the task changes so that its rules run again and see
            // them.
            vault.Run($@"{{""op"":""modify"",""type"":""OT.Task"",""id"":{tasks[0].ObjVer.ID},""properties"":{{""PD.Done"":true}}}}");
            vault.Run($@"{{""op"":""delete"",""type"":""OT.Task"",""id"":{tasks[1].ObjVer.ID}}}");
            vault.Run($@"{{""op"":""modify"",""type"":""OT.Project"",""id"":{id},""properties"":{{""PD.Country"":""NO""}}}}");
            // A is done and B deleted, which leaves C open; Tasks includes deleted objects, so B
            // still appears there.
            Assert.Equal("Initech", vault.Text(project.ObjVer, "PD.LocalCustomers"));
            Assert.Equal("C", vault.Text(project.ObjVer, "PD.OpenTasks"));
            Assert.Equal("A; B; C", vault.Text(project.ObjVer, "PD.Tasks"));
        }

        [Fact]
        public void FileOperationAddsTheExpandedPrefixAndPostfixToFileTitles()
        {
            var vault = new TestVault(TestVault.Rules(@"{""Class"":""CL.ProjectDocument"",""Properties"":[{""DataType"":""File Operation""},
                {""DataType"":""File Operation"",""FileOperation"":{""Prefix"":""%PROPERTY_{PD.Project}.PROPERTY_{PD.ProjectCode}%-"",""Postfix"":""_draft""}},
                {""DataType"":""File Operation"",""FileOperation"":{""Prefix"":""#"",""AlwaysAddPrefixAndPostfix"":true},
                 ""Condition"":[{""ConditionType"":""Basic Conditions"",""BasicConditions"":{""Conditions"":[{""Property"":""PD.Description"",""Value"":""stamp""}]}}]}]}"));
            // The first rule has no FileOperation section and is reported when the vault is built.
            Assert.Contains("finding: Error: Project document.File Operation: .File Operation: Section needs to be filled.", vault.Output.ToString());

            var project = vault.Create("OT.Project", "CL.Project", @"{""0"":""Apollo"",""PD.ProjectCode"":""APO""}");
            // The prefix expands through the project reference to APO-; the budget file already
            // carries APO- and _draft and is left as it is.
            var document = CreateDocument(vault, $@"{{""0"":""Plan"",""PD.Project"":{project.ObjVer.ID}}}", "Plan.txt: scope", "APO-Budget_draft.csv: costs");
            Assert.Equal("APO-Plan_draft.txt: scope, APO-Budget_draft.csv: costs", Files(vault, 152, document));

            // With description stamp, the new file Risks first gets APO- and _draft, and the third
            // rule then puts # before every title.
            vault.Run($@"{{""op"":""modify"",""type"":""OT.ProjectDocument"",""id"":{document},""properties"":{{""PD.Description"":""stamp""}},""files"":[{{""title"":""Risks"",""extension"":""txt"",""content"":""none""}}]}}");
            Assert.Equal("#APO-Plan_draft.txt: scope, #APO-Budget_draft.csv: costs, #APO-Risks_draft.txt: none", Files(vault, 152, document));
        }

        [Fact]
        public void HistoryCopiesValuesAndFilesFromMatchingPreviousVersions()
        {
            // Source versions are those whose state (property 39) is WFS.Approved.
            const string approved = @"""ConditionsForSourceVersion"":[{""ConditionType"":""Basic Conditions"",""BasicConditions"":{""Conditions"":[{""Property"":""39"",""Value"":""WFS.Approved""}]}}]";
            const string rollback = @"""Condition"":[{""ConditionType"":""Basic Conditions"",""BasicConditions"":{""Conditions"":[{""Property"":""PD.Rollback"",""Value"":true}]}}]";
            var vault = new TestVault(TestVault.Rules(@"{""Class"":""CL.ProjectDocument"",""Properties"":[
                {""DataType"":""History"","+rollback+@",""History"":{"+approved+@",""ReplaceFiles"":true,""SourceVersionReference"":""PD.ApprovedVersion"",""ErrorText"":""No approved version."",
                 ""PropertyMappings"":[{""SourceProperty"":""%PROPERTY_{PD.Description}%""},{""SourceProperty"":""%PROPERTY_{PD.Description}%"",""TargetProperty"":""PD.Description""},{""SourceProperty"":""%PROPERTY_{PD.Amount}%"",""TargetProperty"":""PD.Quantity""}]}},
                {""DataType"":""Calculate Expression"",""SetValueTo"":""PD.Rollback"","+rollback+@"},
                {""DataType"":""History"",""History"":{"+approved+@",""CopyFromAllMatchingVersions"":true,""SourceVersionReference"":""PD.ApprovedVersions"",""ThrowException"":false,
                 ""PropertyMappings"":[{""SourceProperty"":""%PROPERTY_{PD.Description}%"",""TargetProperty"":""PD.ApprovalHistory""}]}}]}"));

            // Versions are 1 (one/10, no state), 2 (two/20, approved), 3 (three/30, still
            // approved) and 4 (four/40, back to draft); each modify also replaces the Plan file
            // content.
            var document = CreateDocument(vault, @"{""0"":""Plan"",""PD.Description"":""one"",""PD.Amount"":10}", "Plan.txt: v1");
            string Modify(string properties, string content) => vault.Run($@"{{""op"":""modify"",""type"":""OT.ProjectDocument"",""id"":{document},""properties"":{properties},""files"":[{{""title"":""Plan"",""content"":""{content}""}}]}}");
            Modify(@"{""PD.Description"":""two"",""PD.Amount"":20,""38"":""WF.Approval"",""39"":""WFS.Approved""}", "v2");
            Modify(@"{""PD.Description"":""three"",""PD.Amount"":30.0}", "v3");
            Modify(@"{""PD.Description"":""four"",""PD.Amount"":40,""39"":""WFS.Draft""}", "v4");
            var objVer = new MFilesAPI.ObjVer();
            objVer.SetIDs(152, document, -1);
            // Versions 2 and 3 match, so ApprovalHistory gets their descriptions, oldest first,
            // and ApprovedVersions reads 3 and 2; Quantity stays empty because no rollback was
            // requested.
            Assert.Equal(Nl("two\nthree"), vault.Text(objVer, "PD.ApprovalHistory"));
            Assert.Equal(Nl("3\n2\n"), vault.Text(objVer, "PD.ApprovedVersions"));
            Assert.Equal("", vault.Text(objVer, "PD.Quantity"));

            // The rollback copies from version 3, the latest approved version: its description,
            // its amount 30 into Quantity, its file, and a reference to it in ApprovedVersion. The
            // second rule then empties Rollback, and the save becomes version 5.
            Assert.Equal("modified: 152-" + document + " version 5" + System.Environment.NewLine, vault.Run($@"{{""op"":""modify"",""type"":""OT.ProjectDocument"",""id"":{document},""properties"":{{""PD.Rollback"":true}}}}"));
            Assert.Equal("three", vault.Text(objVer, "PD.Description"));
            Assert.Equal(30, vault.Value(objVer, "PD.Quantity").Value);
            Assert.Equal("Plan.txt: v3", Files(vault, 152, document));
            Assert.Equal(3, vault.Value(objVer, "PD.ApprovedVersion").GetValueAsLookup().Version);
            Assert.True(vault.Value(objVer, "PD.Rollback").IsNULL());

            // A new document has no approved version, so the rule fails with its ErrorText and the
            // create is blocked.
            Assert.StartsWith("blocked: No approved version.", vault.Run(@"{""op"":""create"",""type"":""OT.ProjectDocument"",""class"":""CL.ProjectDocument"",""properties"":{""0"":""Loose"",""PD.Rollback"":true}}"));
        }

        [Fact]
        public void CreateObjectCreatesNewObjectsCopiesAndBackgroundObjects()
        {
            // Sets property 100 to CL.Task from value list 1.
            const string taskClass = @"{""SetValueTo"":""100"",""ValueType"":""Constant"",""StaticValue"":{""TypedValue"":{""DataType"":""Lookup"",""ValueList"":""1"",""Value"":""CL.Task""}}}";
            const string pointToProject = @"{""SetValueTo"":""PD.Project"",""ValueType"":""PointToCurrentObject""}";
            // Fires only in a run where PD.Done changed and is now true.
            const string whenDone = @"""Condition"":[{""ConditionType"":""Changed Propertyvalues"",""PropertyValues"":[""PD.Done""]},{""ConditionType"":""Basic Conditions"",""BasicConditions"":{""Conditions"":[{""Property"":""PD.Done"",""Value"":true}]}}]";
            // Four Create Object rules: visit tasks per customer and country, a copy of a template
            // into PD.Plan, and two background creations once the project is done.
            var vault = new TestVault(TestVault.Rules(@"{""Class"":""CL.Project"",""Properties"":[
                {""DataType"":""Create Object"",""SetValueTo"":""PD.Tasks"",""KeepPreviousContent"":true,""CreateObject"":{""ObjectType"":""OT.Task"",
                 ""SeparateObjectForEachValueCombination"":true,""ValueCombinationsForSeparateObjects"":[
                    {""PropertyValuesFrom"":""PD.Customers"",""PropertyValueTo"":""PD.Customer""},{""PropertyValuesFrom"":""PD.Countries"",""PropertyValueTo"":""PD.Country""}],
                 ""CreateOnlyIfDoesNotExist"":true,""ConditionsForDuplicateDetection"":[" + pointToProject + @"],
                 ""OtherPropertyValues"":[" + taskClass + @",{""SetValueTo"":""0"",""Value"":""Visit for %PROPERTY_{PD.ProjectCode}%""}]}},
                {""DataType"":""Create Object"",""SetValueTo"":""PD.Plan"",""CreateObject"":{""CreateAsCopy"":true,""SourceObject"":""{7E1B2C3D-0150-4A5B-8C9D-0E1F2A3B4C5D}"",
                 ""PropertiesToBeRemoved"":[""PD.Description""],""AppendTextToFileNames"":"" - %PROPERTY_{PD.ProjectCode}%"",
                 ""CreateOnlyIfDoesNotExist"":true,""ConditionsForDuplicateDetection"":[" + pointToProject + @"]}},
                {""DataType"":""Create Object""," + whenDone + @",""CreateObject"":{""CreateAsCopy"":true,""CreateInBackground"":true,""SourceObject"":""%PROPERTY_{PD.Plan}%"",
                 ""PropertiesToBeRemoved"":[""PD.Project""],""AppendTextToFileNames"":"" (final)""}},
                {""DataType"":""Create Object""," + whenDone + @",""CreateObject"":{""ObjectType"":""OT.Task"",""CreateInBackground"":true,
                 ""OtherPropertyValues"":[" + taskClass + @"," + pointToProject + @",{""SetValueTo"":""0"",""Value"":""Close-out: %PROPERTY_0%""}]}}]}"));
            Assert.DoesNotContain("finding:", vault.Output.ToString());

            var project = vault.Create("OT.Project", "CL.Project", @"{""0"":""Apollo"",""PD.ProjectCode"":""APO"",""PD.Customers"":[1,2],""PD.Countries"":[""FI"",""SE""]}");
            // Renders each task in PD.Tasks (type 151) as title/customer/country, read from its
            // latest version.
            string Tasks() => string.Join(", ", vault.Value(project.ObjVer, "PD.Tasks").GetValueAsLookups().Select(l =>
            {
                var task = new MFilesAPI.ObjVer();
                task.SetIDs(151, l.Item, -1);
                return $"{vault.Text(task, "0")}/{vault.Text(task, "PD.Customer")}/{vault.Text(task, "PD.Country")}";
            }));
            // Customers 1,2 times countries FI,SE give four tasks, with the customer varying
            // fastest.
            Assert.Equal("Visit for APO/Acme/Finland, Visit for APO/Globex/Finland, Visit for APO/Acme/Sweden, Visit for APO/Globex/Sweden", Tasks());

            // The copy keeps the source's title, points at the project and lacks Description; each
            // file name gets - APO before its extension.
            var plan = vault.Value(project.ObjVer, "PD.Plan").GetValueAsLookup();
            var planVer = plan.ToObjVer();
            Assert.Equal("Plan template", vault.Text(planVer, "0"));
            Assert.Equal("Apollo", vault.Text(planVer, "PD.Project"));
            Assert.Equal("", vault.Text(planVer, "PD.Description"));
            Assert.Equal("", vault.Text(planVer, "37"));
            Assert.Equal("Plan - APO.txt: 1. Scope 2. Schedule, Budget - APO.csv: item;cost", Files(vault, 152, plan.Item));

            // Of the new combinations, only Initech/Finland is missing for this project, so only
            // it is created. The Sweden tasks stay because PD.Tasks keeps previous content, and
            // the plan copy is not made again.
            vault.Run($@"{{""op"":""modify"",""type"":""OT.Project"",""id"":{project.ObjVer.ID},""properties"":{{""PD.Customers"":[1,2,3],""PD.Countries"":[""FI""]}}}}");
            Assert.Equal("Visit for APO/Acme/Finland, Visit for APO/Globex/Finland, Visit for APO/Acme/Sweden, Visit for APO/Globex/Sweden, Visit for APO/Initech/Finland", Tasks());
            Assert.Equal(plan.Item, vault.Value(project.ObjVer, "PD.Plan").GetValueAsLookup().Item);

            // Done true queues both background rules, which run-tasks runs: a copy of the plan
            // without PD.Project whose file names gain (final), and a close-out task with ID 6,
            // after the five visit tasks.
            vault.Run($@"{{""op"":""modify"",""type"":""OT.Project"",""id"":{project.ObjVer.ID},""properties"":{{""PD.Done"":true}}}}");
            Assert.Equal("tasks run: 2" + System.Environment.NewLine, vault.Run(@"{""op"":""run-tasks""}"));
            var finalVer = new MFilesAPI.ObjVer();
            // The background copy is the next project document ID after the plan.
            finalVer.SetIDs(152, plan.Item + 1, -1);
            Assert.Equal("Plan - APO (final).txt: 1. Scope 2. Schedule, Budget - APO (final).csv: item;cost", Files(vault, 152, plan.Item + 1));
            Assert.Equal("", vault.Text(finalVer, "PD.Project"));
            var closeOut = new MFilesAPI.ObjVer();
            closeOut.SetIDs(151, 6, -1);
            Assert.Equal("Close-out: Apollo", vault.Text(closeOut, "0"));
            Assert.Equal("Apollo", vault.Text(closeOut, "PD.Project"));
            Assert.Equal("Task", vault.Text(closeOut, "100"));
        }
    }
}
