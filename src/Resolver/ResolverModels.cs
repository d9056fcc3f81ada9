/*
 * Data carriers for component origins: a snapshot maps component keys, compared exactly, to
 * ResolverComponentOrigin entries with a warning, and a record describes one checked model with a
 * schema number and members pairing component keys with UniqueIds.
 */
using System;
using System.Collections.Generic;

namespace VALVINO.Resolver {
  internal sealed class ResolverOriginSnapshot {
    public Dictionary<string, ResolverComponentOrigin> Origins = new Dictionary<string, ResolverComponentOrigin>(StringComparer.Ordinal);
    public string Warning = "";
  }

  internal sealed class ResolverComponentOrigin {
    public ResolverOriginKind Kind;
    public string ModelId = "", ModelName = "", ElementKey = "", Evidence = "";
  }

  public sealed class ResolverOriginMember {
    public string ComponentKey, UniqueId;
  }

  public sealed class ResolverOriginRecord {
    public int Schema = 1;
    public string Archive, ModelId, ModelName, Stamp, CheckedUtc;
    public List<ResolverOriginMember> Members = new List<ResolverOriginMember>();
  }
}
