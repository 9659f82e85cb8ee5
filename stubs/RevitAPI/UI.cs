// Stand-in for Revit's API (RevitAPIUI.dll): Revit can't be had here. The add-in's side of Revit's
// UI: the controlled application with its ribbon and Idling event, command data, the active
// document and its selection, and TaskDialog as a console dialog (it prints its title and text; one
// with buttons reads the answer from standard input and takes its default when input ends).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        /// <summary>
        /// The mode is ignored, while Revit reads it to decide how a command may use transactions.
        /// </summary>
        public TransactionAttribute(TransactionMode mode) { }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private ICollection<ElementId> _ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = elementIds.ToList();
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        /// <summary>The setter is host side.</summary>
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        /// <summary>Host side.</summary>
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        /// <summary>The setter is host side.</summary>
        public UIDocument ActiveUIDocument { get; set; }
        /// <summary>
        /// Always zero here, while Revit gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
    }

    public class UIDocument
    {
        /// <summary>Host side.</summary>
        public UIDocument(Document document) { Document = document; }

        public Document Document { get; }
        public View ActiveView { get; set; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; } = new();
    }

    public class UIControlledApplication
    {
        private readonly List<string> _tabs = new();

        /// <summary>Host side: what Revit hands an add-in named by this id in its manifest.</summary>
        public UIControlledApplication(ControlledApplication application, AddInId addInId)
        {
            ControlledApplication = application;
            ActiveAddInId = addInId;
        }

        public ControlledApplication ControlledApplication { get; }
        public AddInId ActiveAddInId { get; }

        public event EventHandler<IdlingEventArgs> Idling;

        /// <summary>Host side: Revit has nothing to do for a moment.</summary>
        public void RaiseIdling() => Idling?.Invoke(this, new IdlingEventArgs());

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.Contains(tabName)) throw new ArgumentException($"Tab '{tabName}' already exists.");
            _tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.Contains(tabName)) throw new ArgumentException($"No tab '{tabName}'.");
            return new RibbonPanel();
        }
    }

    public class RibbonItem { }

    /// <summary>Nothing is shown: the stand-in has no ribbon to put the buttons on.</summary>
    public class RibbonPanel
    {
        internal RibbonPanel() { }

        public RibbonItem AddItem(RibbonItemData itemData) => new();

        public void AddSeparator() { }

        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3) =>
            new[] { AddItem(item1), AddItem(item2), AddItem(item3) };
    }

    public abstract class RibbonItemData
    {
        public string ToolTip { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        /// <summary>
        /// All four arguments are ignored, while Revit uses the assembly and class name to run that
        /// command when the button is clicked.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className) { }

        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogResult { None, Ok, Yes, No, Cancel, Retry, Close }

    public class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }

        public string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        public TaskDialogResult Show()
        {
            Console.WriteLine($"[{Title}] {MainInstruction}");
            if (!string.IsNullOrEmpty(MainContent)) Console.WriteLine(MainContent);
            var buttons = Enum.GetValues<TaskDialogCommonButtons>()
                .Where(b => b != TaskDialogCommonButtons.None && CommonButtons.HasFlag(b)).Select(b => b.ToString()).ToList();
            if (buttons.Count == 0) return TaskDialogResult.Close;
            while (true)
            {
                Console.Write($"{string.Join("/", buttons)} [{DefaultButton}]: ");
                var answer = Console.In.ReadLine()?.Trim();
                if (answer == null) Console.WriteLine();
                if (string.IsNullOrEmpty(answer)) return DefaultButton;
                var hit = buttons.FirstOrDefault(b => b.StartsWith(answer, StringComparison.OrdinalIgnoreCase));
                if (hit != null) return Enum.Parse<TaskDialogResult>(hit);
            }
        }
    }
}
