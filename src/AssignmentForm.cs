/*
 * Plans and applies Revit parameter-to-category bindings for a batch of parameters.
 * AssignmentBatchPlanner sorts per-parameter requests into changes and names already correct.
 * AssignmentBindingPlan merges a binding's existing categories with newly selected ones.
 * AssignmentParameterWriter then writes that merged set through the document's BindingMap inside a
 * SubTransaction, optionally splitting a rejected category array to isolate the failing ids.
 * AssignmentPresence and AssignmentParameterSelection work out which parameters count as checked
 * across the categories in view, AssignmentCategoryTree builds a filterable, expandable category
 * hierarchy, and AssignmentParameterReference looks a parameter up in the model before a file.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALVINO
{
    /// <summary>
    /// One parameter's request: whether it targets the selected categories, its current binding if
    /// any, and the binding kind and group it asks for.
    /// </summary>
    internal sealed class AssignmentBatchRequest
    {
        internal string Name;
        internal bool Selected;
        internal bool HasExistingBinding;
        internal IEnumerable<long> ExistingCategoryIds;
        internal bool ExistingBindAsType, RequestedBindAsType, ChangeBindingType, ChangeGroup;
        internal string ExistingGroup, RequestedGroup;
    }

    internal sealed class AssignmentBatchItem
    {
        internal string Name, Group;
        /// <summary>
        /// SettingsUnchanged is true only when an existing binding keeps both its kind and its
        /// group.
        /// </summary>
        internal bool HasExistingBinding, BindAsType, SettingsUnchanged, ChangeBindingType;
        internal long[] MissingCategoryIds;
    }

    internal sealed class AssignmentBatchPlan
    {
        internal readonly List<AssignmentBatchItem> Changes = new List<AssignmentBatchItem>();
        internal readonly List<string> AlreadyCorrect = new List<string>();
    }

    internal static class AssignmentBatchPlanner
    {
        /// <summary>
        /// A request yields at most one entry: either an item in Changes or its name in
        /// AlreadyCorrect. Requests that pass no filter appear in neither list.
        /// </summary>
        internal static AssignmentBatchPlan Create(IEnumerable<AssignmentBatchRequest> requests,
            IEnumerable<long> selectedCategoryIds)
        {
            var plan = new AssignmentBatchPlan();
            // A null selection counts as empty, and duplicate ids collapse so each missing id is
            // reported once.
            long[] selected = (selectedCategoryIds ?? Enumerable.Empty<long>()).Distinct().ToArray();
            // The first request with a given name wins, compared case-insensitively under the
            // current culture.
            var names = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            foreach (AssignmentBatchRequest request in requests
                         ?? Enumerable.Empty<AssignmentBatchRequest>())
            {
                // Because names.Add runs before the relevance test, a later duplicate is skipped
                // even when the first occurrence was itself dropped. A request survives only if it
                // is selected and at least one category is selected, or if it has a binding and
                // asks to change kind or group. Example: Selected with an empty selection and no
                // binding is skipped.
                if (request == null || string.IsNullOrWhiteSpace(request.Name)
                    || !names.Add(request.Name)
                    || (!(request.Selected && selected.Length != 0)
                        && !(request.HasExistingBinding
                            && (request.ChangeBindingType || request.ChangeGroup))))
                {
                    continue;
                }
                var existing = new HashSet<long>(request.HasExistingBinding
                    ? request.ExistingCategoryIds ?? Enumerable.Empty<long>()
                    : Enumerable.Empty<long>());
                // The existing kind is kept unless there is no binding or a change is asked for.
                bool asType = request.HasExistingBinding && !request.ChangeBindingType
                    ? request.ExistingBindAsType : request.RequestedBindAsType;
                string group = request.HasExistingBinding && !request.ChangeGroup
                    ? request.ExistingGroup : request.RequestedGroup;
                // A requested kind change that equals the current kind yields false here, so only
                // a real difference counts.
                bool changeType = request.HasExistingBinding && asType != request.ExistingBindAsType;
                // For a new binding this is always false, so new bindings never land in
                // AlreadyCorrect.
                bool settingsUnchanged = request.HasExistingBinding && !changeType
                    && string.Equals(group, request.ExistingGroup, StringComparison.OrdinalIgnoreCase);
                // Example: selected {1,2,3} with existing {2} gives missing {1,3}. An unselected
                // request adds no categories.
                long[] missing = request.Selected
                    ? selected.Where(id => !existing.Contains(id)).ToArray()
                    : Array.Empty<long>();
                if (missing.Length == 0 && settingsUnchanged)
                {
                    plan.AlreadyCorrect.Add(request.Name);
                    continue;
                }
                plan.Changes.Add(new AssignmentBatchItem
                {
                    Name = request.Name, Group = group,
                    HasExistingBinding = request.HasExistingBinding, BindAsType = asType,
                    SettingsUnchanged = settingsUnchanged, ChangeBindingType = changeType,
                    MissingCategoryIds = missing,
                });
            }
            return plan;
        }
    }

    /// <summary>
    /// Result of merging a binding's current categories with newly requested ones. It also records
    /// which categories were dropped and whether a write is needed at all.
    /// </summary>
    internal sealed class AssignmentBindingPlan
    {
        internal static readonly IReadOnlyDictionary<long, long> ModelPartParents =
            new Dictionary<long, long>
            {
                [-2000919] = -2000120, [-2000920] = -2000120, [-2000952] = -2000120,
                [-2000946] = -2000905, [-2000947] = -2000905, [-2000948] = -2000905,
                [-2000949] = -2000905, [-2000127] = -2000905, [-2000908] = -2000905,
                [-2001392] = -2000032,
            };
        internal static readonly IReadOnlyCollection<long> ModelRoots = new long[]
        {
            -2001340, -2001079, -2000080, -2001360,
        };
        /// <summary>
        /// Union of the map's children, its parents and the roots. Membership here routes
        /// ShowCategory and supplies the flag passed to RevitCategoryFilters.
        /// </summary>
        internal static readonly IReadOnlyCollection<long> NativeModelCategoryIds =
            new HashSet<long>(ModelPartParents.Keys.Concat(ModelPartParents.Values).Concat(ModelRoots));

        /// <summary>
        /// Built by name with Enum.TryParse, so names the running API's BuiltInCategory does not
        /// define are skipped rather than throwing.
        /// </summary>
        static readonly HashSet<ElementId> RetiredAnalyticalIds = BuildRetiredIds();
        internal readonly List<Category> Categories = new List<Category>();
        internal readonly List<string> RemovedEmptyCategories = new List<string>();
        internal int Added;
        internal bool NeedsWrite;

        /// <summary>
        /// Categories in the native set bypass CanAssign's bound-parameter, retired and parent
        /// checks and go straight to the filter with the flag set. All others must pass CanAssign.
        /// </summary>
        internal static bool ShowCategory(Category category, ISet<ElementId> importedCategoryIds)
        {
            if (category == null)
            {
                return false;
            }
            return ((ICollection<long>)NativeModelCategoryIds).Contains(category.Id.Value)
                ? RevitCategoryFilters.IsAssignmentModelCategory(category, importedCategoryIds, true)
                : CanAssign(category, importedCategoryIds);
        }

        static HashSet<ElementId> BuildRetiredIds()
        {
            var ids = new HashSet<ElementId>();
            foreach (string name in new[]
            {
                "OST_BeamAnalytical","OST_BraceAnalytical","OST_ColumnAnalytical","OST_FloorAnalytical",
                "OST_WallAnalytical","OST_IsolatedFoundationAnalytical","OST_WallFoundationAnalytical",
                "OST_FoundationSlabAnalytical","OST_RigidLinksAnalytical",
            })
            {
                if (Enum.TryParse(name, out BuiltInCategory builtIn)) { ids.Add(new ElementId(builtIn)); }
            }
            return ids;
        }

        /// <summary>
        /// A category qualifies only if it accepts bound parameters, is not retired, and has no
        /// parent or a negative id. It must then also pass the filter, told whether it belongs to
        /// the native set.
        /// </summary>
        internal static bool CanAssign(Category category, ISet<ElementId> importedCategoryIds)
        {
            return category != null && category.AllowsBoundParameters
                && !RetiredAnalyticalIds.Contains(category.Id)
                && (category.Parent == null || category.Id.Value < 0)
                && RevitCategoryFilters.IsAssignmentModelCategory(
                    category, importedCategoryIds,
                    ((ICollection<long>)NativeModelCategoryIds).Contains(category.Id.Value));
        }

        /// <summary>
        /// selected must not be null. existing may be null and is treated as empty. Existing
        /// categories come first in Categories, followed by the newly requested ones.
        /// </summary>
        internal static AssignmentBindingPlan Create(
            IEnumerable<Category> existing, IEnumerable<Category> selected,
            bool settingsUnchanged, Func<Category, bool> hasElements,
            bool selectionValidated = false,
            bool preserveExisting = false)
        {
            var plan = new AssignmentBindingPlan();
            // Existing categories are deduplicated by Id, keeping the first occurrence.
            var unique = (existing ?? Enumerable.Empty<Category>()).Where(c => c != null)
                .GroupBy(c => c.Id).Select(g => g.First()).ToList();
            var ids = new HashSet<ElementId>(unique.Select(c => c.Id));
            // ids.Add drops selections already bound and duplicates within the selection, so Added
            // counts only genuinely new categories. CanAssign is skipped when the caller has
            // already validated the selection.
            var requested = selected
                .Where(c => c != null && (selectionValidated || CanAssign(c, null)))
                .Where(c => ids.Add(c.Id)).ToList();
            plan.Added = requested.Count;
            plan.NeedsWrite = requested.Count > 0 || !settingsUnchanged;
            // Example: nothing new and settingsUnchanged true returns a plan with empty Categories
            // and NeedsWrite false.
            if (!plan.NeedsWrite)
            {
                return plan;
            }
            foreach (Category category in unique)
            {
                // Unless preserveExisting is set, existing categories that no longer accept bound
                // parameters or are retired are dropped while empty. If hasElements reports they
                // are still used, the throw aborts the plan and the binding stays as it is.
                if (!preserveExisting
                    && (!category.AllowsBoundParameters || RetiredAnalyticalIds.Contains(category.Id)))
                {
                    if (hasElements(category))
                    {
                        throw new InvalidOperationException(
                            "La precedente associazione include «" + category.Name
                            + "», non piu associabile ma ancora utilizzata. Associazione e valori esistenti conservati.");
                    }
                    plan.RemovedEmptyCategories.Add(category.Name);
                    continue;
                }
                plan.Categories.Add(category);
            }
            plan.Categories.AddRange(requested);
            return plan;
        }
    }

    /// <summary>
    /// Display hierarchy of categories. Each node records its depth, a slash-joined path and a
    /// normalized search text.
    /// </summary>
    sealed class AssignmentCategoryTree
    {
        internal sealed class Node
        {
            internal AssignmentCategoryItem Category;
            internal Node Parent;
            internal readonly List<Node> Children = new List<Node>();
            internal int Depth;
            internal string Path;
            internal string SearchText;
        }

        readonly List<Node> roots;
        readonly List<Node> all;

        internal AssignmentCategoryTree(IEnumerable<AssignmentCategoryItem> categories,
            Func<string, string> normalize)
        {
            // Items are deduplicated by Id with the first kept, so the dictionary build cannot hit
            // duplicate keys.
            var nodes = categories
                .Where(c => c != null).GroupBy(c => c.Id)
                .Select(group => new Node { Category = group.First() })
                .ToDictionary(n => n.Category.Id);
            foreach (Node node in nodes.Values)
            {
                long? parentId = node.Category.ParentId;
                // A parent missing from the set, or a node naming itself as parent, leaves the
                // node a root.
                if (parentId is long parent && nodes.TryGetValue(parent, out Node parentNode)
                    && !ReferenceEquals(parentNode, node))
                {
                    // Walks the ancestor chain until it ends (null) or repeats an id. A repeat
                    // leaves parentId non-null, so the node is not attached. Example: A→B→A stops
                    // on A, and both stay roots instead of forming a loop.
                    var visited = new HashSet<long> { node.Category.Id };
                    while (parentId is long step && visited.Add(step))
                    {
                        // An ancestor id not in the set ends the chain as null, so the node still
                        // attaches.
                        parentId = nodes.TryGetValue(step, out Node ancestor)
                            ? ancestor.Category.ParentId
                            : default;
                    }
                    if (parentId is null)
                    {
                        node.Parent = parentNode;
                        parentNode.Children.Add(node);
                    }
                }
            }
            // Roots, and later children, are sorted case-insensitively under the current culture.
            roots = nodes.Values.Where(n => n.Parent == null)
                .OrderBy(n => n.Category.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            all = new List<Node>();
            foreach (Node root in roots)
            {
                Initialize(root, "", 0, normalize);
            }
        }

        /// <summary>
        /// Fills all in pre-order, so all is already in display order. Paths look like "Root /
        /// Child" and are normalized once for searching.
        /// </summary>
        void Initialize(Node node, string prefix, int depth, Func<string, string> normalize)
        {
            node.Depth = depth;
            node.Path = prefix + node.Category.Name;
            node.SearchText = normalize(node.Path);
            node.Children.Sort((a, b) => StringComparer.CurrentCultureIgnoreCase
                .Compare(a.Category.Name, b.Category.Name));
            all.Add(node);
            foreach (Node child in node.Children) Initialize(child, node.Path + " / ", depth + 1, normalize);
        }

        /// <summary>
        /// The filter must already be normalized. Because matching is a substring test on the full
        /// path, a filter that hits a parent's name also matches every descendant.
        /// </summary>
        internal List<Node> MatchingNodes(string normalizedFilter)
        {
            return string.IsNullOrEmpty(normalizedFilter)
                ? new List<Node>(all)
                : all.Where(n => n.SearchText.Contains(normalizedFilter)).ToList();
        }

        /// <summary>
        /// With a filter, each match is shown together with its ancestors whatever the expansion
        /// state. Without a filter, expandedIds must be non-null and children appear only under
        /// expanded nodes.
        /// </summary>
        internal List<Node> VisibleNodes(string normalizedFilter, ISet<long> expandedIds)
        {
            var result = new List<Node>();
            HashSet<Node> matches = null;
            if (!string.IsNullOrEmpty(normalizedFilter))
            {
                matches = new HashSet<Node>();
                foreach (Node match in MatchingNodes(normalizedFilter))
                {
                    for (Node node = match; node != null; node = node.Parent) matches.Add(node);
                }
            }
            foreach (Node root in roots) AppendVisible(root, matches, expandedIds, result);
            return result;
        }

        static void AppendVisible(Node node, HashSet<Node> matches, ISet<long> expandedIds, List<Node> result)
        {
            if (matches != null && !matches.Contains(node)) return;
            result.Add(node);
            if (matches == null && !expandedIds.Contains(node.Category.Id)) return;
            foreach (Node child in node.Children) AppendVisible(child, matches, expandedIds, result);
        }
    }

    /// <summary>
    /// Marks a refusal by Revit, as opposed to other failures. It is the only exception that
    /// ApplyWithCategoryRecovery catches.
    /// </summary>
    internal sealed class AssignmentBindingRejectedException : InvalidOperationException
    {
        internal AssignmentBindingRejectedException(string message, Exception inner = null) : base(message, inner) { }
    }

    static class AssignmentParameterWriter
    {
        /// <summary>
        /// On rejection, a multi-id array with includesSubcategory set is halved and each half
        /// retried recursively until single rejected ids reach rejected. Example: [a,b,c] splits
        /// into [a] and [b,c], then into [b] and [c]. Any other exception propagates.
        /// </summary>
        internal static void ApplyWithCategoryRecovery(long[] categoryIds, bool includesSubcategory,
            Action<long[]> apply, Action<long[], string> rejected)
        {
            try
            {
                apply(categoryIds);
            }
            catch (AssignmentBindingRejectedException error)
            {
                if (!includesSubcategory || categoryIds.Length <= 1)
                {
                    rejected(categoryIds, error.Message);
                    return;
                }
                int middle = categoryIds.Length / 2;
                ApplyWithCategoryRecovery(categoryIds.Take(middle).ToArray(), true, apply, rejected);
                ApplyWithCategoryRecovery(categoryIds.Skip(middle).ToArray(), true, apply, rejected);
            }
        }

        /// <summary>
        /// Returns 0 when nothing needs writing, otherwise at least 1, so a kind- or group-only
        /// change still counts as one assignment.
        /// </summary>
        internal static int Apply(
            Document document, Definition target, AssignmentBindingPlan plan, bool hasExistingBinding,
            bool bindAsType, ForgeTypeId group, AssignmentValueMigration migration = null)
        {
            if (!plan.NeedsWrite)
            {
                return 0;
            }
            if (plan.Categories.Count == 0)
            {
                throw new InvalidOperationException("Nessuna categoria di modello associabile selezionata.");
            }
            // The expected category ids are captured only when a migration will need them.
            var expectedCategories = migration == null ? null
                : new HashSet<ElementId>(plan.Categories.Select(category => category.Id));
            WriteInSubTransaction(document, () =>
            {
                var categories = document.Application.Create.NewCategorySet();
                try
                {
                    foreach (Category category in plan.Categories)
                    {
                        if (!categories.Insert(category))
                        {
                            throw new AssignmentBindingRejectedException(
                            "Revit ha rifiutato la categoria «" + category.Name + "».");
                        }
                    }
                    Binding binding = bindAsType
                        ? document.Application.Create.NewTypeBinding(categories)
                        : document.Application.Create.NewInstanceBinding(categories);
                    BindingMap map = document.ParameterBindings;
                    // An existing binding is re-inserted. A new one tries Insert first and falls
                    // back to ReInsert when Insert reports no change.
                    bool changed = hasExistingBinding
                        ? map.ReInsert(target, binding, group)
                        : map.Insert(target, binding, group);
                    if (!changed && !hasExistingBinding)
                    {
                        changed = map.ReInsert(target, binding, group);
                    }
                    if (!changed)
                    {
                        throw new AssignmentBindingRejectedException(
                            "Revit ha rifiutato l'associazione. Verifica categoria, Istanza/Tipo e gruppo del parametro.");
                    }
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException rejected)
                {
                    throw new AssignmentBindingRejectedException(rejected.Message, rejected);
                }
                // Runs inside the same subtransaction, so a failing restore also rolls back the
                // new binding.
                migration?.Restore(document, bindAsType, group, expectedCategories);
            });
            return Math.Max(1, plan.Added);
        }

        internal static void ChangeGroup(Document document, InternalDefinition target, ForgeTypeId group)
        {
            WriteInSubTransaction(document, () =>
            {
                target.SetGroupTypeId(group);
                // The group read back is checked, and a mismatch throws so the change rolls back.
                if (target.GetGroupTypeId() != group)
                {
                    throw new InvalidOperationException("Revit non ha confermato il gruppo richiesto.");
                }
            });
        }

        /// <summary>
        /// Commits only if write completes. If write or the commit throws while the subtransaction
        /// is still started, finally rolls it back. SubTransaction requires an enclosing open
        /// transaction on the document.
        /// </summary>
        static void WriteInSubTransaction(Document document, Action write)
        {
            using (var transaction = new SubTransaction(document))
            {
                try
                {
                    if (transaction.Start() != TransactionStatus.Started)
                    {
                        throw new InvalidOperationException("Impossibile iniziare l'associazione.");
                    }
                    write();
                    if (transaction.Commit() != TransactionStatus.Committed)
                    {
                        throw new InvalidOperationException("Associazione non confermata da Revit.");
                    }
                }
                finally
                {
                    if (transaction.GetStatus() == TransactionStatus.Started)
                    {
                        transaction.RollBack();
                    }
                }
            }
        }
    }

    sealed class AssignmentObservation
    {
        /// <summary>
        /// Both sets compare names case-insensitively under the current culture. Notice starts
        /// empty.
        /// </summary>
        internal readonly HashSet<string> Names = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        internal readonly HashSet<string> TypeNames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        internal string Notice = "";
    }

    sealed class AssignmentCategoryParameters
    {
        internal long Id;
        /// <summary>
        /// Maps each bound parameter name to whether it is bound as a type parameter.
        /// </summary>
        internal IDictionary<string, bool> Bound;
        internal AssignmentObservation Observed;
    }

    sealed class AssignmentPresence
    {
        /// <summary>
        /// Counts records, for each name, how many distinct categories contain it.
        /// </summary>
        internal readonly Dictionary<string, int> Counts = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
        internal readonly HashSet<string> TypeParameters = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        internal int CategoryCount { get; private set; }
        internal int CountFor(string name) => name != null && Counts.TryGetValue(name, out int value) ? value : 0;
        /// <summary>
        /// A name is assigned only when it appears in every counted category. With zero categories
        /// nothing is assigned.
        /// </summary>
        internal bool IsAssigned(string name) => CategoryCount > 0 && CountFor(name) == CategoryCount;

        /// <summary>
        /// Categories are deduplicated by Id, with the first kept. Example: two categories where
        /// "X" appears in only one give a count of 1 against a CategoryCount of 2, so "X" is not
        /// assigned.
        /// </summary>
        internal static AssignmentPresence Read(IEnumerable<AssignmentCategoryParameters> categories)
        {
            var presence = new AssignmentPresence();
            var ids = new HashSet<long>();
            foreach (AssignmentCategoryParameters category in categories
                         ?? Enumerable.Empty<AssignmentCategoryParameters>())
            {
                if (category == null || !ids.Add(category.Id)) continue;
                // Bound and observed names are merged first, so a name present in both is counted
                // once per category.
                var names = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                if (category.Bound != null) names.UnionWith(category.Bound.Keys);
                if (category.Observed != null) names.UnionWith(category.Observed.Names);
                foreach (string name in names.Where(n => !string.IsNullOrWhiteSpace(n)))
                {
                    presence.Counts.TryGetValue(name, out int count);
                    presence.Counts[name] = count + 1;
                    bool isType;
                    // The kind from a binding wins. Only names not bound there fall back to the
                    // observed type names. A name flagged as type in any category stays in
                    // TypeParameters.
                    if (category.Bound == null || !category.Bound.TryGetValue(name, out isType))
                    {
                        isType = category.Observed != null && category.Observed.TypeNames.Contains(name);
                    }
                    if (isType) presence.TypeParameters.Add(name);
                }
            }
            presence.CategoryCount = ids.Count;
            return presence;
        }
    }

    /// <summary>
    /// Holds names the user asked to assign on top of the current assignment. An assigned name
    /// stays checked even after being unchecked.
    /// </summary>
    sealed class AssignmentParameterSelection
    {
        readonly HashSet<string> requested = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

        internal bool IsChecked(string name, AssignmentPresence presence)
        {
            return presence.IsAssigned(name) || requested.Contains(name);
        }

        internal void SetRequested(string name, bool isChecked, AssignmentPresence presence)
        {
            if (!isChecked)
            {
                requested.Remove(name);
                return;
            }
            // Names already assigned everywhere are not stored, since they show as checked anyway.
            if (!presence.IsAssigned(name))
            {
                requested.Add(name);
            }
        }

        internal IEnumerable<string> Requested(AssignmentPresence presence)
        {
            // Names that have since become assigned are filtered out at read time.
            return requested.Where(name => !presence.IsAssigned(name));
        }

        /// <summary>
        /// Called with the names just written, so they leave the pending set.
        /// </summary>
        internal void Complete(IEnumerable<string> names)
        {
            requested.ExceptWith(names);
        }

        internal void Clear() { requested.Clear(); }
    }

    internal sealed class AssignmentCategoryItem
    {
        internal long Id;
        internal long? ParentId;
        internal string Name;
    }

    internal sealed class AssignmentParameterReference
    {
        internal string Name;
        internal Guid Guid;
        internal string FilePath, FileGroup;
        internal bool InModel;

        /// <summary>
        /// The model lookup wins. The file lookup runs only when the model returns null and a
        /// non-blank FilePath is set; otherwise the result is null.
        /// </summary>
        internal T Resolve<T>(Func<Guid, T> model, Func<string, Guid, T> file) where T : class
        {
            T modelParameter = model(Guid);
            if (modelParameter != null)
            {
                return modelParameter;
            }
            return string.IsNullOrWhiteSpace(FilePath) ? null : file(FilePath, Guid);
        }
    }
}
