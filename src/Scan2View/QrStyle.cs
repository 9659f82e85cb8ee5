/*
 * `QrStyle` holds the look of the QR code: colours, shape choices, an optional logo and a default
 * width. `QrSettingsStore` keeps one style per document in a `DataStorage` element. It finds that
 * element by looking for a valid entity of its schema, and builds the schema on first use. Enum
 * settings are stored as their names and parsed back with fallbacks, and missing or empty values
 * fall back to `QrStyle` defaults. `Save` reuses the existing element or creates one, and needs an
 * open transaction.
 */
using System.Collections.Generic;

using System.Linq;



namespace Scan2View

{

    /// <summary>The look of every QR code Scan2View builds. One per project, saved in the model</summary>

    public sealed class QrStyle

    {

        public string Primary = "#000000";          // the noisy dots of the code

        public string Eye = "#000000";              // the three position markers

        public string Background = "#FFFFFF";

        public bool Transparent;

        public ModuleStyle Modules = ModuleStyle.Square;

        public EyeFrameStyle EyeFrame = EyeFrameStyle.Square;

        public EyeBallStyle EyeBall = EyeBallStyle.Square;

        public byte[] Logo;                         // image bytes, or null for no logo
        // Default QR width in millimetres.
        public int SizeMm = 40;


        /// <summary>
        /// Treats both null and an empty array as "no logo".
        /// </summary>
        public bool HasLogo => Logo != null && Logo.Length > 0;



        public QrStyle Clone()

        {

            // `MemberwiseClone` copies the strings, enums and numbers. The logo array is copied
            // separately, so the clone never shares its bytes.
            QrStyle c = (QrStyle)MemberwiseClone();

            c.Logo = Logo?.ToArray();

            return c;

        }



        /// <summary>Short hash of the look, logo included</summary>

        public string Signature

        {

            get

            {

                // The logo counts through its own short hash, and "-" stands for no logo. `SizeMm`
                // is not part of the key, so styles that differ only in size have the same
                // signature.
                string logo = HasLogo ? Compat.ShortHash(Logo, 10) : "-";

                return Compat.ShortHash($"{Primary}|{Eye}|{Background}|{Transparent}|{Modules}|{EyeFrame}|{EyeBall}|{logo}", 12);

            }

        }

    }



    /// <summary>Project wide QR style, saved in a DataStorage element through ExtensibleStorage</summary>

    public static class QrSettingsStore

    {

        private static readonly System.Guid SchemaGuid = new("5A3E9C71-2B4D-4F8E-9C6A-7D1B0E2F4A93");



        private static Autodesk.Revit.DB.ExtensibleStorage.Schema GetSchema()

        {

            var existing = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaGuid);

            if (existing != null) return existing;

            var sb = new Autodesk.Revit.DB.ExtensibleStorage.SchemaBuilder(SchemaGuid);

            sb.SetSchemaName("LorvelorQrStyle");

            sb.SetReadAccessLevel(Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public);

            sb.SetWriteAccessLevel(Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public);

            // These field names must match the ones that `Load` and `Save` use.
            foreach (var f in new[] { "Primary", "Eye", "Background", "Modules", "EyeFrame", "EyeBall" })

                sb.AddSimpleField(f, typeof(string));

            sb.AddSimpleField("Transparent", typeof(bool));
            sb.AddSimpleField("SizeMm", typeof(int));

            sb.AddArrayField("Logo", typeof(byte));

            return sb.Finish();

        }



        private static Autodesk.Revit.DB.ExtensibleStorage.DataStorage Find(Autodesk.Revit.DB.Document doc)

        {

            var schema = GetSchema();

            // Takes the first `DataStorage` element in the document that carries a valid entity of
            // this schema.
            return new Autodesk.Revit.DB.FilteredElementCollector(doc)

                .OfClass(typeof(Autodesk.Revit.DB.ExtensibleStorage.DataStorage))

                .Cast<Autodesk.Revit.DB.ExtensibleStorage.DataStorage>()

                .FirstOrDefault(d => d.GetEntity(schema).IsValid());

        }



        public static QrStyle Load(Autodesk.Revit.DB.Document doc)

        {

            var ds = Find(doc);

            // A document with no stored style gets the defaults.
            if (ds == null) return new QrStyle();

            var e = ds.GetEntity(GetSchema());

            var defaults = new QrStyle();

            // An empty stored list becomes a null logo below, matching `HasLogo`.
            byte[] logo = e.Get<IList<byte>>("Logo")?.ToArray();

            return new QrStyle

            {

                Primary = e.Get<string>("Primary") ?? defaults.Primary,

                Eye = e.Get<string>("Eye") ?? defaults.Eye,

                Background = e.Get<string>("Background") ?? defaults.Background,

                Modules = ParseEnum(e.Get<string>("Modules"), defaults.Modules),

                EyeFrame = ParseEnum(e.Get<string>("EyeFrame"), defaults.EyeFrame),

                EyeBall = ParseEnum(e.Get<string>("EyeBall"), defaults.EyeBall),

                Transparent = e.Get<bool>("Transparent"),
                SizeMm = e.Get<int>("SizeMm") is var stored && stored > 0 ? stored : defaults.SizeMm,

                Logo = logo is { Length: > 0 } ? logo : null,

            };

        }



        public static void Save(Autodesk.Revit.DB.Document doc, QrStyle s)

        {

            var ds = Find(doc)

                ?? Autodesk.Revit.DB.ExtensibleStorage.DataStorage.Create(doc);

            var e = new Autodesk.Revit.DB.ExtensibleStorage.Entity(GetSchema());

            e.Set("Primary", s.Primary);

            e.Set("Eye", s.Eye);

            e.Set("Background", s.Background);

            e.Set("Modules", s.Modules.ToString());

            e.Set("EyeFrame", s.EyeFrame.ToString());

            e.Set("EyeBall", s.EyeBall.ToString());

            e.Set("Transparent", s.Transparent);
            e.Set("SizeMm", s.SizeMm);

            // A null logo is saved as an empty list, and `Load` turns that back into null.
            e.Set<IList<byte>>("Logo", new List<byte>(s.Logo ?? System.Array.Empty<byte>()));

            ds.SetEntity(e);

        }



        /// <summary>
        /// A null or unknown name returns the fallback instead of throwing.
        /// </summary>
        private static T ParseEnum<T>(string v, T fallback) where T : struct

            => System.Enum.TryParse(v, out T parsed) ? parsed : fallback;

    }

}
