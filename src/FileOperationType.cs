/*
 * Lists the file operation kinds that configuration can select; the enum has just one member.
 */
using MFiles.VAF;
using MFiles.VAF.Extensions;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFilesAPI;
using System.Data.Odbc;

namespace PropertyCalculator
{
    public enum FileOperationType
    {
        /// <summary>
        /// The configuration editor shows this label in place of the member name.
        /// </summary>
        [JsonConfEditor(Label = "Prefix / Postfix")]
        PrefixPostfix
    }
}
