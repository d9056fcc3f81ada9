// Stand-in for Revit's API (not Revit's code): namespaces the add-in imports with `using` and
// takes nothing from.
namespace Autodesk.Revit.DB.Structure { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.IFC { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Architecture { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Analysis { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Events { internal static class NamespaceMarker { } }
