/*
 * Builds a vault from JSON, loads the application into it, then drives it with a JSON array of
 * operations and writes one line per result to Output. Program calls SaveConfiguration before
 * RunOperations, so the configuration is validated and in force before any object operation runs.
 * RunOperations passes each array element to Run. Run dispatches on the element's "op" field and
 * acts as the user named in "user". Show and the queue and outbox operations read through Vault
 * itself rather than through a user.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using PropertyCalculator;

namespace Example
{
    /// <summary>
    /// The server's part as far as the application sees it: the vault stand-in with the
    /// application loaded into it, and the operations users and administrators run on it.
    /// </summary>
    public class Host
    {
        public Host(string vaultJson, TextWriter output)
        {
            // Vault must be assigned first, since LoadIntoVault below receives it.
            Vault = Vault.FromJson(vaultJson);
            Output = output;
            Application = new VaultApplication();
            Application.LoadIntoVault(Vault);
        }

        public Vault Vault { get; }
        public VaultApplication Application { get; }
        public TextWriter Output { get; }

        /// <summary>Saves the configuration as the administrator (user 1) would, then prints the findings of validation.</summary>
        public void SaveConfiguration(string json, int user = 1)
        {
            // A fresh request context carries the saving user, so a user other than 1 can save.
            // Validation runs only after the save returns; a save that throws skips it.
            Application.SaveConfiguration(new ConfigurationRequestContext(Vault, user), json, new ClientOperations());
            Validate();
        }

        public void Validate()
        {
            // Writes one line per finding, in the order the application returns them. Writes
            // nothing when there are none.
            foreach (var finding in Application.ValidateConfiguration())
                Output.WriteLine($"finding: {finding.Type}: {finding.Reference}: {finding.Description}");
        }

        public void RunOperations(string json, string folder)
        {
            foreach (JObject op in JArray.Parse(json))
            {
                // Each operation has its own try, so a failing one is reported and the loop goes
                // on to the next. An exception of exactly type Exception prints as "blocked:
                // message". Any subclass prints as "failed:" with its type name; for example, an
                // unknown op gives "failed: ArgumentException: Unknown operation x."
                try { Run(op, folder); }
                catch (Exception e) { Output.WriteLine(e.GetType() == typeof(Exception) ? "blocked: " + e.Message : $"failed: {e.GetType().Name}: {e.Message}"); }
            }
        }

        public ObjID Id(JObject op)
        {
            var type = (string)op["type"];
            var id = new ObjID();
            // "type" may be a number or an alias: "12" is used as type 12, and any text that is
            // not an integer is looked up as an object type alias. "id" is read as a required
            // integer.
            id.SetIDs(int.TryParse(type, out var t) ? t : Vault.ObjectTypeOperations.GetObjectTypeIDByAlias(type), (int)op["id"]);
            return id;
        }

        /// <summary>Runs one operation (see README) and prints its result.</summary>
        public void Run(JObject op, string folder = ".")
        {
            // Every operation runs as the user in "user", which defaults to 1 when the field is
            // absent or null.
            var user = Vault.AsUser((int?)op["user"] ?? 1);
            var name = (string)op["op"];
            switch (name)
            {
                case "create":
                    {
                        // Reuses Id only for type resolution, with a dummy id of 0; just the type
                        // is kept.
                        var type = Id(new JObject { ["type"] = op["type"], ["id"] = 0 }).Type;
                        var files = new SourceObjectFiles();
                        foreach (var f in op["files"] ?? new JArray())
                            files.Add(-1, new SourceObjectFile { Title = (string)f["title"], Extension = (string)f["extension"], Content = Encoding.UTF8.GetBytes((string)f["content"] ?? "") });
                        // The whole operation JSON goes to PropertiesFromJson, and a file without
                        // content becomes zero bytes. The object is created as a single-file
                        // document only when exactly one file is given; none or two files give a
                        // multi-file object.
                        var created = user.ObjectOperations.CreateNewObjectEx(type, user.PropertiesFromJson(op.ToString()), files, files.Count == 1);
                        Output.WriteLine($"created: {created.ObjVer.Type}-{created.ObjVer.ID} version {created.ObjVer.Version}");
                        break;
                    }
                case "modify":
                    {
                        var id = Id(op);
                        var info = user.ObjectOperations.GetLatestObjectVersionAndProperties(id, true);
                        // An object that is already checked out is edited in that checkout.
                        // Otherwise it is checked out here, and the check-in below ends the edit
                        // either way.
                        var objVer = info.ObjectCheckedOut ? info.ObjVer : user.ObjectOperations.CheckOut(id).ObjVer;
                        user.ObjectPropertyOperations.SetProperties(objVer, user.PropertiesFromJson(op.ToString()));
                        foreach (JObject f in op["files"] ?? new JArray())
                        {
                            // Files are matched by title, and the first match is used. A title
                            // with no match is always added as a new file, even if the entry asks
                            // for removal or renaming. On a match, "remove" wins over "rename",
                            // and an entry with neither replaces the file's content.
                            var existing = user.ObjectFileOperations.GetFiles(objVer).FirstOrDefault(x => x.Title == (string)f["title"]);
                            if (existing == null)
                                user.ObjectFileOperations.AddFile(objVer, user, (string)f["title"], (string)f["extension"], new MemoryStream(Encoding.UTF8.GetBytes((string)f["content"] ?? "")));
                            else if ((bool?)f["remove"] == true)
                                user.ObjectFileOperations.RemoveFile(objVer, existing.FileVer);
                            else if (f["rename"] != null)
                                user.ObjectFileOperations.RenameFile(objVer, existing.FileVer, (string)f["rename"], existing.Extension, true);
                            else
                                user.ObjectFileOperations.UploadFile(objVer, existing.FileVer, Encoding.UTF8.GetBytes((string)f["content"] ?? ""));
                        }
                        var saved = user.ObjectOperations.CheckIn(objVer);
                        Output.WriteLine($"modified: {saved.ObjVer.Type}-{saved.ObjVer.ID} version {saved.ObjVer.Version}");
                        break;
                    }
                case "checkout":
                    Output.WriteLine($"checked out: version {user.ObjectOperations.CheckOut(Id(op)).ObjVer.Version}");
                    break;
                case "delete":
                    user.ObjectOperations.DeleteObject(Id(op));
                    Output.WriteLine("deleted");
                    break;
                case "destroy":
                    // Without "version", all versions are destroyed and -1 is passed. With it,
                    // only that version is destroyed.
                    user.ObjectOperations.DestroyObject(Id(op), op["version"] == null, (int?)op["version"] ?? -1);
                    Output.WriteLine("destroyed");
                    break;
                case "add-item":
                    {
                        // The list is resolved by alias through Vault, while the item is added as
                        // the operation's user.
                        var list = Vault.ValueListOperations.GetValueListIDByAlias((string)op["list"]);
                        var item = user.ValueListItemOperations.AddValueListItem(list, new ValueListItem { Name = (string)op["name"] });
                        Output.WriteLine($"added: {item.Name} ({item.ID})");
                        break;
                    }
                case "save-configuration":
                    // "file" is resolved against folder, which Program sets to the directory of
                    // the operations file.
                    SaveConfiguration(File.ReadAllText(Path.Combine(folder, (string)op["file"])), (int?)op["user"] ?? 1);
                    Output.WriteLine("configuration saved");
                    break;
                case "validate":
                    Validate();
                    break;
                case "run-recurring":
                    Application.RunRecurringOperationNow();
                    Output.WriteLine("recurring operation run");
                    break;
                case "run-tasks":
                    Output.WriteLine($"tasks run: {Application.RunPendingTasks()}");
                    break;
                case "show":
                    Show(Id(op));
                    break;
                case "queue":
                    {
                        // Lists the names stored under the namespace in
                        // Constants.NVS_namespace_objectupdate, joined by commas.
                        var queue = Vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFSystemTypedNVS, Constants.NVS_namespace_objectupdate);
                        Output.WriteLine($"queue: {string.Join(", ", queue.Names)}");
                        break;
                    }
                case "outbox":
                    foreach (var mail in Vault.Outbox)
                        Output.WriteLine($"mail to {string.Join(";", mail.Receivers)}: {mail.Subject}: {mail.Body}");
                    break;
                default:
                    // Lands in the "failed" branch of RunOperations as an ArgumentException.
                    throw new ArgumentException($"Unknown operation {name}.");
            }
        }

        public void Show(ObjID id)
        {
            var info = Vault.ObjectOperations.GetLatestObjectVersionAndProperties(id, true);
            // Reads as Vault rather than as a user; the header marks objects that are checked out
            // or deleted.
            Output.WriteLine($"{id.Type}-{id.ID} version {info.ObjVer.Version}{(info.ObjectCheckedOut ? " (checked out)" : "")}{(info.Deleted ? " (deleted)" : "")}");
            // Property definitions 20 and 21 are left out of the listing.
            foreach (PropertyValue p in Vault.ObjectPropertyOperations.GetProperties(info.ObjVer))
                if (p.PropertyDef != 20 && p.PropertyDef != 21)
                    Output.WriteLine($"  {Vault.PropertyDefOperations.GetPropertyDef(p.PropertyDef).Name} = {p.TypedValue.DisplayValue}");
            // File content is downloaded and decoded as UTF-8, the same encoding the operations
            // use to write it.
            foreach (ObjectFile f in info.Files)
                Output.WriteLine($"  file {f.Title}.{f.Extension}: {Encoding.UTF8.GetString(Vault.ObjectFileOperations.DownloadFile(f))}");
        }
    }
}
