// A plain stand-in for Revit's API (UI part) so the add-in can build and run here; not Revit's code.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute(TransactionMode mode) : Attribute
    {
        public TransactionMode Mode { get; } = mode;
    }
}

namespace Autodesk.Revit.UI.Selection { internal static class SelectionNamespace { } }

namespace Autodesk.Revit.UI.Events { internal static class EventsNamespace { } }

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class UIDocument(Document document)
    {
        public Document Document { get; } = document;
    }

    public class UIApplication(Application application)
    {
        public Application Application { get; } = application;
        public UIDocument? ActiveUIDocument { get; private set; }

        public UIDocument OpenAndActivateDocument(string fileName)
        {
            ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(fileName));
            return ActiveUIDocument;
        }
    }

    public class ExternalCommandData(UIApplication application)
    {
        public UIApplication Application { get; } = application;
    }

    /// <summary>Keeps the ribbon tabs and panels the add-in creates, in order.</summary>
    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new();

        public List<string> RibbonTabs { get; } = new();

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName))
                throw new ArgumentException("A tab with this name already exists: " + tabName);
            _tabs[tabName] = new List<RibbonPanel>();
            RibbonTabs.Add(tabName);
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => new(Panels(tabName));

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            List<RibbonPanel> panels = Panels(tabName);
            if (panels.Exists(p => p.Name == panelName))
                throw new ArgumentException("A panel with this name already exists: " + panelName);
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        private List<RibbonPanel> Panels(string tabName) =>
            _tabs.TryGetValue(tabName, out var panels) ? panels
                : throw new ArgumentException("No tab with this name: " + tabName);
    }

    public class RibbonPanel(string name)
    {
        private readonly List<RibbonItem> _items = new();

        public string Name { get; set; } = name;
        public int SeparatorCount { get; private set; }

        /// <summary>
        /// Only push-button data is accepted here, while Revit's AddItem also accepts other item
        /// data, such as pulldown and split buttons.
        /// </summary>
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (itemData is not PushButtonData data)
                throw new ArgumentException("Only push buttons are supported here.");
            if (_items.Exists(i => i.Name == data.Name))
                throw new ArgumentException("An item with this name already exists: " + data.Name);
            var button = new PushButton(data);
            _items.Add(button);
            return button;
        }

        /// <summary>
        /// Separators are only counted here and get no place among the items, while Revit inserts
        /// the separator after the items added so far.
        /// </summary>
        public void AddSeparator() => SeparatorCount++;

        public IList<RibbonItem> GetItems() => _items.AsReadOnly();
    }

    public abstract class RibbonItemData(string name, string text)
    {
        public string Name { get; } = name;
        public string Text { get; set; } = text;
        public string ToolTip { get; set; } = "";
    }

    public class PushButtonData(string name, string text, string assemblyName, string className)
        : RibbonItemData(name, text)
    {
        public string AssemblyName { get; set; } = assemblyName;
        public string ClassName { get; set; } = className;
        public object? Image { get; set; }
        public object? LargeImage { get; set; }
    }

    public class RibbonItem(string name, string itemText, string toolTip)
    {
        public string Name { get; } = name;
        public string ItemText { get; set; } = itemText;
        public string ToolTip { get; set; } = toolTip;
    }

    public class PushButton(PushButtonData data) : RibbonItem(data.Name, data.Text, data.ToolTip)
    {
        public string AssemblyName { get; set; } = data.AssemblyName;
        public string ClassName { get; set; } = data.ClassName;
        public string LongDescription { get; set; } = "";
        public object? Image { get; set; } = data.Image;
        public object? LargeImage { get; set; } = data.LargeImage;
    }
}
