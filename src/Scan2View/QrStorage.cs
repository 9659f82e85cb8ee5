/*
 * Keeps, for each sheet, the QR link and the element id of the placed QR image in an extensible
 * storage entity on that sheet. `GetSchema` reuses the registered schema or builds it on first
 * use, so `Read`, `Write` and `Clear` work in any order. `Write` and `Clear` change the sheet, so
 * Revit requires an open transaction for them.
 */
using System;

using Autodesk.Revit.DB;

using Autodesk.Revit.DB.ExtensibleStorage;



namespace Scan2View

{

    /// <summary>The QR a sheet carries, stored on the sheet as extensible storage</summary>

    public sealed class QrState

    {

        public string Link;

        public ElementId InstanceId;

    }



    public static class QrStorage

    {

        private static readonly Guid SchemaGuid = new("B7D4E2A9-1C3F-4E8B-A6D5-2F9C0E7B3A11");



        private static Schema GetSchema()

        {

            // Reuses the schema if this GUID is already registered, so the builder runs only once.
            Schema existing = Schema.Lookup(SchemaGuid);

            if (existing != null) return existing;

            SchemaBuilder b = new(SchemaGuid);

            b.SetSchemaName("LorvelorQrSheet");

            b.SetReadAccessLevel(AccessLevel.Public);

            b.SetWriteAccessLevel(AccessLevel.Public);

            b.AddSimpleField(FLink, typeof(string));

            b.AddSimpleField(FInstance, typeof(ElementId));

            return b.Finish();

        }



        const string FLink = "Link", FInstance = "ImageInstanceId";



        public static QrState Read(ViewSheet sheet)

        {

            Entity e = sheet.GetEntity(GetSchema());

            // Returns null when the sheet has no valid entity for this schema.
            return e == null || !e.IsValid() ? null : new QrState

            {

                Link = e.Get<string>(FLink),

                InstanceId = e.Get<ElementId>(FInstance),

            };

        }



        public static void Write(ViewSheet sheet, string link, ElementId instanceId)

        {

            Entity e = new(GetSchema());

            // A null link is stored as an empty string.
            e.Set(FLink, link ?? string.Empty);

            e.Set(FInstance, instanceId);

            sheet.SetEntity(e);

        }



        public static void Clear(ViewSheet sheet)

        {

            Schema s = GetSchema();

            // Deletes the entity only when the sheet has one.
            if (sheet.GetEntity(s).IsValid()) sheet.DeleteEntity(s);

        }

    }

}
