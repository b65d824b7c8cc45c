/*
 * Drives background updating through TestVault: related objects updated at once or queued after an
 * invoice, customer or project changes, recurring rules that queue what they find, the capped
 * update queue, and automatic workflow transitions. Each test sends JSON operations through Run
 * and asserts on the text that comes back. Pending tasks take effect only on run-tasks, and queued
 * objects only on run-recurring.
 */
using Xunit;

namespace Tests
{
    public class BackgroundTests
    {
        /// <summary>
        /// Invoice rule that copies the referenced customer's country into PD.Country, so an
        /// invoice shows which country it last saw.
        /// </summary>
        private const string Country = @"{""DataType"":""Calculate Expression"",""SetValueTo"":""PD.Country"",""Expression"":""%PROPERTY_{PD.Customer}.PROPERTY_{PD.Country}%""}";
        /// <summary>
        /// Customer rule that adds one to PD.Rating on every calculation, so the rating counts how
        /// often the customer was updated.
        /// </summary>
        private const string Counter = @"{""DataType"":""Calculate Expression"",""SetValueTo"":""PD.Rating"",""Expression"":""%PROPERTY_{PD.Rating}% + 1""}";
        /// <summary>
        /// Unclosed fragment pointing from a customer to the invoices that reference it through
        /// PD.Customer; callers add any condition and then close the RelatedObject, the entry and
        /// the array.
        /// </summary>
        private const string Indirect = @"""ObjectsToUpdate"":[{""RelatedObject"":{""ReferenceProperty"":""PD.Customer"",""ObjType"":""OT.Invoice"",""Class"":""CL.Invoice""";

        private static string Conf(string settings, string groups, string bgOperations = "{}") =>
            $@"{{""Settings"":{{""RelobjSettings"":{{{settings}}}}},""Classes"":[{groups}],""BgOperations"":{bgOperations}}}";

        private static string Op(string op, string type = "OT.Invoice", int id = 0, string properties = "{}") =>
            $@"{{""op"":""{op}"",""type"":""{type}"",""id"":{id},""properties"":{properties}}}";

        /// <summary>
        /// Puts the invoice in WF.Approval (property 38) at the given state (property 39); more is
        /// appended raw and must begin with a comma.
        /// </summary>
        private static void Invoice(TestVault v, int customer, int amount, string state = "WFS.Draft", string more = "") =>
            v.Create("OT.Invoice", "CL.Invoice", $@"{{""PD.Customer"":{customer},""PD.Amount"":{amount},""38"":""WF.Approval"",""39"":""{state}""{more}}}");

        [Fact]
        public void RelatedObjectsAreUpdatedAtOnceOrQueued()
        {
            var v = new TestVault(Conf(@"""DisableImmediateUpdateIfModifiedIn"":1",
                $@"{{""Class"":""CL.Invoice"",""Properties"":[{Country}],""ObjectsToUpdate"":[{{""Condition"":[{{""ConditionType"":""Changed Propertyvalues"",""PropertyValues"":[""PD.Customer""]}}],
                    ""RelatedObject"":{{""ReferenceType"":""Direct"",""ReferenceProperty"":""PD.Customer"",""UpdateDeletedLookups"":true}},""UpdateImmediately"":true}}]}},
                  {{""Class"":""CL.Customer"",""Properties"":[{Counter}],{Indirect},
                    ""Condition"":[{{""ConditionType"":""Comparing to Main Object"",""FromRelatedObject"":""'%PROPERTY_{{PD.Country}}%'"",""ComparingOptions"":""<>"",""FromMainObject"":""'%PROPERTY_{{PD.Country}}%'""}}]}}}}]}},
                  {{""Class"":""CL.Project"",""ObjectsToUpdate"":[{{""RelatedObject"":{{""ReferenceType"":""Direct"",""ReferenceProperty"":""PD.Customers"",""UpdateDeletedLookups"":true}},""UpdateImmediately"":true}}]}}"));

            Invoice(v, 1, 50);
            v.Run(Op("modify", id: 1, properties: @"{""PD.Customer"":2}"));
            // Creating invoice 1 queued customer 1. Moving it to customer 2 queues customer 2 and,
            // through UpdateDeletedLookups, customer 1 again, which makes three tasks. Starting
            // ratings 5 and 3 become 7 and 4.
            Assert.Contains("tasks run: 3", v.Run(@"{""op"":""run-tasks""}"));
            Assert.Contains("Rating = 7", v.Run(Op("show", "OT.Customer", 1)));
            Assert.Contains("Rating = 4", v.Run(Op("show", "OT.Customer", 2)));

            // Customer 2 now has Norway while invoice 1 still holds Sweden, so the compare
            // condition holds and invoice 1 (type 102) is queued; run-recurring then updates it
            // and empties the queue.
            v.Run(Op("modify", "OT.Customer", 2, @"{""PD.Country"":""NO""}"));
            Assert.Contains("queue: 102,1" + System.Environment.NewLine, v.Run(@"{""op"":""queue""}"));
            v.Run(@"{""op"":""run-recurring""}");
            Assert.Contains("Country = Norway", v.Run(Op("show", id: 1)));
            Assert.Contains("queue: " + System.Environment.NewLine, v.Run(@"{""op"":""queue""}"));

            v.Create("OT.Project", "CL.Project", @"{""PD.ProjectCode"":""APO"",""PD.Customers"":[1,2]}");
            v.Run(@"{""op"":""run-tasks""}");
            // After the first run-tasks, swapping customers 1,2 for 2,3 runs tasks for the removed
            // customer 1 and for the listed 2 and 3, because this update has no condition.
            v.Run(Op("modify", "OT.Project", 1, @"{""PD.Customers"":[2,3]}"));
            Assert.Contains("tasks run: 3", v.Run(@"{""op"":""run-tasks""}"));
        }

        [Fact]
        public void RecentlyModifiedRelatedObjectIsQueuedInstead()
        {
            var v = new TestVault(Conf("", $@"{{""Class"":""CL.Invoice"",""ObjectsToUpdate"":[{{""RelatedObject"":{{""ReferenceType"":""Direct"",""ReferenceProperty"":""PD.Customer""}},""UpdateImmediately"":true}}]}}"));
            Invoice(v, 1, 50);
            v.Run(@"{""op"":""run-tasks""}");
            // No DisableImmediateUpdateIfModifiedIn is configured here; customer 1 stays at
            // version 1 and is queued instead.
            Assert.Contains("101-1 version 1", v.Run(Op("show", "OT.Customer", 1)));
            Assert.Contains("queue: 101,1", v.Run(@"{""op"":""queue""}"));
        }

        [Fact]
        public void RecurringRulesQueueWhatTheyFindAndFilter()
        {
            var v = new TestVault(Conf("", "", @"{""AutomaticObjectUpdates"":[
                {""Activated"":true,""RecurringUpdate"":true,""ObjectType"":""OT.Invoice"",""Conditions"":{""Conditions"":[{""Property"":""PD.Amount"",""Operator"":"">"",""Value"":100}]},
                 ""FilteringConditions"":[{""ConditionType"":""Basic Conditions"",""BasicConditions"":{""Conditions"":[{""Property"":""PD.Customer"",""Value"":3}]}}],
                 ""Vaults"":[{""VaultGuid"":""{D3F1A2B4-0001-4C5D-8E9F-0A1B2C3D4E5F}""}]},
                {""Activated"":true,""RecurringUpdate"":true,""ObjectType"":""OT.Customer"",""Vaults"":[{""VaultGuid"":""{00000000-0000-0000-0000-000000000000}""}]},
                {""Activated"":false,""RecurringUpdate"":true,""ObjectType"":""OT.Customer""}]}"));
            // Amounts over 100 pick invoices 1, 3 and 4; the customer-3 filter then drops invoice
            // 3, and invoice 4 is checked out.
            Invoice(v, 3, 500); Invoice(v, 3, 20); Invoice(v, 1, 700); Invoice(v, 3, 900);
            v.Run(Op("checkout", id: 4));

            v.Run(@"{""op"":""run-recurring""}");
            // Invoice 1 gets version 2, checked-out invoice 4 stays queued, and invoices 2 and 3
            // remain at version 1.
            Assert.Contains("queue: 102,4" + System.Environment.NewLine, v.Run(@"{""op"":""queue""}"));
            Assert.Contains("102-1 version 2", v.Run(Op("show", id: 1)));
            Assert.Contains("102-2 version 1", v.Run(Op("show", id: 2)));
            Assert.Contains("102-3 version 1", v.Run(Op("show", id: 3)));
            Assert.Contains("101-1 version 1", v.Run(Op("show", "OT.Customer", 1)));
        }

        [Fact]
        public void QueueIsSavedSkippedKeptOrDroppedAtMostMaxARun()
        {
            var v = new TestVault(Conf(@"""MaxNumberOfObjectsToUpdate"":3", $@"{{""Class"":""CL.Invoice"",""Properties"":[{Country}]}},{{""Class"":""CL.Customer"",{Indirect}}}}}]}}"));
            for (int i = 0; i < 4; i++) Invoice(v, 3, 10);
            // Customer 3's change queues invoices 1 to 4; invoice 2 is then checked out and
            // invoice 3 destroyed.
            v.Run(Op("modify", "OT.Customer", 3, @"{""PD.Country"":""FI""}"));
            v.Run(Op("checkout", id: 2));
            v.Run(Op("destroy", id: 3));
            // The pause puts at least 1.2 seconds between queuing invoice 4 and the modify that
            // makes its version 2.
            System.Threading.Thread.Sleep(1200);
            v.Run(Op("modify", id: 4, properties: @"{""PD.Amount"":20}"));

            v.Run(@"{""op"":""run-recurring""}");
            // With MaxNumberOfObjectsToUpdate at 3, the first run saves invoice 1, keeps
            // checked-out invoice 2 and drops destroyed invoice 3; invoice 4 waits for the next
            // run.
            Assert.Contains("queue: 102,2, 102,4" + System.Environment.NewLine, v.Run(@"{""op"":""queue""}"));
            Assert.Contains("102-1 version 2", v.Run(Op("show", id: 1)));
            Assert.Contains("Country = Finland", v.Run(Op("show", id: 1)));
            v.Run(@"{""op"":""run-recurring""}");
            // The second run removes invoice 4 from the queue without making a further version,
            // leaving only invoice 2.
            Assert.Contains("queue: 102,2" + System.Environment.NewLine, v.Run(@"{""op"":""queue""}"));
            Assert.Contains("102-4 version 2", v.Run(Op("show", id: 4)));
        }

        [Fact]
        public void StateTransitionsMoveMatchingObjects()
        {
            var v = new TestVault(Conf("", "", @"{""StateTransitions"":{""Activated"":true,""Workflows"":[{""Workflow"":""WF.Approval"",""ObjectTypes"":[""OT.Invoice""],""AutomaticStateTransitions"":[
                {""FromState"":""WFS.Draft"",""ToState"":""WFS.Approved"",""Conditions"":{""Conditions"":[{""Property"":""PD.Amount"",""Operator"":"">"",""Value"":100}]}},
                {""FromState"":""WFS.Approved"",""ChangeWorkflow"":true,""ToAnotherWorkflow"":{""Workflow"":""WF.Archive"",""ToState"":""WFS.Archived""},
                 ""Conditions"":{""Conditions"":[{""Property"":""PD.Description"",""Value"":""archive""}]}}]}]}}"));
            // Invoice 1 (500) goes from Draft to Approved, 2 (20) fails the amount, 3 (900) is
            // checked out, and 4 starts approved with the archive description, so it changes
            // workflow.
            Invoice(v, 1, 500); Invoice(v, 1, 20); Invoice(v, 1, 900); Invoice(v, 1, 10, "WFS.Approved", @",""PD.Description"":""archive""");
            v.Run(Op("checkout", id: 3));

            v.Run(@"{""op"":""run-recurring""}");
            Assert.Contains("State = Approved", v.Run(Op("show", id: 1)));
            Assert.Contains("State = Draft", v.Run(Op("show", id: 2)));
            Assert.Contains("State = Draft", v.Run(Op("show", id: 3)));
            var archived = v.Run(Op("show", id: 4));
            Assert.Contains("Workflow = Archiving", archived);
            Assert.Contains("State = Archived", archived);
        }
    }
}
