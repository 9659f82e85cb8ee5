/*
 * Declares the outcomes a sheet sync can report and the style choices for QR modules, eye frames
 * and eye balls.
 */
namespace Scan2View
{
    public enum SyncOutcome { Skipped, Unchanged, Created, Updated, Removed }
    public enum ModuleStyle { Square, Rounded, Dots, Classy, Fluid }
    public enum EyeFrameStyle { Square, Rounded, Circle, Leaf }
    public enum EyeBallStyle { Square, Rounded, Circle, Leaf }
}
