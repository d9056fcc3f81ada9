/*
 * Declares two Resolver enums: one for a clash's scope between current and external models, one
 * for an element's origin kind.
 */
using System.IO.Compression;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VALVINO.Resolver {
  enum ResolverClashScope { NotClash, Unknown, InternalCurrent, CurrentAndExternal, BetweenExternal, InternalExternal }
  enum ResolverOriginKind { Unknown, Current, External, Conflicting }
}
