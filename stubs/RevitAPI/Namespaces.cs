// Stand-in for the Revit API: namespace shells, filled as callers need their members.
namespace Autodesk.Revit.DB.Structure { public enum StructuralType { NonStructural } }
namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs(Autodesk.Revit.DB.Document document) : EventArgs { public Autodesk.Revit.DB.Document GetDocument() => document; }
}
namespace Autodesk.Revit.DB.Architecture { public class Room : Autodesk.Revit.DB.Element { } }
namespace Autodesk.Revit.DB.Plumbing { public class Pipe : Autodesk.Revit.DB.Element { } }
namespace Autodesk.Revit.DB.Mechanical { public class Duct : Autodesk.Revit.DB.Element { } }
namespace Autodesk.Revit.DB.Electrical { public class CableTray : Autodesk.Revit.DB.Element { } }
namespace Autodesk.Revit.DB.PointClouds { public class PointCloudInstance : Autodesk.Revit.DB.Element { } }
namespace Autodesk.Revit.DB.Visual { public class Asset { } }
namespace Autodesk.Revit.UI.Selection { public enum ObjectType { Element, PointOnElement } }
namespace Autodesk.Revit.DB
{
    public class TextNoteType : ElementType { }
    /// <summary>
    /// Values count up from zero here, unlike Revit, where INVALID is -1 and the rest are negative.
    /// </summary>
    public enum BuiltInParameter { INVALID, ALL_MODEL_INSTANCE_COMMENTS, ARROW_SIZE, LEADER_ARROWHEAD, LINE_COLOR, PLAN_VIEW_NORTH, ROUNDING_RULE_ROUND_VALUE_TO, SPOT_ELEV_VALUE_TYPE, TEXT_BACKGROUND, TEXT_FONT, TEXT_SIZE, TEXT_STYLE_BOLD, TEXT_STYLE_ITALIC, TEXT_WIDTH_SCALE }
    public class FamilyType { public string Name { get; init; } = ""; }
}
