// Stand-in for Revit's API (not Revit's code): the built-in categories and parameters that the
// add-in and the sample models name. Values are negative ids, as Revit's are.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Only a few categories are listed here, while Revit's BuiltInCategory has far more members.
    /// </summary>
    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Walls = -2000011, OST_Floors = -2000032, OST_Roofs = -2000035, OST_Ceilings = -2000038,
        OST_Doors = -2000023, OST_Windows = -2000014, OST_Furniture = -2000080, OST_Casework = -2001000,
        OST_GenericModel = -2000151, OST_Columns = -2000100, OST_StructuralColumns = -2001330,
        OST_StructuralFraming = -2001320, OST_StructuralFoundation = -2001300, OST_Stairs = -2000120,
        OST_Railings = -2000126, OST_RailingSystem = -2000175, OST_Ramps = -2000180, OST_CurtainWallPanels = -2000170,
        OST_EdgeSlab = -2000033, OST_Topography = -2001340, OST_Toposolid = -2001354,
        OST_TitleBlocks = -2000280, OST_Sheets = -2003100, OST_Viewports = -2000510, OST_Views = -2000279,
        OST_ScheduleGraphics = -2000570, OST_Dimensions = -2000260, OST_Materials = -2000700,
        OST_DoorTags = -2000460, OST_WindowTags = -2000450, OST_ProjectInformation = -2003101
    }

    /// <summary>
    /// Only a handful of Revit's many built-in parameters are listed here.
    /// </summary>
    public enum BuiltInParameter : long
    {
        INVALID = -1,
        CURVE_ELEM_LENGTH = -1004005, HOST_AREA_COMPUTED = -1012805, HOST_VOLUME_COMPUTED = -1012806,
        WALL_USER_HEIGHT_PARAM = -1001301, DOOR_HEIGHT = -1001300, DOOR_WIDTH = -1001305,
        WINDOW_HEIGHT = -1001310, WINDOW_WIDTH = -1001311,
        SHEET_NUMBER = -1007401, SHEET_NAME = -1007400, VIEW_SCALE = -1005111, VIEW_NAME = -1005112
    }
}
