/*
 * Tests validating and saving the property calculator's configuration. The first test builds a
 * vault from two class rule sets and checks the order and wording of the validation findings. The
 * second saves a full configuration through the application and checks several results: the
 * preview and queue messages, the names the stored configuration gives its groups, rules and
 * transitions, the deactivation of the automatic update rules, and the configuration history file.
 * It then saves again while another user has the history object checked out. HistoryFile reads the
 * history object's file for both history checks.
 */
using System.Linq;
using System.Text;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;
using PropertyCalculator;
using Xunit;

namespace Tests
{
    public class AdministrationTests
    {
        [Fact]
        public void GivesEachGroupsFindingsByNameThenTheFrameworks()
        {
            // Invoice mixes several faults: a kept-previous-content calculation whose condition
            // names no property values, a property of unknown data type, a create-only-if-missing
            // rule and an error case with no actions or message. Memo sets a value to a target
            // that does not resolve.
            var vault = new TestVault(TestVault.Rules(
                @"{""Class"":""CL.Invoice"",""EventHandlerForPropertyCalculation"":""BeforeCheckInChanges"",""ErrorCases"":[{""ErrorName"":""Large""}],
                   ""Properties"":[{""DataType"":""Calculate Expression"",""SetValueTo"":""PD.DueDate"",""Expression"":""x"",""KeepPreviousContent"":true,""Condition"":[{""ConditionType"":""Changed Propertyvalues""}]},{""DataType"":""Unknown""},
                     {""DataType"":""Create Object"",""CreateObject"":{""ObjectType"":""OT.Task"",""CreateOnlyIfDoesNotExist"":true,""ValueCombinationsForSeparateObjects"":[{""PropertyValuesFrom"":""PD.Customers"",""PropertyValueTo"":""PD.Customer""}]}}]}",
                @"{""Class"":""CL.Memo"",""Properties"":[{""DataType"":""Calculate Expression"",""SetValueTo"":""99999"",""KeepPreviousContent"":true}]}"));

            var findings = vault.Host.Application.ValidateConfiguration().ToList();
            // Invoice's findings come first, then Memo's, then the framework's own finding, which
            // points at Memo's rule by position as Classes[1].Properties[0]. The Unknown data type
            // entry adds no finding of its own.
            Assert.Equal(new[]
            {
                "Warning: BCIC: Invoice.Due date: Calculation.KeepPreviousContent",
                "MissingData: BCIC: Invoice.Due date: Calculation.conditions.Changed PropValue: .PropertyValues",
                "Error: BCIC: Invoice.Create Object: Tasks.Create Object",
                "ConfigurationFault: BCIC: Invoice.Large.Block Delete, Block Destroy, Block Modification & Block CheckOut",
                "ConfigurationFault: BCIC: Invoice.Large.Error Message",
                "Error: Memo.",
                "Error: Classes[1].Properties[0].SetValueTo"
            }, findings.Select(f => $"{f.Type}: {f.Reference}"));
            // Findings are indexed in the order above, so index 2 is the Create Object error and
            // index 5 is Memo's.
            Assert.StartsWith("Create Only If Does Not Exist is set to true", findings[2].Description);
            Assert.Equal("Custom validation failed for Memo", findings[5].Description);
            // A faulty configuration does not stop object creation: an invoice with a customer is
            // still created and gets ID 1.
            Assert.Equal(1, vault.Create("OT.Invoice", "CL.Invoice", @"{""PD.Customer"":1}").ObjVer.ID);
        }

        /// <summary>
        /// GUID that the saved configuration names as its history object; HistoryFile and the
        /// second save both find the object through it.
        /// </summary>
        private const string History = "{5C0A1F2E-7B3D-4E8A-9C6B-1D2E3F4A5B6C}";

        [Fact]
        public void StoresTheRenamedConfigurationRunsOneOffRulesAndWritesTheHistory()
        {
            var vault = new TestVault("{}");
            var configuration = $@"{{""Settings"":{{""ConfHistory"":{{""Activated"":true,""ObjGUID"":""{History}""}}}},
              ""Classes"":[
                {{""Class"":""CL.Invoice"",""Description"":""totals"",""Properties"":[{{""DataType"":""Calculate Expression"",""SetValueTo"":""PD.Total"",""Expression"":""1"",
                   ""Condition"":[{{""ConditionType"":""Changed Propertyvalues"",""PropertyValues"":[""PD.Amount""]}}]}},
                  {{""DataType"":""Create Object"",""CreateObject"":{{""CreateAsCopy"":true,""SourceObject"":""%PROPERTY_{{9A8B7C6D-1001-4E5F-A1B2-C3D4E5F60001}}%""}}}}],
                  ""ErrorCases"":[{{""ErrorName"":""E"",""Condition"":[{{""ConditionType"":""Advanced Conditions"",""AdvancedConditions"":""1 > 0""}}]}}],
                  ""ObjectsToUpdate"":[{{""RelatedObject"":{{""ReferenceType"":""Direct"",""ReferenceProperty"":""PD.Customer"",""ObjType"":""OT.Customer"",""Class"":""CL.Customer""}}}}]}},
                {{""CustomGroup"":true,""EventHandlerForPropertyCalculation"":""BeforeCheckInChanges""}},
                {{""CustomGroup"":true,""GroupConditions"":{{""Conditions"":[]}}}}],
              ""BgOperations"":{{""AutomaticObjectUpdates"":[{{""Name"":""Preview"",""Activated"":true,""PreviewOnly"":true,""ObjectType"":""OT.Customer""}},
                  {{""Name"":""Once"",""Activated"":true,""ObjectType"":""OT.Customer"",""Conditions"":{{""Conditions"":[{{""Property"":""PD.Country"",""Value"":""FI""}}]}}}}],
                ""StateTransitions"":{{""Workflows"":[{{""Workflow"":""WF.Approval"",""ObjectTypes"":[""OT.Invoice""],""AutomaticStateTransitions"":[
                  {{""FromState"":""WFS.Draft"",""ToState"":""WFS.Approved""}},
                  {{""FromState"":""WFS.Approved"",""ChangeWorkflow"":true,""ToAnotherWorkflow"":{{""Workflow"":""WF.Archive"",""ToState"":""WFS.Archived""}}}}]}}]}}}}}}";
            // Collects the messages the save sends back to the client, which are checked right
            // after.
            var client = new ClientOperations();
            vault.Host.Application.SaveConfiguration(new ConfigurationRequestContext(vault.Vault, 1), configuration, client);

            // The preview rule only counts the customers it would update (3 in total), while the
            // Once rule queues the one customer matching Country FI.
            Assert.Equal(new[] { "You previewed object update rule Preview. There would be in total 3 objects to update.", "1 objects added to update queue." }, client.Messages);
            Assert.Equal("queue: 101,1", vault.Run(@"{""op"":""queue""}").Trim());
            // A fresh application loads the configuration from the vault, so the asserts see what
            // was stored rather than what was passed in.
            var stored = new VaultApplication();
            stored.LoadIntoVault(vault.Vault);
            var conf = stored.Configuration;
            // Group names are derived on save. The custom group holding only an event handler
            // becomes the common-rules group and comes first, the class group takes its
            // description in brackets, and the group with empty conditions is named Custom.
            Assert.Equal(new[] { "BCIC: Common Rules", "Invoice (totals)", "Custom" }, conf.Classes.Select(c => c.Name));
            var invoices = conf.Classes[1];
            Assert.Equal("Total: Calculation", invoices.Properties[0].Name);
            Assert.Equal("Create Object: Copy of {Customer}", invoices.Properties[1].Name);
            Assert.Equal("Changed PropValue: Amount", invoices.Properties[0].Condition[0].Name);
            Assert.Equal("Advanced: 1 > 0", invoices.ErrorCases[0].Condition[0].Name);
            Assert.Equal("Customer, Customer, Customer", invoices.ObjectsToUpdate[0].Name);
            // A transition into another workflow is named by the target workflow's state, so the
            // second reads Approved -> Archived.
            Assert.Equal(new[] { "Draft -> Approved", "Approved -> Archived" }, conf.BgOperations.StateTransitions.Workflows[0].AutomaticStateTransitions.Select(s => s.Name));
            // Automatic update rules run during the save and are stored deactivated afterwards, so
            // they do not run again on the next save.
            Assert.All(conf.BgOperations.AutomaticObjectUpdates, r => Assert.False(r.Activated));
            var written = HistoryFile(vault.Vault, out var version);
            // The history file must hold exactly the stored configuration, serialized with the
            // same converter.
            Assert.Equal(new NewtonsoftJsonConvert().Serialize(conf), written);

            // User 2 checks the history object out, so the next save by user 1 finds it held by
            // someone else.
            vault.Vault.AsUser(2).ObjectOperations.CheckOut(vault.Vault.ObjectOperations.GetObjIDByGUID(History));
            vault.Host.Application.SaveConfiguration(new ConfigurationRequestContext(vault.Vault, 1), "{\"Settings\":{\"ConfHistory\":{\"Activated\":true,\"ObjGUID\":\"" + History + "\"}}}", client);
            // The content stays that of the first save even though the second configuration
            // differs, while the latest version number is one higher than before.
            Assert.Equal(written, HistoryFile(vault.Vault, out var after));
            Assert.Equal(version + 1, after);
            Assert.Contains(LogManager.Lines, l => l.Contains("(Configuration history) is already checked out"));
            Assert.Contains(LogManager.Lines, l => l.Contains("configurations changed by Alice (1)"));
        }

        /// <summary>
        /// Reads the latest version of the history object. Single throws unless that version has
        /// exactly one file, whose bytes are decoded as UTF-8.
        /// </summary>
        private static string HistoryFile(Vault vault, out int version)
        {
            var info = vault.ObjectOperations.GetLatestObjectVersionAndProperties(vault.ObjectOperations.GetObjIDByGUID(History), true);
            version = info.ObjVer.Version;
            return Encoding.UTF8.GetString(vault.ObjectFileOperations.DownloadFile(info.Files.Cast<ObjectFile>().Single()));
        }
    }
}
