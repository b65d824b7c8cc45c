/*
 * Gives each test a fresh Host loaded from the demo vault JSON with the test's configuration
 * saved, and helpers to run host operations, create objects as a user and read property values;
 * tests in the assembly run one at a time.
 */
using System.IO;
using System.Linq;
using Example;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The demo vault with the application loaded and a test's configuration saved, as the example host joins them.</summary>
    public class TestVault
    {
        public TestVault(string configuration)
        {
            Host = new Host(File.ReadAllText("demo-vault.json"), Output);
            Host.SaveConfiguration(configuration);
        }

        public StringWriter Output { get; } = new StringWriter();
        public Host Host { get; }
        public Vault Vault => Host.Vault;

        /// <summary>Runs a host operation given as JSON; returns what it printed.</summary>
        public string Run(string operation)
        {
            // Clearing the shared buffer makes the result hold only this operation's output.
            Output.GetStringBuilder().Clear();
            // The single operation is wrapped in brackets to form a one-element JSON array.
            Host.RunOperations("[" + operation + "]", ".");
            return Output.ToString();
        }

        public ObjectVersion Create(string type, string cls, string properties, int user = 1) =>
            Vault.AsUser(user).ObjectOperations.CreateNewObjectEx(Vault.ObjectTypeOperations.GetObjectTypeIDByAlias(type),
                Vault.PropertiesFromJson($"{{\"class\":\"{cls}\",\"properties\":{properties}}}"));

        public TypedValue Value(ObjVer objVer, string alias)
        {
            // The latest version is read, so values written after the given version was created
            // are seen.
            var info = Vault.ObjectOperations.GetLatestObjectVersionAndProperties(objVer.ObjID, true);
            // A numeric alias is used directly as the property definition ID; an absent property
            // yields a new empty TypedValue rather than null.
            return Vault.ObjectPropertyOperations.GetProperties(info.ObjVer).SearchForProperty(int.TryParse(alias, out var id) ? id : Vault.PropertyDefOperations.GetPropertyDefIDByAlias(alias))?.TypedValue ?? new TypedValue();
        }

        public string Text(ObjVer objVer, string alias) => Value(objVer, alias).DisplayValue;

        public static string Rules(params string[] groups) => new JObject { ["Classes"] = JArray.Parse("[" + string.Join(",", groups) + "]") }.ToString();
    }
}
