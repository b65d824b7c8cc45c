using System;
using System.Linq;
using MFiles.VAF.Configuration.Logging;
using Xunit;

namespace Tests
{
    /// <summary>Period Length, Count Date Or Time, Pick Substring, Remove Property, Set Static Values, Send Email, Convert Date and their validation. Rules and properties are written in JSON with single quotes.</summary>
    public class ValueCalculationTests
    {
        private static TestVault Vault(string cls, params string[] rules) =>
            new TestVault(TestVault.Rules($"{{'Class':'{cls}','Properties':[{string.Join(",", rules)}]}}"));

        private static string Period(string target, string unit, string modifier = "") =>
            $"{{'DataType':'Period Length','SetValueTo':'{target}','PeriodLength':{{'StartDate':'PD.Start','EndDate':'PD.End','Unit':'{unit}'{modifier}}}}}";

        private static string Step(string type, string amount, string change, string unit) =>
            $"{{'DataType':'{type}',{(type == "From Metadata" ? "'Property'" : "'FixedValue'")}:{amount},'IncreaseDecrease':'{change}','Unit':'{unit}'}}";

        private static string Static(string target, string value, bool keep) =>
            $"{{'DataType':'Set Static Values','SetValueTo':'{target}','StaticLookupValue':{{'KeepPreviousContent':{(keep ? "true" : "false")},'Value':{{'Mode':'Value','TypedValue':{value}}}}}}}";

        private static void Modify(TestVault vault, MFilesAPI.ObjectVersion obj, string properties) =>
            vault.Run($"{{'op':'modify','type':'OT.Document','id':{obj.ObjVer.ID},'properties':{properties}}}");

        [Fact]
        public void PeriodLengthInItsUnitPlusModifierAndClearedByAnEmptyDate()
        {
            var vault = Vault("CL.Contract", Period("PD.PeriodDays", "Day", ",'Modifier':1"), Period("PD.PeriodHours", "Hour"),
                Period("PD.PeriodSeconds", "Second"), Period("PD.PeriodOther", "Minute"), Period("PD.Rating", "Week"));
            var contract = vault.Create("OT.Document", "CL.Contract", "{'PD.Start':'2026-03-02 08:00','PD.End':'2026-03-04 14:00'}");

            Assert.Equal(3, vault.Value(contract.ObjVer, "PD.PeriodDays").Value);
            Assert.Equal(54.0, vault.Value(contract.ObjVer, "PD.PeriodHours").Value);
            Assert.Equal("194400", vault.Text(contract.ObjVer, "PD.PeriodSeconds"));
            Assert.Equal(3240, vault.Value(contract.ObjVer, "PD.PeriodOther").Value);
            Assert.Equal(2, vault.Value(contract.ObjVer, "PD.Rating").Value);

            Modify(vault, contract, "{'PD.Start':null}");
            Assert.True(vault.Value(contract.ObjVer, "PD.PeriodDays").IsNULL());
            Assert.Equal("", vault.Text(contract.ObjVer, "PD.PeriodSeconds"));
        }

        [Fact]
        public void BaseDateMovedByEachStepAndClearedByAnEmptyStepOrBase()
        {
            var vault = Vault("CL.Contract",
                $"{{'DataType':'Count Date Or Time','SetValueTo':'PD.Reminder','CountDate':{{'BaseDateOrTime':'PD.End','DatesAndTimes':[null,{Step("Fixed Value", "2", "Increase", "Year")},{Step("Fixed Value", "1", "Decrease", "Month")},{Step("From Metadata", "'PD.Days'", "Increase", "Business Days")},{Step("Fixed Value", "1", "Decrease", "Day")},{Step("Fixed Value", "9", "Set", "Hour")},{Step("Fixed Value", "15", "Increase", "Minute")},{Step("Fixed Value", "30", "Set", "Second")}]}}}}");
            var contract = vault.Create("OT.Document", "CL.Contract", "{'PD.End':'2026-03-12 20:00','PD.Days':3}");
            // 2028-03-12 less a month is Saturday 12 February; 3 business days: Wednesday 16th; less a day: Tuesday 15th.
            Assert.Equal(new DateTime(2028, 2, 15, 9, 15, 30), vault.Value(contract.ObjVer, "PD.Reminder").Value);

            Modify(vault, contract, "{'PD.Days':null}");
            Assert.True(vault.Value(contract.ObjVer, "PD.Reminder").IsNULL());
            Modify(vault, contract, "{'PD.Days':1}");
            Assert.Equal(new DateTime(2028, 2, 13, 9, 15, 30), vault.Value(contract.ObjVer, "PD.Reminder").Value);
            Modify(vault, contract, "{'PD.End':null}");
            Assert.True(vault.Value(contract.ObjVer, "PD.Reminder").IsNULL());
        }

        [Fact]
        public void PiecesPickedInOrderWithRemovalAndNoMatchRefusedOrLogged()
        {
            string Pick(string inError) =>
                $@"{{'DataType':'Pick Substring','PickSubstring':{{'PickSubstringsFrom':'%PROPERTY_{{PD.Reference}}%','RemoveSubstringFromMainString':true,'InErrorCase':'{inError}','ErrorMessageForUser':'Bad reference.','SubStrings':[
                    {{'SaveSubStringTo':'PD.ReferencePrefix','ConditionType':'Pick text until RegExp','RegExp':'-'}},
                    {{'SaveSubStringTo':'PD.ReferenceYear','ConditionType':'Pick first founded RegExp','RegExp':'-(?<value>\\d{{4}})-','PickOnlySubexpression':true}},
                    {{'SaveSubStringTo':'PD.ReferenceNumber','ConditionType':'Pick first founded RegExp','RegExp':'\\d+'}}]}}}}";
            var vault = Vault("CL.Request", Pick("Show error for user"));
            var request = vault.Create("OT.Document", "CL.Request", "{'PD.Reference':'REQ-2026-0042'}");
            Assert.Equal("REQ", vault.Text(request.ObjVer, "PD.ReferencePrefix"));
            Assert.Equal(2026, vault.Value(request.ObjVer, "PD.ReferenceYear").Value);
            Assert.Equal("0042", vault.Text(request.ObjVer, "PD.ReferenceNumber"));
            Assert.Equal("blocked: Bad reference.", vault.Run("{'op':'create','type':'OT.Document','class':'CL.Request','properties':{'PD.Reference':'REQ 42'}}").Trim());

            vault = Vault("CL.Request", Pick("Write error to log"));
            request = vault.Create("OT.Document", "CL.Request", "{'PD.Reference':'REQ-42'}");
            Assert.Equal("REQ", vault.Text(request.ObjVer, "PD.ReferencePrefix"));
            Assert.Equal("", vault.Text(request.ObjVer, "PD.ReferenceNumber"));
            Assert.Contains(LogManager.Lines, l => l.Contains("Substrings cannot be created from following string") && l.Contains("There is no matches"));
        }

        [Fact]
        public void PropertyRemovedWhenPresent()
        {
            var vault = Vault("CL.Request", "{'DataType':'Remove Property','SetValueTo':'PD.DraftNote'}");
            var withNote = vault.Create("OT.Document", "CL.Request", "{'PD.Reference':'A','PD.DraftNote':'call back'}");
            var without = vault.Create("OT.Document", "CL.Request", "{'PD.Reference':'B'}");

            int[] Properties(MFilesAPI.ObjVer objVer) =>
                vault.Vault.ObjectPropertyOperations.GetProperties(objVer).Select(p => p.PropertyDef).OrderBy(id => id).ToArray();
            Assert.DoesNotContain(1113, Properties(withNote.ObjVer));
        }

        [Fact]
        public void FixedValuesAddedAppendedOrOverwrittenAfterClearingUnlessKept()
        {
            var vault = Vault("CL.Request",
                Static("PD.Countries", "{'DataType':'MultiSelectLookup','ValueList':'VL.Country','Value':['SE']}", true),
                Static("PD.Customers", "{'DataType':'MultiSelectLookup','ValueList':'OT.Customer','Value':[3]}", false),
                Static("PD.Log", "{'DataType':'MultiLineText','Value':'checked'}", true),
                Static("PD.Notes", "{'DataType':'MultiLineText','Value':'checked'}", false),
                Static("PD.Priority", "{'DataType':'Integer','Value':3}", true));
            var request = vault.Create("OT.Document", "CL.Request",
                "{'PD.Reference':'A','PD.Countries':['FI'],'PD.Customers':[1,2],'PD.Log':'old','PD.Notes':'old','PD.Priority':1}");

            Assert.Equal("Finland; Sweden", vault.Text(request.ObjVer, "PD.Countries"));
            Assert.Equal("Initech", vault.Text(request.ObjVer, "PD.Customers"));
            Assert.Equal("old" + Environment.NewLine + "checked", vault.Text(request.ObjVer, "PD.Log"));
            Assert.Equal("checked", vault.Text(request.ObjVer, "PD.Notes"));
            Assert.Equal(3, vault.Value(request.ObjVer, "PD.Priority").Value);
        }

        [Fact]
        public void MailSentOnlyWhenAllowedAndStatusSet()
        {
            string Mail(string allowed, string to) =>
                $"{{'DataType':'Send Email','SetValueTo':'PD.EmailSent','Email':{{'AllowEmailSending':{allowed},'To':'{to}','Subject':'About %PROPERTY_{{PD.Reference}}%','Body':'Dear %PROPERTY_{{PD.Customer}}%'}}}}";
            var vault = new TestVault(TestVault.Rules(
                $"{{'CustomGroup':true,'GroupConditions':{{'Conditions':[{{'Property':'PD.Reference','Value':'sent'}}]}},'Properties':[{Mail("true", "%PROPERTY_{PD.Customer}.PROPERTY_{PD.Email}%;x@example.com;")}]}}",
                $"{{'CustomGroup':true,'GroupConditions':{{'Conditions':[{{'Property':'PD.Reference','Value':'nobody'}}]}},'Properties':[{Mail("true", "")}]}}",
                $"{{'CustomGroup':true,'GroupConditions':{{'Conditions':[{{'Property':'PD.Reference','Value':'forbidden'}}]}},'Properties':[{Mail("false", "y@example.com")}]}}",
                "{'CustomGroup':true,'GroupConditions':{'Conditions':[{'Property':'PD.Reference','Value':'no section'}]},'Properties':[{'DataType':'Send Email','SetValueTo':'PD.EmailSent'}]}"));

            var sent = vault.Create("OT.Document", "CL.Request", "{'PD.Reference':'sent','PD.Customer':1}");
            var nobody = vault.Create("OT.Document", "CL.Request", "{'PD.Reference':'nobody'}");
            var forbidden = vault.Create("OT.Document", "CL.Request", "{'PD.Reference':'forbidden'}");

            Assert.Equal("mail to billing@acme.example;x@example.com: About sent: Dear Acme", vault.Run("{'op':'outbox'}").Trim());
            Assert.Equal(true, vault.Value(sent.ObjVer, "PD.EmailSent").Value);
            Assert.Equal(false, vault.Value(nobody.ObjVer, "PD.EmailSent").Value);
            Assert.True(vault.Value(forbidden.ObjVer, "PD.EmailSent").IsNULL());
            Assert.Equal(false, vault.Value(vault.Create("OT.Document", "CL.Request", "{'PD.Reference':'no section'}").ObjVer, "PD.EmailSent").Value);
        }

        [Fact]
        public void TextAndDateConvertedBothWays()
        {
            string Convert(string type, string from, string to, string format, string extra = "") =>
                $"{{'DataType':'Convert Date','SetValueTo':'{to}','DateConversion':{{'ConversionType':'{type}','ValueFrom':'{from}','StringFormat':'{format}'{extra}}}}}";
            var vault = Vault("CL.Contract",
                Convert("String to Date", "PD.SignedText", "PD.Signed", "d.M.yyyy HH:mm", ",'SetTimezone':true,'TextTimezone':'Europe/Helsinki'"),
                Convert("String to Date", "PD.DateText", "PD.InvoiceDate", "MMMM d, yyyy", ",'Language':'en-US'"),
                Convert("Date to String", "PD.Start", "PD.StartText", "dddd d.M.yyyy HH:mm", ",'Language':'en-US','SetTimezone':true,'TextTimezone':'Europe/Helsinki'"),
                Convert("String to Date", "PD.Start", "PD.End", "d.M.yyyy"));
            var contract = vault.Create("OT.Document", "CL.Contract",
                "{'PD.SignedText':'28.6.2026 14:30','PD.DateText':'December 1, 2026','PD.Start':'2026-03-02 08:00','PD.End':'2026-01-01 00:00'}");

            Assert.Equal(new DateTime(2026, 6, 28, 11, 30, 0), vault.Value(contract.ObjVer, "PD.Signed").Value);
            Assert.Equal(new DateTime(2026, 12, 1), vault.Value(contract.ObjVer, "PD.InvoiceDate").Value);
            Assert.Equal("Monday 2.3.2026 10:00", vault.Text(contract.ObjVer, "PD.StartText"));
            Assert.Equal(new DateTime(2026, 1, 1), vault.Value(contract.ObjVer, "PD.End").Value);
            Assert.Contains(LogManager.Lines, l => l.Contains("Value can only be read from text or multiline text type properties"));

            Modify(vault, contract, "{'PD.SignedText':'tomorrow'}");
            Assert.True(vault.Value(contract.ObjVer, "PD.Signed").IsNULL());
        }

        [Fact]
        public void Rules_ValidatedThroughConfigurationValidation()
        {
            var vault = Vault("CL.Request",
                "{'DataType':'Period Length','SetValueTo':'PD.PeriodDays','PeriodLength':{'StartDate':'PD.Reference','EndDate':'PD.End'}}",
                "{'DataType':'Count Date Or Time','SetValueTo':'PD.Reference','CountDate':{'BaseDateOrTime':'PD.Start','DatesAndTimes':[{'DataType':'From Metadata','Property':'PD.Reference','Unit':'Day'}]}}",
                "{'DataType':'Remove Property','SetValueTo':'PD.Customer'}",
                "{'DataType':'Remove Property'}",
                "{'DataType':'Send Email'}",
                "{'DataType':'Set Static Values','SetValueTo':'PD.Priority'}",
                "{'DataType':'Convert Date','SetValueTo':'PD.StartText','DateConversion':{'ConversionType':'Date to String','ValueFrom':'PD.Start','StringFormat':'d','Language':'xx-nowhere'}}");

            var findings = vault.Run("{'op':'validate'}").Trim().Split('\n').Select(l => l.Trim()).ToList();
            Assert.Equal(new[]
            {
                "finding: Error: Request.Period in days: Period Length.Period Length.Start Date: Start Date needs to be date/time type property.",
                "finding: Error: Request.Reference: Count Time.Property for Value: Property for value needs to be either date or time type property.",
                "finding: Error: Request.Reference: Count Time.AddeDateOrTime.Property: Selected Property should be integer type.",
                "finding: Error: Request.Customer: Remove.Property for Value: Property cannot be removed from the class Request because it is part of the class's structure. Please limit class out with extra conditions.",
                "finding: Error: Request.Remove.Property for Value: Value cannot be empty.",
                "finding: Error: Request.Send Email.Cloud: The setting \"Allow e-mail sending\" needs to be set to true (by a system admin)",
                "finding: Error: Request.Send Email.email.To: Receiver for email cannot be empty.",
                "finding: Warning: Request.Send Email.email.Subject: Email does not have subject.",
                "finding: Warning: Request.Send Email.email.Body: Email does not have body.",
                "finding: Error: Request.Priority: Set Static Value.StaticLookupValue: Fill values for StaticLookupValue.",
                "finding: Error: Request.Start as text: Convert Date.Language: Provided Language is not a valid language option.",
            }, findings);
        }
    }
}
