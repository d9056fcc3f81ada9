/*
 * Builds an edited copy of a tab-separated property-set text file, writes it as a new numbered
 * sibling file, and can delete that copy again. Prepare loads a snapshot and checks its hash
 * against the caller's. It validates the edits, parses the lines into rows and PropertySet blocks,
 * and turns each edit into one of three changes: rewritten matching rows, rows appended to
 * matching instance blocks, or a new block at the end of the file. The rebuilt text is re-read by
 * IcpPsetConfiguration.Read and encoded before it is stored. Apply rechecks the source hash,
 * claims the next free _AGGIORNATO name with CreateNew and writes the bytes; Rollback deletes that
 * copy unless Complete came first or the copy was changed. IcpPsetLink stores the copy's full path
 * and UTC time in a per-model cache file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VALVINO
{
    /// <summary>
    /// A prepared, atomic edit of exactly one TXT shared parameters file.
    /// The original file is never changed by VALVINO.
    /// </summary>
    internal sealed class IcpPsetFileUpdate : IDisposable
    {
        /// <summary>
        /// Source snapshot; Apply compares its Path and Hash with the file on disk again, and
        /// Rollback names its path in its error.
        /// </summary>
        private readonly IcpTextFileSnapshot original;
        /// <summary>
        /// Encoded bytes of the edited text; Apply writes them as they are, and Rollback hashes
        /// them to detect outside changes to the copy.
        /// </summary>
        private readonly byte[] updated;
        /// <summary>
        /// True only after a copy has been written and kept; Rollback clears it together with
        /// UpdatedPath and UpdatedLink.
        /// </summary>
        private bool applied;
        /// <summary>
        /// Set by Complete; after that Apply throws and Rollback does nothing.
        /// </summary>
        private bool completed;

        internal string UpdatedPath { get; private set; }
        internal IcpPsetLink UpdatedLink { get; private set; }
        /// <summary>
        /// Compares bytes, not text, so any difference produced by Encode also counts as a change.
        /// </summary>
        internal bool HasChanges => !original.Bytes.SequenceEqual(updated);
        /// <summary>
        /// True whenever at least one edit was supplied, even if the resulting bytes equal the
        /// original; Apply writes a copy only when this is true.
        /// </summary>
        internal bool CreatesNewCopy { get; }

        private IcpPsetFileUpdate(IcpTextFileSnapshot source, byte[] bytes, bool createsNewCopy)
        {
            original = source;
            updated = bytes;
            CreatesNewCopy = createsNewCopy;
        }

        /// <summary>
        /// expectedHash must be the hash of the file as it was when the caller built its edits;
        /// nothing is written here, the result only holds the new bytes.
        /// </summary>
        internal static IcpPsetFileUpdate Prepare(string path,
            string expectedHash, IEnumerable<IcpPsetPropertyEdit> source)
        {
            var snapshot = IcpTextFileSnapshot.Load(path);
            if (!string.Equals(snapshot.Hash, expectedHash, StringComparison.Ordinal))
                throw new IOException("Il TXT Pset e cambiato dopo il caricamento. "
                    + "Ricaricalo per aggiornare l’anteprima.");

            // Materialised once because the edits are walked twice, first for validation and then
            // for resolution.
            var edits = source.ToArray();
            foreach (var edit in edits)
            {
                // Validate returns an error message, or null when the parameter name is
                // acceptable.
                string invalid = IcpParameterNameRules.Validate(edit.Parameter);
                if (invalid != null) throw new InvalidDataException(invalid);
                // Tabs separate cells and CR/LF separate lines, so a control character in any
                // label would change the file's structure when written.
                if (!IcpValue.ValidLabel(edit.Set) || !IcpValue.ValidLabel(edit.Property)
                    || !IcpValue.ValidLabel(edit.DataType)
                    || (edit.Set + edit.Property + edit.DataType).Any(char.IsControl))
                    throw new InvalidDataException(
                        "Nome di Pset, proprieta o tipo non valido per l’aggiornamento del TXT.");
                // This TXT format uses a naked # as a comment marker. An
                // unquoted IFC name beginning with # would be dropped by a
                // correct reader, so it is rejected before VALVINO writes anything.
                if (edit.Property.StartsWith("#", StringComparison.Ordinal)
                    || edit.Property.Equals("PropertySet:",
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(
                        "Il nome della proprieta IFC viene interpretato come commento o intestazione "
                        + "dal formato TXT. Rinomina la proprieta nel viewer prima di importarla.");
            }

            // Each line keeps its own terminator, so untouched lines are reproduced byte for byte
            // in the rebuilt text.
            var lines = SplitLines(snapshot.Text);
            // Inserted lines reuse the first terminator found in the file; a file with no
            // terminator at all falls back to Environment.NewLine.
            string ending = lines.FirstOrDefault(line => line.Ending.Length > 0)?.Ending
                ?? Environment.NewLine;
            var rows = new List<Row>();
            var blocks = new List<Block>();
            Block currentBlock = null;
            for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
            {
                string trimmed = lines[lineIndex].Text.Trim();
                // Skipped lines still advance lineIndex, so row and block indexes stay real
                // line positions in lines.
                if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal)) continue;
                // Fields drops blank cells, so "\tArea\tAREA" becomes ["Area","AREA"]; column
                // positions are lost here, which is why SetTarget works on the raw line instead.
                string[] fields = Fields(trimmed);
                if (fields.Length == 0) continue;
                if (fields[0].Equals("PropertySet:", StringComparison.OrdinalIgnoreCase))
                {
                    // A header closes the previous block at its own line, so a block's End is the
                    // next header's index, or lines.Count for the last block.
                    if (currentBlock != null) currentBlock.End = lineIndex;
                    currentBlock = new Block
                    {
                        Start = lineIndex,
                        End = lines.Count,
                        Set = fields[1],
                        // The scope belongs to the whole block.
                        Instance = fields[2].StartsWith("I", StringComparison.OrdinalIgnoreCase)
                    };
                    blocks.Add(currentBlock);
                    continue;
                }
                // Lines with a single field outside a header carry no property and are ignored.
                if (fields.Length < 2) continue;
                // Index is the zero-based position in lines; edit.SourceLines are one-based and
                // are compared against Index + 1.
                rows.Add(new Row
                {
                    Index = lineIndex,
                    // For a flat property the Pset comes from the scopes above.
                    Set = currentBlock == null ? fields[0] : currentBlock.Set,
                    Property = currentBlock == null ? fields[1] : fields[0],
                    Flat = currentBlock == null,
                    // Headerless (ICP) lists behave like instance scope. Flat
                    // instance rows rely on headerless data sets, which the TXT
                    // format itself supports.
                    Instance = currentBlock == null || currentBlock.Instance
                });
            }

            // overrides maps a line index to its replacement text; additions maps a block End
            // index to rows emitted just before that line; newSets groups edits that match neither
            // a row nor a block.
            var overrides = new Dictionary<int, string>();
            var additions = new Dictionary<int, List<string>>();
            var newSets = new Dictionary<string, List<IcpPsetPropertyEdit>>(
                StringComparer.OrdinalIgnoreCase);
            // Remembers the first Parameter requested for each selector, so duplicate edits are
            // either skipped or rejected when they disagree.
            var resolvedSelectors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var edit in edits)
            {
                // READ uses this IFC identity; it must be checked pre-write.
                string selector = edit.Set + "\t" + edit.Property + "\t"
                    + string.Join(",", edit.SourceLines.OrderBy(value => value));
                string alreadyResolved;
                if (resolvedSelectors.TryGetValue(selector, out alreadyResolved))
                {
                    if (!string.Equals(alreadyResolved, edit.Parameter, StringComparison.Ordinal))
                        throw new InvalidDataException(
                            "La stessa proprieta richiede nomi Revit diversi.");
                    // An exact duplicate is skipped, so the same rows are not appended twice.
                    continue;
                }
                resolvedSelectors.Add(selector, edit.Parameter);
                // Only instance rows are candidates; an edit whose property exists only in a
                // non-instance block falls through to block appending or to a new set.
                var matching = rows.Where(row => row.Instance
                    && SameSet(row.Set, edit.Set)
                    && string.Equals(row.Property, edit.Property,
                        StringComparison.OrdinalIgnoreCase)
                    && (edit.SourceLines.Length == 0
                        || edit.SourceLines.Contains(row.Index + 1))).ToArray();
                if (edit.SourceLines.Length != 0 && matching.Length
                    != edit.SourceLines.Distinct().Count())
                    throw new InvalidDataException(
                        "La riga di associazione del TXT non corrisponde piu alla configurazione caricata.");
                if (matching.Length > 0)
                {
                    foreach (var row in matching)
                    {
                        // SetTarget edits the raw line, so the spacing of the other cells is kept.
                        string value = SetTarget(lines[row.Index].Text,
                            edit.Parameter, edit.DataType, row.Flat);
                        string existing;
                        // Two different selectors can reach the same row, e.g. ePset_X and Pset_X
                        // through SameSet; identical results are accepted, different ones throw.
                        if (overrides.TryGetValue(row.Index, out existing) && existing != value)
                            throw new InvalidDataException(
                                "Due proprieta richiedono modifiche incompatibili alla stessa riga del TXT.");
                        overrides[row.Index] = value;
                    }
                    continue;
                }

                // Every instance block for the set receives the row, not only the first one.
                var targetBlocks = blocks.Where(block => block.Instance
                    && SameSet(block.Set, edit.Set)).ToArray();
                if (targetBlocks.Length > 0)
                {
                    // Additions must follow the data of the same instance block;
                    // otherwise the next PropertySet header keeps them outside.
                    foreach (var block in targetBlocks)
                    {
                        List<string> rowsToAdd;
                        // Keyed by block.End, so the rows land directly before the next
                        // PropertySet header, or after the last line for the final block.
                        if (!additions.TryGetValue(block.End, out rowsToAdd))
                            additions[block.End] = rowsToAdd = new List<string>();
                        // The leading tab matches the block row layout Property, DataType,
                        // Parameter.
                        rowsToAdd.Add("\t" + edit.Property + "\t"
                            + edit.DataType + "\t" + edit.Parameter);
                    }
                    continue;
                }

                List<IcpPsetPropertyEdit> newSet;
                // The key is case-insensitive, so the first spelling of the set name becomes the
                // header of the new block.
                if (!newSets.TryGetValue(edit.Set, out newSet))
                    newSets[edit.Set] = newSet = new List<IcpPsetPropertyEdit>();
                newSet.Add(edit);
            }

            var builder = new StringBuilder();
            // Runs to lines.Count inclusive, so additions keyed at lines.Count are emitted after
            // the last original line.
            for (int index = 0; index <= lines.Count; index++)
            {
                List<string> rowsToAdd;
                if (additions.TryGetValue(index, out rowsToAdd))
                {
                    // Needed when the preceding text ends without a terminator, such as a last
                    // line that has no newline.
                    EnsureEnding(builder, ending);
                    // Distinct removes identical rows, e.g. ePset_X and Pset_X edits with the same
                    // property, type and parameter that target one block.
                    foreach (string row in rowsToAdd.Distinct(StringComparer.Ordinal))
                        builder.Append(row).Append(ending);
                }
                // The final pass only emits additions; there is no line at index lines.Count.
                if (index == lines.Count) break;
                string replacement;
                builder.Append(overrides.TryGetValue(index, out replacement)
                    ? replacement : lines[index].Text)
                    .Append(lines[index].Ending);
            }
            // New sets go after all original content, each preceded by a blank line, with instance
            // scope and the fixed entity list IfcObject,IfcProject.
            foreach (var created in newSets)
            {
                EnsureEnding(builder, ending);
                builder.Append(ending).Append("PropertySet:\t").Append(created.Key)
                    .Append("\tI\tIfcObject,IfcProject").Append(ending);
                foreach (var edit in created.Value)
                    builder.Append('\t').Append(edit.Property).Append('\t')
                        .Append(edit.DataType).Append('\t')
                        .Append(edit.Parameter).Append(ending);
            }

            string result = builder.ToString();
            // Verify compatibility with the product's own reader before
            // touching the copy on disk.
            using (var reader = new StringReader(result)) IcpPsetConfiguration.Read(reader);
            byte[] encoded = snapshot.Encode(result);
            // The limit applies to the encoded bytes: 8 × 1024 × 1024 = 8,388,608.
            if (encoded.Length > 8 * 1024 * 1024)
                throw new InvalidDataException("Il TXT aggiornato supererebbe il limite di 8 MiB.");
            return new IcpPsetFileUpdate(snapshot, encoded, edits.Length > 0);
        }

        /// <summary>
        /// Matches case-insensitively, or when requested starts with ePset_ and configured equals
        /// it without the leading e: "ePset_WallCommon" matches "Pset_WallCommon", but not the
        /// other way round.
        /// </summary>
        private static bool SameSet(string configured, string requested)
        {
            return string.Equals(configured, requested, StringComparison.OrdinalIgnoreCase)
                || (requested.StartsWith("ePset_", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(configured, requested.Substring(1),
                        StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Splits on tabs only; cells that are empty or hold only spaces are dropped, and the
        /// others are trimmed.
        /// </summary>
        private static string[] Fields(string text)
        {
            return text.Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(value => value.Trim()).Where(value => value.Length > 0).ToArray();
        }

        /// <summary>
        /// occupied lists the indexes of non-blank cells. In block rows the second occupied cell is
        /// the data type; in both layouts the third is the parameter. "\tArea\tAREA" (occupied
        /// {1,2}) becomes "\tArea\tTEXT\tParam"; flat rows keep their data type.
        /// </summary>
        private static string SetTarget(string text, string parameter,
            string dataType, bool flat)
        {
            var cells = text.Split('\t').ToList();
            int[] occupied = cells.Select((cell, index) => new { cell, index })
                .Where(item => !string.IsNullOrWhiteSpace(item.cell))
                .Select(item => item.index).ToArray();
            if (!flat && occupied.Length >= 2) cells[occupied[1]] = dataType;
            if (occupied.Length >= 3) cells[occupied[2]] = parameter;
            else
            {
                // Drop trailing empty cells, then append the parameter name.
                while (cells.Count > 0 && string.IsNullOrWhiteSpace(cells[cells.Count - 1]))
                    cells.RemoveAt(cells.Count - 1);
                cells.Add(parameter);
            }
            return string.Join("\t", cells);
        }

        /// <summary>
        /// Appends nothing to an empty builder or to one already ending in CR or LF.
        /// </summary>
        private static void EnsureEnding(StringBuilder text, string ending)
        {
            if (text.Length > 0 && text[text.Length - 1] != '\n'
                && text[text.Length - 1] != '\r') text.Append(ending);
        }

        /// <summary>
        /// Recognises CRLF, a lone CR and a lone LF. "a\r\nb" gives ("a","\r\n") and ("b",""); an
        /// empty string gives no lines, and a trailing terminator adds no empty line.
        /// </summary>
        private static List<Line> SplitLines(string text)
        {
            var result = new List<Line>();
            for (int start = 0; start < text.Length; )
            {
                int end = start;
                while (end < text.Length && text[end] != '\r' && text[end] != '\n') end++;
                int next = end;
                if (next < text.Length)
                {
                    // A CR directly followed by LF is taken as one two-character ending.
                    if (text[next++] == '\r' && next < text.Length && text[next] == '\n')
                        next++;
                }
                result.Add(new Line
                {
                    Text = text.Substring(start, end - start),
                    Ending = text.Substring(end, next - end)
                });
                start = next;
            }
            return result;
        }

        /// <summary>
        /// Single use. When CreatesNewCopy is false it returns after the hash check without
        /// writing, and applied stays false.
        /// </summary>
        internal void Apply()
        {
            if (completed || applied)
                throw new InvalidOperationException("Aggiornamento TXT gia utilizzato.");
            // Never overwrite a user-facing Shared Parameters file. The snapshot
            // is compared again immediately before the new copy is created.
            if (IcpTextFileSnapshot.Load(original.Path).Hash != original.Hash)
                throw new IOException(
                    "Il TXT Pset e stato modificato durante l’importazione.");
            if (!CreatesNewCopy) return;
            // Each attempt recomputes the next name, because another process may have taken the
            // previous one in the meantime.
            for (int attempt = 0; attempt < 32; attempt++)
            {
                // Catch even a change that happened after the pre-conflict
                // hash check and before this atomic claim.
                if (IcpTextFileSnapshot.Load(original.Path).Hash != original.Hash)
                    throw new IOException(
                        "Il TXT sorgente e stato modificato durante l’importazione. "
                        + "Ricarica l’ICP e la configurazione aggiornata.");
                string candidate = NextVersionPath(original.Path);
                FileStream claim;
                try
                {
                    // CreateNew closes the old Exists/Create race and also
                    // refuses an existing directory or reparse-point path.
                    claim = new FileStream(candidate, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None);
                }
                catch (IOException) when (File.Exists(candidate)
                    || Directory.Exists(candidate))
                {
                    continue;
                }
                try
                {
                    using (claim)
                    {
                        claim.Write(updated, 0, updated.Length);
                        // Flush(true) forces the bytes to disk before the last source check and
                        // before the path is published.
                        claim.Flush(true);
                    }
                    // The user's source TXT has priority: fail before this
                    // private copy is even returned to an ICP header update.
                    if (IcpTextFileSnapshot.Load(original.Path).Hash != original.Hash)
                        throw new IOException(
                            "Il TXT sorgente e stato modificato durante l’importazione. "
                            + "Ricarica l’ICP e la configurazione aggiornata.");
                }
                catch
                {
                    // On any failure in the write or the final check, the copy is deleted and the
                    // original exception is rethrown.
                    if (File.Exists(candidate)) File.Delete(candidate);
                    throw;
                }
                // Reached only after the write and the final hash check have both succeeded.
                UpdatedPath = candidate;
                applied = true;
                UpdatedLink = IcpPsetLink.New(candidate);
                return;
            }
            // All 32 attempts found their candidate name already taken.
            throw new IOException("Un altro programma sta creando versioni del TXT "
                                  + "nella stessa cartella. Riprova l’importazione.");
        }

        /// <summary>
        /// A source named like "Params_AGGIORNATO3" continues its own series: the stem becomes
        /// "Params" and highest starts at 3. The folder is then scanned for stem_AGGIORNATO[n].txt,
        /// the result is the maximum plus one, and the number is omitted when it is 1. Example:
        /// with only Params.txt the result is Params_AGGIORNATO.txt; once that exists it is
        /// Params_AGGIORNATO2.txt.
        /// </summary>
        private static string NextVersionPath(string source)
        {
            string directory = Path.GetDirectoryName(source);
            string stem = Path.GetFileNameWithoutExtension(source);
            var existing = Regex.Match(stem, "^(.+)_AGGIORNATO([0-9]*)$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            int highest = 0;
            if (existing.Success)
            {
                // A bare _AGGIORNATO suffix counts as copy 1.
                if (existing.Groups[2].Value.Length == 0) highest = 1;
                else if (!int.TryParse(existing.Groups[2].Value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out highest) || highest < 1)
                    throw new IOException(
                        "La numerazione del TXT sorgente non e valida o supera il limite supportato.");
                stem = existing.Groups[1].Value;
            }
            // The stem is escaped so its characters match literally; unlike the source match, this
            // one requires a .txt extension, compared case-insensitively.
            var suffix = new Regex("^" + Regex.Escape(stem)
                + "_AGGIORNATO([0-9]*)\\.txt$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Directories are counted too, matching the CreateNew retry that treats a directory as
            // a taken name.
            foreach (string item in Directory.EnumerateFileSystemEntries(directory))
            {
                var match = suffix.Match(Path.GetFileName(item));
                if (!match.Success) continue;
                int number = 1;
                if (match.Groups[1].Value.Length > 0 && (!int.TryParse(
                    match.Groups[1].Value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out number) || number < 1))
                    throw new IOException(
                        "Una versione TXT nella cartella ha una numerazione non valida o troppo grande.");
                highest = Math.Max(highest, number);
            }
            // Prevents highest + 1 from overflowing.
            if (highest == int.MaxValue)
                throw new IOException("La numerazione delle copie TXT ha raggiunto il limite supportato.");
            int candidateNumber = highest + 1;
            return Path.Combine(directory, stem + "_AGGIORNATO"
                + (candidateNumber == 1 ? ""
                    : candidateNumber.ToString(CultureInfo.InvariantCulture)) + ".txt");
        }

        internal void Complete() { completed = true; }

        /// <summary>
        /// Does nothing unless a copy was applied and not completed; if the copy is already gone,
        /// only the state is cleared.
        /// </summary>
        internal void Rollback()
        {
            if (!applied || completed) return;
            if (File.Exists(UpdatedPath))
            {
                // If an external process modified the new copy, VALVINO cannot
                // know whether its content is still authoritative. Leave it
                // untouched so a subsequently persisted ICP Pset path remains
                // usable and no newer data is discarded.
                if (IcpTextFileSnapshot.Load(UpdatedPath).Hash
                    != IcpTextFileSnapshot.Digest(updated))
                    throw new IOException(
                        "La nuova copia TXT e stata modificata da un altro programma ed e stata conservata: "
                        + UpdatedPath + ". Il TXT sorgente non e stato sovrascritto: " + original.Path);
                File.Delete(UpdatedPath);
            }
            applied = false;
            UpdatedPath = null;
            UpdatedLink = null;
        }
        public void Dispose() { }

        /// <summary>
        /// Line text without its terminator, plus the exact terminator (empty for an unterminated
        /// last line).
        /// </summary>
        private sealed class Line { internal string Text, Ending; }
        /// <summary>
        /// Index is the zero-based line position; Flat is true outside any block; Instance comes
        /// from the block scope and is true for flat rows.
        /// </summary>
        private sealed class Row
        {
            internal int Index;
            internal string Set, Property;
            internal bool Flat, Instance;
        }
        /// <summary>
        /// Start is the header line; End is exclusive, being the next header's index or
        /// lines.Count.
        /// </summary>
        private sealed class Block
        {
            internal int Start, End;
            internal string Set;
            internal bool Instance;
        }
    }

    /// <summary>
    /// Machine-local link between an ICP and the updated TXT copy it
    /// produced. The ICP remains immutable and the TXT remains outside the
    /// model.
    /// </summary>
    internal sealed class IcpPsetLink
    {
        /// <summary>
        /// Full path, or "" when New receives null or empty.
        /// </summary>
        internal string Path;
        /// <summary>
        /// Creation time in UTC, compared by Latest.
        /// </summary>
        internal DateTime UpdatedUtc;

        internal static IcpPsetLink New(string path)
        {
            return new IcpPsetLink
            {
                Path = string.IsNullOrEmpty(path) ? "" : System.IO.Path.GetFullPath(path),
                UpdatedUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// The local link wins only when it is strictly newer; equal times keep the model link, and
        /// if both are null the result is null.
        /// </summary>
        internal static IcpPsetLink Latest(IcpPsetLink model, IcpPsetLink local)
        {
            // A path already present in the model is authoritative until it
            // actually changes. A stale machine-local cache must never cause an
            // ICP to repeatedly switch back to an older private copy.
            return local != null && (model == null || local.UpdatedUtc > model.UpdatedUtc)
                ? local : model;
        }

        /// <summary>
        /// The file name is the digest of the UTF-8 model key plus .txt, so the key's own
        /// characters never appear in the name; root replaces the default AppData folder.
        /// </summary>
        internal static string CacheFile(string modelKey, string root = null)
        {
            string folder = root ?? System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "VALVINO BIM Composer", "ICP Pset links");
            return System.IO.Path.Combine(folder,
                IcpTextFileSnapshot.Digest(Encoding.UTF8.GetBytes(modelKey)) + ".txt");
        }

        /// <summary>
        /// A missing file gives null; a file over 16 KiB, not exactly two lines, with a timestamp
        /// not in round-trip "O" form, or with control characters in the path throws.
        /// </summary>
        internal static IcpPsetLink ReadCache(string modelKey, string root = null)
        {
            string file = CacheFile(modelKey, root);
            if (!File.Exists(file)) return null;
            if (new FileInfo(file).Length > 16 * 1024)
                throw new InvalidDataException("Collegamento TXT Pset salvato non valido.");
            string[] lines = File.ReadAllLines(file, Encoding.UTF8);
            DateTime saved;
            if (lines.Length != 2 || !DateTime.TryParseExact(lines[0], "O",
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out saved)
                || lines[1].Any(char.IsControl))
                throw new InvalidDataException("Collegamento TXT Pset salvato non valido.");
            // RoundtripKind keeps the offset or Z of the stored text, and the value is then
            // normalised to UTC.
            return new IcpPsetLink { Path = lines[1], UpdatedUtc = saved.ToUniversalTime() };
        }

        /// <summary>
        /// Line one is the "O" timestamp and line two the path, written as UTF-8 without BOM to a
        /// unique temporary file that then replaces or becomes the cache file.
        /// </summary>
        internal void SaveCache(string modelKey, string root = null)
        {
            string file = CacheFile(modelKey, root);
            string directory = System.IO.Path.GetDirectoryName(file);
            Directory.CreateDirectory(directory);
            string temporary = System.IO.Path.Combine(directory,
                System.IO.Path.GetFileName(file) + "."
                + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(temporary, UpdatedUtc.ToString("O",
                    CultureInfo.InvariantCulture) + "\n" + Path + "\n",
                    new UTF8Encoding(false));
                // Never lose the previous link if the write phase is
                // interrupted. A unique temporary file avoids collisions with
                // other VALVINO instances or dual-mode model windows.
                if (File.Exists(file)) File.Replace(temporary, file, null);
                else File.Move(temporary, file);
            }
            finally
            {
                // The temporary file is still present only after a failure; a successful Replace
                // or Move has already consumed it.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }
}
