/*
 * Turns property placeholders in a text into a brace-wrapped, dot-joined list of property
 * definition names looked up in the vault. A helper tests whether a string parses as a GUID.
 */
using System;
using System.Text.RegularExpressions;
using MFilesAPI;
using System.Collections.Generic;
using System.Linq;

namespace PropertyCalculator
{
    public static class StringExtensions
    {
        /// <summary>
        /// Guid.Parse throws on null or malformed input, and that is reported as false.
        /// </summary>
        public static bool IsGUID(this string text)
        {
            try
            {
                Guid.Parse(text);
                return true;
            }
            catch (Exception)
            {
                       return false;
            }
        }

        public static string ReplacePlaceholdersWithPropertyDefNames(this string textWithPlaceholders, Vault vault)
        {
            // Matches PROPERTY_{alias or GUID} or PROPERTY_ followed by digits, ignoring case, and
            // drops any text outside placeholders. If PROPERTY_{Customer} and PROPERTY_25 resolve
            // to the names Customer and City, the result is {Customer.City}. Text with no match
            // gives an empty string.
            string pattern = @"(PROPERTY_{(?<PropertyDefAliasOrGUID>[^{}]+)})|(PROPERTY_(?<PropertyDefID>[\d]+))";
            Match match = Regex.Match(textWithPlaceholders, pattern, RegexOptions.IgnoreCase);
            List<string> nameList = new List<string>();
            
            while (match.Success)
            {
                Group aliasOrGUIDGroup = match.Groups["PropertyDefAliasOrGUID"];
                Group idGroup = match.Groups["PropertyDefID"];

                try
                {
                    if (aliasOrGUIDGroup.Success)
                    {
                        // Get PropertyDef name by alias or guid.
                        string capturedText = aliasOrGUIDGroup.Value;
                        PropertyDef pd;
                        // A braced value that parses as a GUID is looked up by GUID, and anything
                        // else by alias.
                        if (capturedText.IsGUID())
                        {
                            pd = vault.PropertyDefOperations.GetPropertyDef(vault.PropertyDefOperations.GetPropertyDefIDByGUID(capturedText));
                        } else
                        {
                            pd = vault.PropertyDefOperations.GetPropertyDef(vault.PropertyDefOperations.GetPropertyDefIDByAlias(capturedText));
                        }
                        nameList.Add(pd.Name);

                    }
                    else if (idGroup.Success)
                    {
                        // Get PropertyDef name by id
                        PropertyDef pd = vault.PropertyDefOperations.GetPropertyDef(int.Parse(idGroup.Value));
                        nameList.Add(pd.Name);
                    }
                    else
                    {
                        nameList.Add("<<Unknown reference>>");
                    }
                }
                catch (Exception)
                {
                    // A failed lookup, such as an unknown alias or ID, still adds a marker, so the
                    // other names keep their positions.
                    nameList.Add("<<Unknown reference>>");
                };
                       
 
                match = match.NextMatch();
            }

            if (nameList.Count > 0)
            {
                return "{"+string.Join(".", nameList.ToArray())+"}";
            }

            return string.Empty;
                   
        }
    }
}
