using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DB = Autodesk.Revit.DB;

namespace Scan2View
{
    /// Project parameter "QR Link", bound to Project Information and Sheets.
    /// Declared through the shared parameter file because the API binds parameters by GUID;
    /// every document that uses it gets the same GUID.
    public static class QrParams
    {
        /// Hard-coded so a file written earlier still carries the same GUID.
        public static readonly Guid LinkGuid = new Guid("3F0C9A1E-6B0D-4A52-9D1E-8A7F2C5B1D01");
        public const string LinkName = "QR Link";
        private const string GroupName = "Scan2View";

        /// <summary>
        /// False for family documents and for projects with no shared parameter element for this
        /// GUID; a parameter that only shares the name is never counted.
        /// </summary>
        public static bool IsBound(Document doc) =>
            doc != null && !doc.IsFamilyDocument && SharedParameterElement.Lookup(doc, LinkGuid) != null;

        public static string Read(Element e)
        {
            // Looked up by GUID, so a project parameter that merely shares the name "QR Link" is
            // not read.
            string v = e?.get_Parameter(LinkGuid)?.AsString();
            // Empty or whitespace-only values count as unset and return null. Real values come
            // back trimmed.
            return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        }

        /// Startup self-check. Returns null when the parameter is present on Project
        /// Information and Sheets, otherwise a warning message that is also logged.
        public static string Diagnose(Document doc)
        {
            var missing = new List<string>();
            if (doc.ProjectInformation.get_Parameter(LinkGuid) == null)
                missing.Add("Project Information");
            // Only the first sheet found is checked. A project without sheets never reports
            // "Sheets".
            if (new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).FirstElement() is ViewSheet s
                && s.get_Parameter(LinkGuid) == null)
                missing.Add("Sheets");
            if (missing.Count == 0) return null;

            // Lists every category the GUID is currently bound to, so the warning can say where
            // the parameter ended up instead.
            var it = doc.ParameterBindings.ForwardIterator();
            var elsewhere = new List<string>();
            while (it.MoveNext())
                if (it.Key is ExternalDefinition ed && ed.GUID == LinkGuid
                    && it.Current is ElementBinding b)
                    foreach (Category cat in b.Categories) elsewhere.Add(cat.Name);

            string msg = $"'{LinkName}' is missing on: {string.Join(", ", missing)}." +
                         "\nCurrently bound to: " + (elsewhere.Count > 0 ? string.Join(", ", elsewhere) : "nothing");
            Log.Write(msg);
            return msg;
        }

        /// Creates the shared parameter file entry, the group, the definition and the
        /// binding.
        public static void EnsureBound(Document doc)
        {
            Autodesk.Revit.ApplicationServices.Application app = doc.Application;
            string path = System.IO.Path.Combine(Log.DataDir, "Scan2View_SharedParameters.txt");
            // The shared parameter file must exist before it can be opened, so an empty one is
            // written on first use.
            if (!System.IO.File.Exists(path)) System.IO.File.WriteAllText(path, string.Empty);

            // SharedParametersFilename is an application-wide setting. It points at this file only
            // for this call and is put back in finally.
            string original = app.SharedParametersFilename;
            try
            {
                app.SharedParametersFilename = path;
                DefinitionFile file = app.OpenSharedParameterFile()
                    ?? throw new InvalidOperationException("Could not open shared parameter file " + path);

                // Reuses an existing group and definition, so repeated calls add no duplicate
                // entries to the file.
                DefinitionGroup group = file.Groups[GroupName] ?? file.Groups.Create(GroupName);
                var def = group.Definitions[LinkName] as ExternalDefinition;
                if (def == null)
                {
                    var opts = new ExternalDefinitionCreationOptions(LinkName, SpecTypeId.String.Url)
                    {
                        GUID = LinkGuid,
                        Description = "Link encoded in the sheet QR code. Sheet value overrides " +
                                      "the Project Information value; 'none' hides the QR on that sheet.",
                        UserModifiable = true
                    };
                    def = (ExternalDefinition)group.Definitions.Create(opts);
                }

                var cats = app.Create.NewCategorySet();
                cats.Insert(Category.GetCategory(doc, BuiltInCategory.OST_Sheets));
                cats.Insert(Category.GetCategory(doc, BuiltInCategory.OST_ProjectInformation));
                // Instance binding gives each sheet its own value, and Project Information holds
                // the project default. Insert returns false when the definition is already bound,
                // and ReInsert then replaces the binding with exactly these two categories. The
                // caller must hold an open transaction.
                DB.InstanceBinding binding = app.Create.NewInstanceBinding(cats);

                // New parameters appear under Identity Data.
                if (!doc.ParameterBindings.Insert(def, binding, GroupTypeId.IdentityData))
                    doc.ParameterBindings.ReInsert(def, binding, GroupTypeId.IdentityData);
            }
            finally
            {
                if (!string.IsNullOrEmpty(original)) app.SharedParametersFilename = original;
            }
        }
    }

    /// Per-document QR state stored in the .rvt through Extensible Storage, so it
    /// travels with the model.
    public static class QrProjectState
    {
        /// The GUID is the schema's identity and must never change once files carry
        /// the schema.
        static readonly Guid SchemaGuid = new Guid("E4B19C3A-7D52-4F06-8A1E-3C9B6D2F5E71");

        static DB.ExtensibleStorage.Schema GetSchema()
        {
            // A schema GUID can be built only once per session, so an already registered schema is
            // reused.
            var existing = DB.ExtensibleStorage.Schema.Lookup(SchemaGuid);
            if (existing != null) return existing;

            var b = new DB.ExtensibleStorage.SchemaBuilder(SchemaGuid);
            // Shows up as the schema label instead of the GUID string.
            b.SetSchemaName("LorvelorQrProjectState");
            // Anyone may read and write it.
            b.SetReadAccessLevel(DB.ExtensibleStorage.AccessLevel.Public);
            b.SetWriteAccessLevel(DB.ExtensibleStorage.AccessLevel.Public);
            // "Disabled" is read and written by this exact string in IsDisabled and SetDisabled,
            // so all three must match.
            b.AddSimpleField("Disabled", typeof(bool));
            return b.Finish();
        }

        static DB.ExtensibleStorage.DataStorage Find(Document doc)
        {
            // If several DataStorage elements carry the schema, only the first one found is ever
            // read or written.
            var schema = GetSchema();
            // Found by its schema: the first DataStorage that carries a valid entity.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(DB.ExtensibleStorage.DataStorage))
                .Cast<DB.ExtensibleStorage.DataStorage>()
                .FirstOrDefault(d => d.GetEntity(schema).IsValid());
        }

        /// No entity = never disabled (a model that was never toggled stays untouched).
        public static bool IsDisabled(Document doc)
        {
            var s = Find(doc);
            return s != null && s.GetEntity(GetSchema()).Get<bool>("Disabled");
        }

        /// <summary>
        /// Modifies the document, so the caller needs an open transaction.
        /// </summary>
        public static void SetDisabled(Document doc, bool disabled)
        {
            var s = Find(doc);
            if (s == null)
            {
                if (!disabled) return;   // enabling should not leave an empty store behind
                s = DB.ExtensibleStorage.DataStorage.Create(doc);
            }
            // A fresh entity replaces the whole stored one. That loses nothing because the schema
            // has only this field.
            var e = new DB.ExtensibleStorage.Entity(GetSchema());
            e.Set("Disabled", disabled);
            s.SetEntity(e);
        }
    }
}
