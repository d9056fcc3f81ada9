/*
 * Data holders for automatic IDS parameter matching: a property with set, name and parameter; an
 * issue with a detail and an ambiguity flag; and a result pairing bindings with issues.
 */
using System;
using System.Collections.Generic;

namespace VALVINO
{
    internal sealed class IdsAutomaticProperty
    {
        internal string Set = "";
        internal string Name = "";
        internal string Parameter = "";
    }

    internal sealed class IdsAutomaticIssue
    {
        internal string Set;
        internal string Name;
        internal string Detail;
        internal bool Ambiguous;
    }

    internal sealed class IdsAutomaticResult
    {
        /// <summary>
        /// Keys are compared ordinally, so they are case-sensitive.
        /// </summary>
        internal readonly Dictionary<string, IdsParameterBinding> Bindings =
            new Dictionary<string, IdsParameterBinding>(StringComparer.Ordinal);
        internal readonly List<IdsAutomaticIssue> Issues = new List<IdsAutomaticIssue>();
    }
}
