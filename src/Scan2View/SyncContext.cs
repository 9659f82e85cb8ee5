/*
 * Holds the style, gating flag and disabled flag that one sync reads for every sheet.
 */
using Autodesk.Revit.DB;

namespace Scan2View
{
    /// Per-document settings resolved once per sync rather than per sheet.
    public sealed class SyncContext
    {
        public QrStyle Style;
        public bool Disabled, Gated;

        public static SyncContext For(Document doc)
        {
            // Runs first so that title blocks whose placeholder appears only in the family scan
            // count toward Gated.
            QrService.PrimeFamilyCache(doc);
            return new SyncContext
            {
                Style = QrSettingsStore.Load(doc),
                Gated = QrService.AnyTitleBlockHasMarker(doc),
                Disabled = QrProjectState.IsDisabled(doc)
            };
        }
    }
}
