/*
 * Sends a custom notification e-mail whose receivers, subject and body are filled from the
 * object's placeholders. It can also record the outcome in a boolean property. Validate requires
 * the setting that allows sending, and it checks the e-mail fields configured on the calculated
 * property. Calculate uses the separate email config given at construction. When SetValueTo is
 * set, it becomes true after a send that does not throw, and false when the receiver is empty or
 * sending throws.
 */
using MFilesAPI;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PropertyCalculator
{
    public class SendEmail : Calculation
    {
        private readonly SendEmailCalculationConfig email;
        private const string SendEmailNotAllowedError =
            "The setting \"Allow e-mail sending\" needs to be set to true (by a system admin)";

        public SendEmail(CommonCalculationSettings calculationSettings, SendEmailCalculationConfig email)
            : base(calculationSettings)
        {
            this.email = email;
        }

        public override IEnumerable<ValidationFinding> Validate()
        {
            // A null config counts as not allowed, as does a false or null setting.
            if (email?.AllowEmailSending != true)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "Cloud", SendEmailNotAllowedError);
            }

            // A non-boolean status property is an error, and the e-mail checks in the else branch
            // are then skipped. Those checks run only when the status property is boolean or
            // unset.
            if (CalculatedProperty.SetValueTo != null && this.PropertyDefCache.GetPropertyDef(this.CalculatedProperty.SetValueTo).DataType != MFDataType.MFDatatypeBoolean)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", $"Property for Value have to be boolean or empty.");
            }
            else
            {
                // A missing receiver is an error; a missing subject or body only gives a warning.
                if (this.CalculatedProperty.Email == null || this.CalculatedProperty.Email.To == null || this.CalculatedProperty.Email.To == "")
                    yield return new ValidationFinding(ValidationFindingType.Error, "email.To", "Receiver for email cannot be empty.");

                if (CalculatedProperty.Email == null || CalculatedProperty.Email.Subject == null || CalculatedProperty.Email.Subject == "")
                    yield return new ValidationFinding(ValidationFindingType.Warning, "email.Subject", "Email does not have subject.");

                if (CalculatedProperty.Email == null || CalculatedProperty.Email.Body == null || CalculatedProperty.Email.Body == "")
                    yield return new ValidationFinding(ValidationFindingType.Warning, "email.Body", "Email does not have body.");
            }
        }

        public override void Calculate(ObjVerEx obj)
        {
            // Sending must be explicitly allowed; otherwise nothing is sent and the status
            // property is left unchanged. A missing Email section is handled below.
            if (email?.AllowEmailSending == false)
            {
                Logger.Error($"{SendEmailNotAllowedError}");
                return;
            }
            // A missing object or config, or an empty To field, stops sending and marks the status
            // false when a status property is configured.
            if (obj == null || email == null || email.To == null || email.To == "")
            {
                if (SetValueTo != null)
                {
                    obj.SetProperty(SetValueTo, MFDataType.MFDatatypeBoolean, false);
                }

                Logger.Error($"Email cannot be created. To-field cannot be empty.");
                return;
            }
            try
            {
                Strings receivers = new StringsClass();

                // Receivers are split on ';' after placeholder expansion, and empty entries are
                // dropped: "first;;second;" yields two receivers. Surrounding spaces are not
                // trimmed.
                foreach (string receiver in obj.ExpandPlaceholderText(email.To, false, false).Split(';').ToList())
                {
                    if (receiver != "")
                        receivers.Add(-1, receiver);
                }

                string subject = obj.ExpandPlaceholderText(email.Subject, true, false);
                string body = obj.ExpandPlaceholderText(email.Body, true, false);

                // No user or group IDs are passed, so the mail goes only to the receivers listed
                // in the To field.
                obj.Vault.NotificationOperations.SendCustomNotification(
                    new UserOrUserGroupIDsClass(),
                    false,
                    receivers,
                    true,
                    subject,
                    body);

                // Status becomes true only after SendCustomNotification returns without throwing.
                if (SetValueTo != null)
                {
                    obj.SetProperty(SetValueTo, MFDataType.MFDatatypeBoolean, true);
                }
            }
            catch (Exception e)
            {
                // Any failure in the try block, including placeholder expansion, marks the status
                // false.
                Logger.Error(e, $"Email cannot be send.");
                if (SetValueTo != null)
                {
                    obj.SetProperty(SetValueTo, MFDataType.MFDatatypeBoolean, false);
                }
            }
        }
    }
}
