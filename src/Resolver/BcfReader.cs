using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

namespace VALVINO.Resolver;

internal sealed class BcfComponent
{
    public string IfcGuid = "";
    public string AuthoringToolId = "";
    public string OriginatingSystem = "";
    public string Role = "";
    public string Color = "";
    public string DeclaredModel = "";

    /// <summary>
    /// Joins only the three identity fields with tabs, so components differing just in Role, Color
    /// or DeclaredModel get the same key; empty fields keep their tabs, e.g. IfcGuid "A" alone
    /// gives "A\t\t".
    /// </summary>
    public string Key => IfcGuid + "\t" + AuthoringToolId + "\t" + OriginatingSystem;
}

internal sealed class BcfViewpoint
{
    public string Guid = "";
    public string File = "";
    public string Snapshot = "";
    public string Xml = "";
    public List<BcfComponent> Components = [];
    public string Warning = "";
    /// <summary>
    /// Falls back to "Viewpoint " plus the guid when File is null or empty, so a viewpoint without
    /// a file name still gets a label.
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(File) ? "Viewpoint " + Guid : File;
}

internal sealed class BcfModelReference
{
    public string FileName = "";
    public string IfcProject = "";
    public string Reference = "";
}

internal sealed class BcfTopic
{
    public string Guid = "";
    public string Title = "";
    public string Status = "";
    public string Type = "";
    public string Priority = "";
    public string AssignedTo = "";
    public string Description = "";
    public string CreationDate = "";
    public string Author = "";
    public string DueDate = "";
    public string Labels = "";
    public string Stage = "";
    public string ModifiedDate = "";
    public string ModifiedAuthor = "";
    public string ServerId = "";
    public string Index = "";
    public string MarkupXml = "";
    public string Comments = "";
    public string References = "";
    public string Folder = "";
    public List<BcfViewpoint> Viewpoints = [];
    public List<BcfModelReference> Models = [];

    /// <summary>
    /// Flattens every viewpoint's components in list order, keeping duplicates, and is re-evaluated
    /// on each enumeration.
    /// </summary>
    public IEnumerable<BcfComponent> Components => Viewpoints.SelectMany(v => v.Components);
    /// <summary>
    /// Joins eight fields with single spaces; empty fields still add separators, leaving runs of
    /// spaces.
    /// </summary>
    public string SearchText => string.Join(" ", Title, Guid, Status, Type, Priority, AssignedTo, Description, Labels);
}
