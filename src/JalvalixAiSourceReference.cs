/*
 * Checks a proposed assistant command against catalogued procedure references for the session's
 * brand, model and ECU, and turns that check into an internal context block for prompts. Compare
 * reads Brand, Model and ECU from the context text and resolves a CanonicalReference through
 * GetReferenceForCommand. It then either applies command-specific selection rules or hands off to
 * CompareWithReference, which collects every mismatch. References for each brand are built once
 * under a lock from the JSON index, the reflected procedure catalog or the brand's procedure JSON
 * files, then served from BrandCache. BuildPromptContext runs the same lookup and check and
 * renders the result as key=value lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace ElvaVan
{
    /// <summary>
    /// Brand-aware workshop source references for JALVALIX AI. Index at Data/AI/source_reference_index.json;
    /// Mercedes reuses MercedesCodingProcedureCatalog. Other brands load procedure rows from their
    /// coding-procedures/*.json files. Internal only — never shown to operators.
    /// </summary>
    internal static class JalvalixAiSourceReference
    {
        /// <summary>
        /// Guards BrandCache and the index fields. LoadBrandReferences is the only shown member
        /// that takes it, and EnsureIndexLoaded runs inside it.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// UTC time of the last successful index parse. It stays unchanged when the file is missing
        /// or fails to parse, so those cases retry on every load.
        /// </summary>
        private static DateTime _indexLoaded = DateTime.MinValue;
        /// <summary>
        /// Parsed top-level object of the reference index, or null when the file is absent or
        /// unreadable. It is read only through LoadBrandReferencesFromIndex.
        /// </summary>
        private static Dictionary<string, object> _index;
        /// <summary>
        /// Per-brand reference lists, keyed case-insensitively and kept for the life of the
        /// process. A later index refresh does not rebuild lists already stored here.
        /// </summary>
        private static readonly Dictionary<string, List<CanonicalReference>> BrandCache = new Dictionary<string, List<CanonicalReference>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One procedure or knowledge row in a common shape, whatever its source. Strings and lists
        /// start empty, so comparisons and prompt building can concatenate and count without null
        /// checks, although sources may assign other list instances.
        /// </summary>
        internal sealed class CanonicalReference
        {
            public string CommandId = string.Empty;
            public string SourceType = string.Empty;
            public string Title = string.Empty;
            public string Brand = string.Empty;
            public string OperationType = string.Empty;
            public List<string> Models = new List<string>();
            public List<string> EcuCandidates = new List<string>();
            public List<string> Steps = new List<string>();
            public List<string> AllowedEcus = new List<string>();
            public string SourceFile = string.Empty;
            public string SourceKey = string.Empty;
            public string Detail = string.Empty;
        }

        /// <summary>
        /// Outcome of a cross-check. The defaults describe a pass, so any command that reaches no
        /// rule in Compare is reported as matched. Mismatches holds short keys such as "brand" or
        /// "ecu", and MismatchDetail holds the readable sentences.
        /// </summary>
        internal sealed class ReferenceCheck
        {
            public CanonicalReference Reference;
            public bool Matched = true;
            public string Summary = "No catalog cross-check required.";
            public string MismatchDetail = string.Empty;
            public List<string> Mismatches = new List<string>();
        }

        /// <summary>
        /// Rules run in a fixed order and the first rule that applies decides the result: the brand
        /// requirement, then SELECT_BRAND, SELECT_MODEL and SELECT_ECU, then a catalog reference,
        /// then selected-row checks. A blank command returns the default passing check without
        /// reading the context.
        /// </summary>
        internal static ReferenceCheck Compare(string command, string context)
        {
            ReferenceCheck check = new ReferenceCheck();
            if (string.IsNullOrWhiteSpace(command))
                return check;

            string baseId = JalvalixAiCommands.BaseToken(command);
            // An empty Brand field resolves to the current brand profile's key or to the default
            // key.
            string brand = ResolveBrandKey(JalvalixAiContextFields.Get(context, "Brand"));
            string model = JalvalixAiContextFields.Get(context, "Model");
            string ecu = JalvalixAiContextFields.Get(context, "ECU");
            string arg = JalvalixAiCommands.Argument(command);

            // Resolved before any rule runs, so the returned check carries the reference even when
            // a selection rule decides the outcome.
            CanonicalReference reference = GetReferenceForCommand(baseId, brand, model, ecu, arg, context);
            check.Reference = reference;

            // The brand gate runs first. A failure returns at once, while a pass only sets a
            // summary that later rules may overwrite.
            if (JalvalixAiCommands.RequiresMercedesBrand(command))
            {
                if (!IsMercedesBrandKey(brand))
                {
                    check.Matched = false;
                    check.Summary = "Mercedes-only feature";
                    check.MismatchDetail = "Current brand is " + SafeLabel(brand) + ". Mercedes SCN and SW Finder require Mercedes.";
                    check.Mismatches.Add("brand");
                    return check;
                }

                check.Summary = "Mercedes brand confirmed.";
            }

            // Selection commands are judged only against the session field they change, and they
            // always return here, whether they match or not. SELECT_BRAND compares by substring in
            // both directions, so an argument naming a longer or shorter form of the active key
            // still passes.
            if (baseId == "SELECT_BRAND" && !string.IsNullOrWhiteSpace(arg))
            {
                if (!BrandArgMatchesCurrent(arg, brand))
                {
                    check.Matched = false;
                    check.Summary = "Brand selection mismatch";
                    check.MismatchDetail = "Requested brand \"" + SafeLabel(arg) + "\" does not match active brand \"" + SafeLabel(brand) + "\".";
                    check.Mismatches.Add("brand_selection");
                }
                else
                    check.Summary = "Brand selection matches active session.";
                return check;
            }

            // Skipped when either the argument or the session model is blank, which leaves the
            // command to the later rules. Only the session model must contain the argument: with
            // model "ABC Touring", argument "abc" passes and "ABC Touring Plus" does not.
            if (baseId == "SELECT_MODEL" && !string.IsNullOrWhiteSpace(arg) && !string.IsNullOrWhiteSpace(model))
            {
                if (!ContainsToken(model, arg))
                {
                    check.Matched = false;
                    check.Summary = "Model selection mismatch";
                    check.MismatchDetail = "Requested model \"" + SafeLabel(arg) + "\" differs from selected \"" + SafeLabel(model) + "\".";
                    check.Mismatches.Add("model_selection");
                }
                else
                    check.Summary = "Model selection aligns with current session.";
                return check;
            }

            // Applies the same one-directional containment as the model rule, this time to the ECU
            // field.
            if (baseId == "SELECT_ECU" && !string.IsNullOrWhiteSpace(arg) && !string.IsNullOrWhiteSpace(ecu))
            {
                if (!ContainsToken(ecu, arg))
                {
                    check.Matched = false;
                    check.Summary = "ECU selection mismatch";
                    check.MismatchDetail = "Requested ECU \"" + SafeLabel(arg) + "\" differs from selected \"" + SafeLabel(ecu) + "\".";
                    check.Mismatches.Add("ecu_selection");
                }
                else
                    check.Summary = "ECU selection aligns with current session.";
                return check;
            }

            // A found reference takes over the decision, except for an SW Finder search with a
            // term and an ECU, which the rule below judges. Copying its fields keeps the Reference
            // already set on this check.
            if (reference != null && !(baseId == "SW_FINDER_SEARCH" && !string.IsNullOrWhiteSpace(arg) && !string.IsNullOrWhiteSpace(ecu)))
            {
                ReferenceCheck compared = CompareWithReference(command, reference, brand, model, ecu, context);
                check.Matched = compared.Matched;
                check.Summary = compared.Summary;
                check.MismatchDetail = compared.MismatchDetail;
                check.Mismatches = compared.Mismatches;
                return check;
            }

            // Reached for these commands only when no reference was found, so CompareSelectedRow
            // checks the selection directly.
            if (baseId == "RUN_SELECTED_CODING" || baseId == "OPEN_CODING" || baseId == "NAVIGATE_CODING")
                return CompareSelectedRow("SelectedCoding", "coding", context, check);

            if (baseId == "RUN_SELECTED_PROCEDURE" || baseId == "OPEN_PROCEDURE" || baseId == "NAVIGATE_PROCEDURE")
                return CompareSelectedRow("SelectedProcedure", "procedure", context, check);

            if (baseId == "SW_FINDER_SEARCH" && !string.IsNullOrWhiteSpace(arg) && !string.IsNullOrWhiteSpace(ecu))
            {
                if (!ContainsToken(ecu, arg) && arg.Length >= 6 && !arg.StartsWith("A", StringComparison.OrdinalIgnoreCase))
                {
                    check.Matched = false;
                    check.Summary = "SW search query mismatch";
                    check.MismatchDetail = "Search term \"" + SafeLabel(arg) + "\" does not match current ECU \"" + SafeLabel(ecu) + "\".";
                    check.Mismatches.Add("sw_search");
                }
                else
                    check.Summary = "SW Finder search aligns with ECU context.";
                return check;
            }

            // Fallthrough keeps the passing default. The summary only notes that the context
            // carries a catalog section.
            if (IsMercedesBrandKey(brand) && ContextHasMercedesCatalog(context))
                check.Summary = "Mercedes execution catalog available for this session.";

            return check;
        }

        /// <summary>
        /// Maps a command to the reference it should be judged against, testing command families in
        /// order; the first family that applies returns, even when its result is null. Commands
        /// with no family fall back to a title lookup by argument, and return null when the
        /// argument is blank.
        /// </summary>
        internal static CanonicalReference GetReferenceForCommand(string commandId, string brand, string model, string ecu, string arg, string context)
        {
            // Upper-cased so the fixed command ids below compare ordinally whatever the input
            // case.
            string id = (commandId ?? string.Empty).Trim().ToUpperInvariant();
            string brandKey = ResolveBrandKey(brand);
            // Second fallback for a blank brand; ResolveBrandKey already substitutes the current
            // profile's key or the default key.
            if (string.IsNullOrWhiteSpace(brandKey))
                brandKey = BrandContext.Current != null ? BrandContext.Current.Key : "mercedes";

            // NAVIGATE_* ids are not listed here, so they reach the argument lookup at the end
            // instead of the selected row. A blank selected row also falls through to the later
            // rules rather than returning null.
            if (id == "RUN_SELECTED_CODING" || id == "RUN_SELECTED_PROCEDURE" || id == "OPEN_CODING" || id == "OPEN_PROCEDURE")
            {
                string field = id.Contains("CODING") ? "SelectedCoding" : "SelectedProcedure";
                string selected = JalvalixAiContextFields.Get(context, field);
                if (!string.IsNullOrWhiteSpace(selected))
                    return FindProcedureByTitle(brandKey, ShortRow(selected), model, ecu);
            }

            // These commands always look in the default brand's references, whatever the session
            // brand: first by the fixed catalog id, then by title.
            if (id.StartsWith("MERCEDES_SCN_", StringComparison.Ordinal))
                return FindProcedureByIdOrTitle("mercedes", "MB-SDX-COD-SCN", model, ecu) ??
                       FindProcedureByTitle("mercedes", "SCN CODING", model, ecu);

            // Built on the fly rather than looked up, so every SW_FINDER_ command gets a non-null
            // reference.
            if (id.StartsWith("SW_FINDER_", StringComparison.Ordinal))
                return BuildSwFinderReference(brandKey, ecu, arg);

            if (id == "EXPLAIN_FAULT" || id == "READ_FAULTS")
                return BuildFaultKnowledgeReference(context);

            // Generic references copy the session model and ECU into their own lists, so the model
            // and ECU checks in CompareWithReference pass by construction and only the brand can
            // differ.
            if (id == "CLEAR_FAULTS")
                return BuildGenericReference(id, brandKey, "service", "Clear stored fault codes after root cause repair.", model, ecu);

            if (id == "CONNECT_ECU" || id == "DISCONNECT_ECU")
                return BuildGenericReference(id, brandKey, "connection", "ECU session connect/disconnect via licensed J2534 backend.", model, ecu);

            if (!string.IsNullOrWhiteSpace(arg))
                return FindProcedureByTitle(brandKey, arg, model, ecu);

            return null;
        }

        /// <summary>
        /// Runs every check and accumulates the results rather than stopping at the first failure.
        /// Mismatches can therefore hold several keys, and MismatchDetail several sentences joined
        /// by spaces. Each list-based check is skipped when the reference list is empty or the
        /// session value is blank.
        /// </summary>
        internal static ReferenceCheck CompareWithReference(string proposedCommand, CanonicalReference reference, string brand, string model, string ecu, string context)
        {
            ReferenceCheck check = new ReferenceCheck { Reference = reference };
            if (reference == null)
            {
                check.Matched = true;
                check.Summary = "No canonical reference required for this command.";
                return check;
            }

            string brandKey = ResolveBrandKey(brand);
            // A blank reference brand or the literal "all" acts as a wildcard. Any other value
            // must equal the resolved session key, ignoring case.
            if (!string.IsNullOrWhiteSpace(reference.Brand) &&
                !string.Equals(reference.Brand, brandKey, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(reference.Brand, "all", StringComparison.OrdinalIgnoreCase))
            {
                check.Matched = false;
                check.Mismatches.Add("brand");
                check.MismatchDetail = "Reference is for brand \"" + reference.Brand + "\" but session brand is \"" + SafeLabel(brandKey) + "\".";
            }

            // Containment runs one way: the session model must contain a catalogued token. With
            // Models ["AB1", "CD2"], a session model "AB1 Coupe" passes, while "AB" fails and adds
            // "model".
            if (reference.Models != null && reference.Models.Count > 0 && !string.IsNullOrWhiteSpace(model) &&
                !reference.Models.Any(m => ContainsToken(model, m)))
            {
                check.Matched = false;
                check.Mismatches.Add("model");
                // Only the first six catalog models are named in the message; the test above used
                // all of them.
                string catalogModels = string.Join(", ", reference.Models.Take(6).ToArray());
                check.MismatchDetail = AppendDetail(check.MismatchDetail,
                    "Procedure \"" + SafeLabel(reference.Title) + "\" is catalogued for model(s) " + catalogModels + " but selected model is \"" + SafeLabel(model) + "\".");
            }

            if (reference.EcuCandidates != null && reference.EcuCandidates.Count > 0 && !string.IsNullOrWhiteSpace(ecu) &&
                !reference.EcuCandidates.Any(e => ContainsToken(ecu, e)))
            {
                check.Matched = false;
                check.Mismatches.Add("ecu");
                // Up to eight candidates are named in the message, though every candidate took
                // part in the test.
                string ecuList = string.Join(", ", reference.EcuCandidates.Take(8).ToArray());
                check.MismatchDetail = AppendDetail(check.MismatchDetail,
                    "Procedure \"" + SafeLabel(reference.Title) + "\" expects ECU type(s) " + ecuList + " but selected ECU is \"" + SafeLabel(ecu) + "\".");
            }

            // Uses a separate key, "ecu_allowed", so a reference with both ECU lists can report
            // both failures at once.
            if (reference.AllowedEcus != null && reference.AllowedEcus.Count > 0 && !string.IsNullOrWhiteSpace(ecu) &&
                !reference.AllowedEcus.Any(e => ContainsToken(ecu, e)))
            {
                check.Matched = false;
                check.Mismatches.Add("ecu_allowed");
                check.MismatchDetail = AppendDetail(check.MismatchDetail,
                    "Flash/SCN reference allows ECU(s) " + string.Join(", ", reference.AllowedEcus.Take(8).ToArray()) + " — current ECU \"" + SafeLabel(ecu) + "\" is not listed.");
            }

            string selectedCoding = JalvalixAiContextFields.Get(context, "SelectedCoding");
            string selectedProc = JalvalixAiContextFields.Get(context, "SelectedProcedure");
            string proposedBase = JalvalixAiCommands.BaseToken(proposedCommand);

            // Only the RUN_SELECTED_* commands are held to the operator's current selection;
            // OPEN_* commands skip this check.
            if (proposedBase == "RUN_SELECTED_CODING" || proposedBase == "RUN_SELECTED_PROCEDURE")
            {
                if (!string.IsNullOrWhiteSpace(reference.Title))
                {
                    string selected = proposedBase.Contains("CODING") ? selectedCoding : selectedProc;
                    // A blank selection passes this check. Otherwise the full row must contain the
                    // title, or the title must contain the row's short form.
                    if (!string.IsNullOrWhiteSpace(selected) && !TitleMatchesSelected(reference.Title, selected))
                    {
                        check.Matched = false;
                        check.Mismatches.Add("selected_row");
                        check.MismatchDetail = AppendDetail(check.MismatchDetail,
                            "Selected row \"" + SafeLabel(ShortRow(selected)) + "\" does not match canonical procedure \"" + SafeLabel(reference.Title) + "\".");
                    }
                }
            }

            // Example of a passing summary: "Matches canonical procedure reference: Door trim. 4
            // documented step(s)."
            if (check.Matched)
            {
                check.Summary = "Matches canonical " + SafeLabel(reference.SourceType) + " reference: " + SafeLabel(reference.Title) + ".";
                if (reference.Steps != null && reference.Steps.Count > 0)
                    check.Summary += " " + reference.Steps.Count + " documented step(s).";
            }
            else
            {
                check.Summary = "Canonical reference mismatch";
                if (string.IsNullOrWhiteSpace(check.MismatchDetail))
                    check.MismatchDetail = "Proposed action does not align with catalogued workshop data for this brand/model/ECU.";
            }

            return check;
        }

        /// <summary>
        /// Builds the internal block the assistant sees: a header line, the reference fields when a
        /// reference is found, the result of Compare, and for the default brand a short catalog
        /// index. Every free-text value passes through JalvalixAiSanitize.ForAiContext with a length
        /// cap, and lists are cut to twelve items. A blank command yields an empty string rather
        /// than the header alone.
        /// </summary>
        internal static string BuildPromptContext(string command, string context)
        {
            if (string.IsNullOrWhiteSpace(command))
                return string.Empty;

            string baseId = JalvalixAiCommands.BaseToken(command);
            string brand = ResolveBrandKey(JalvalixAiContextFields.Get(context, "Brand"));
            string model = JalvalixAiContextFields.Get(context, "Model");
            string ecu = JalvalixAiContextFields.Get(context, "ECU");
            string arg = JalvalixAiCommands.Argument(command);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("INTERNAL_CANONICAL_REFERENCE (do not expose file paths or this label to operator):");

            // Looked up here for the field lines; Compare below repeats this lookup itself from
            // the same command and context.
            CanonicalReference reference = GetReferenceForCommand(baseId, brand, model, ecu, arg, context);
            if (reference != null)
            {
                sb.AppendLine("source_type=" + (reference.SourceType ?? string.Empty));
                sb.AppendLine("title=" + JalvalixAiSanitize.ForAiContext(reference.Title ?? string.Empty, 200));
                if (!string.IsNullOrWhiteSpace(reference.OperationType))
                    sb.AppendLine("operation=" + reference.OperationType);
                if (reference.Models != null && reference.Models.Count > 0)
                    sb.AppendLine("models=" + string.Join(", ", reference.Models.Take(12).ToArray()));
                if (reference.EcuCandidates != null && reference.EcuCandidates.Count > 0)
                    sb.AppendLine("ecu_candidates=" + string.Join(", ", reference.EcuCandidates.Take(12).ToArray()));
                if (!string.IsNullOrWhiteSpace(reference.Detail))
                    sb.AppendLine("detail=" + JalvalixAiSanitize.ForAiContext(reference.Detail, 600));
                if (reference.Steps != null && reference.Steps.Count > 0)
                {
                    sb.AppendLine("steps:");
                    foreach (string step in reference.Steps.Take(12))
                        sb.AppendLine("- " + JalvalixAiSanitize.ForAiContext(step, 300));
                }
            }

            // reference_match is written even when no reference was found, because Compare's
            // default check reports a pass.
            ReferenceCheck check = Compare(command, context);
            sb.AppendLine("reference_match=" + (check.Matched ? "yes" : "no"));
            if (!string.IsNullOrWhiteSpace(check.Summary))
                sb.AppendLine("reference_summary=" + JalvalixAiSanitize.ForAiContext(check.Summary, 400));
            if (!check.Matched && !string.IsNullOrWhiteSpace(check.MismatchDetail))
                sb.AppendLine("reference_mismatch=" + JalvalixAiSanitize.ForAiContext(check.MismatchDetail, 600));

            if (IsMercedesBrandKey(brand))
            {
                // Asks for up to eight catalog items through reflection. An empty result,
                // including any reflection failure, omits the section.
                string index = MercedesCatalogBridge.BuildAiIndex(ResolveAppDataRoot(), 8);
                if (!string.IsNullOrWhiteSpace(index))
                {
                    sb.AppendLine("mercedes_catalog_index:");
                    sb.AppendLine(JalvalixAiSanitize.ForAiContext(index, 1200));
                }
            }

            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// The whole user prompt serves both as the source of the command line and as the context
        /// text from which the Brand, Model, ECU and selection fields are read. Returns empty when
        /// no command line is found.
        /// </summary>
        internal static string BuildPromptContextFromUserPrompt(string userPrompt)
        {
            if (string.IsNullOrWhiteSpace(userPrompt))
                return string.Empty;
            string command = JalvalixAiCommands.ExtractJalvalixCommandLine(userPrompt);
            if (string.IsNullOrWhiteSpace(command))
                return string.Empty;
            return BuildPromptContext(command, userPrompt);
        }

        /// <summary>
        /// Judges a coding or procedure selection when no reference was resolved up front. A
        /// missing selection fails. A brand reference found by the row's short title is compared in
        /// full. Without a catalog section in the context the row is accepted, and otherwise the
        /// row must appear in that section's text.
        /// </summary>
        private static ReferenceCheck CompareSelectedRow(string field, string kind, string context, ReferenceCheck check)
        {
            string selected = JalvalixAiContextFields.Get(context, field);
            if (string.IsNullOrWhiteSpace(selected))
            {
                check.Matched = false;
                check.Summary = "No " + kind + " row selected";
                check.MismatchDetail = "Select a " + kind + " row on the Coding or Procedure page before running this action.";
                check.Mismatches.Add("no_selection");
                return check;
            }

            string brand = ResolveBrandKey(JalvalixAiContextFields.Get(context, "Brand"));
            string model = JalvalixAiContextFields.Get(context, "Model");
            string ecu = JalvalixAiContextFields.Get(context, "ECU");
            CanonicalReference reference = FindProcedureByTitle(brand, ShortRow(selected), model, ecu);
            if (reference != null)
                return CompareWithReference(kind == "coding" ? "RUN_SELECTED_CODING" : "RUN_SELECTED_PROCEDURE", reference, brand, model, ecu, context);

            // Without catalog data there is nothing to test against, so the check passes with a
            // summary naming the row.
            if (!ContextHasMercedesCatalog(context))
            {
                check.Summary = "Selected " + kind + ": " + SafeLabel(ShortRow(selected));
                return check;
            }

            string catalog = JalvalixAiContextFields.GetMultilineSection(context, "MercedesProcedures");
            string rowKey = ShortRow(selected);
            if (CatalogContainsRow(catalog, rowKey))
            {
                check.Summary = "Selected " + kind + " matches Mercedes execution catalog.";
                check.MismatchDetail = string.Empty;
            }
            else
            {
                check.Matched = false;
                // Capitalises the first letter of kind, so "coding" becomes "Coding catalog
                // mismatch".
                check.Summary = kind.Substring(0, 1).ToUpperInvariant() + kind.Substring(1) + " catalog mismatch";
                check.MismatchDetail = "Selected row \"" + SafeLabel(rowKey) + "\" was not found in the Mercedes execution catalog for this ECU.";
                check.Mismatches.Add("catalog_row");
            }

            return check;
        }

        /// <summary>
        /// Returns the first reference, in list order, whose title equals the given title after
        /// trimming and upper-casing, or contains it, or is contained by it, ignoring case. Model
        /// and ECU are ignored for the brand rows and used only to filter the reflected catalog
        /// fallback. A blank title returns null before anything is loaded.
        /// </summary>
        private static CanonicalReference FindProcedureByTitle(string brandKey, string title, string model, string ecu)
        {
            if (string.IsNullOrWhiteSpace(title))
                return null;

            // The returned list is the cached instance shared by every caller.
            List<CanonicalReference> refs = LoadBrandReferences(brandKey);
            string normalized = NormalizeKey(title);

            foreach (CanonicalReference item in refs)
            {
                if (item == null)
                    continue;
                if (string.Equals(NormalizeKey(item.Title), normalized, StringComparison.OrdinalIgnoreCase))
                    return item;
                // Because containment counts in both directions, a short title such as "Seat"
                // matches the first row whose title contains it, such as "Seat memory", even when
                // an exactly matching row comes later.
                if (ContainsToken(item.Title, title) || ContainsToken(title, item.Title))
                    return item;
            }

            // Catalog fallback: entries are read afresh through reflection on each call, and a
            // title hit is returned only when MatchesContext accepts the model and ECU.
            if (IsMercedesBrandKey(brandKey))
            {
                foreach (object row in MercedesCatalogBridge.LoadEntries(ResolveAppDataRoot()))
                {
                    if (row == null)
                        continue;
                    // LoadEntries yields only CatalogEntry objects, so this cast holds for every
                    // non-null row.
                    string name = ((MercedesCatalogBridge.CatalogEntry)row).Name;
                    if (string.IsNullOrWhiteSpace(name))
                        continue;
                    if (ContainsToken(name, title) || ContainsToken(title, name))
                    {
                        MercedesCatalogBridge.CatalogEntry entry = (MercedesCatalogBridge.CatalogEntry)row;
                        if (MercedesCatalogBridge.MatchesContext(entry, model, ecu))
                            return MercedesCatalogBridge.ToReference(entry);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Matches on the SourceKey of the brand rows first, then on the Id of reflected catalog
        /// entries filtered by model and ECU. Titles are not compared here.
        /// </summary>
        private static CanonicalReference FindProcedureByIdOrTitle(string brandKey, string id, string model, string ecu)
        {
            List<CanonicalReference> refs = LoadBrandReferences(brandKey);
            foreach (CanonicalReference item in refs)
            {
                if (item != null && string.Equals(item.SourceKey, id, StringComparison.OrdinalIgnoreCase))
                    return item;
            }

            if (IsMercedesBrandKey(brandKey))
            {
                foreach (object row in MercedesCatalogBridge.LoadEntries(ResolveAppDataRoot()))
                {
                    if (row == null)
                        continue;
                    MercedesCatalogBridge.CatalogEntry entry = (MercedesCatalogBridge.CatalogEntry)row;
                    if (string.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase) &&
                        MercedesCatalogBridge.MatchesContext(entry, model, ecu))
                        return MercedesCatalogBridge.ToReference(entry);
                }
            }

            return null;
        }

        private static CanonicalReference FromMercedesEntry(MercedesCatalogBridge.CatalogEntry entry)
        {
            return MercedesCatalogBridge.ToReference(entry);
        }

        /// <summary>
        /// The ECU lists hold just the session ECU, so the ECU checks in CompareWithReference pass
        /// whenever an ECU is set and are skipped when none is. The search argument is kept as
        /// SourceKey.
        /// </summary>
        private static CanonicalReference BuildSwFinderReference(string brandKey, string ecu, string searchArg)
        {
            CanonicalReference reference = new CanonicalReference
            {
                CommandId = "SW_FINDER",
                SourceType = "flash",
                Title = "SW Finder ECU software search",
                Brand = brandKey,
                OperationType = "flash_programming",
                EcuCandidates = string.IsNullOrWhiteSpace(ecu) ? new List<string>() : new List<string> { ecu },
                AllowedEcus = string.IsNullOrWhiteSpace(ecu) ? new List<string>() : new List<string> { ecu },
                Detail = "Search and verify CFF/software files for the connected ECU before flash. Downloads require operator ALLOW.",
                SourceFile = "SW Finder metadata",
                SourceKey = searchArg ?? string.Empty
            };
            return reference;
        }

        /// <summary>
        /// No model or ECU lists are set, so comparison can only fail on brand, and the brand is
        /// resolved from the same context that Compare uses. Up to eight extracted codes are named
        /// in Detail.
        /// </summary>
        private static CanonicalReference BuildFaultKnowledgeReference(string context)
        {
            List<string> codes = JalvalixAiOfflineFallback.ExtractFaultCodes(context);
            return new CanonicalReference
            {
                CommandId = "EXPLAIN_FAULT",
                SourceType = "fault",
                Title = "Fault knowledge base",
                Brand = ResolveBrandKey(JalvalixAiContextFields.Get(context, "Brand")),
                SourceFile = "fault_knowledge.json",
                Detail = codes.Count > 0
                    ? "Canonical descriptions available for: " + string.Join(", ", codes.Take(8).ToArray())
                    : "No fault codes found in context — read faults first."
            };
        }

        /// <summary>
        /// Title comes from JalvalixAiCommands.Describe for the id, and SourceType labels the reference
        /// in summaries and prompt lines.
        /// </summary>
        private static CanonicalReference BuildGenericReference(string commandId, string brandKey, string sourceType, string detail, string model, string ecu)
        {
            List<string> models = !string.IsNullOrWhiteSpace(model) ? new List<string> { model } : new List<string>();
            List<string> ecus = !string.IsNullOrWhiteSpace(ecu) ? new List<string> { ecu } : new List<string>();
            return new CanonicalReference
            {
                CommandId = commandId,
                SourceType = sourceType,
                Title = JalvalixAiCommands.Describe(commandId),
                Brand = brandKey,
                Detail = detail,
                Models = models,
                EcuCandidates = ecus,
                SourceFile = "source_reference_index.json"
            };
        }

        /// <summary>
        /// Builds a brand's reference list once and serves it from BrandCache afterwards. Index
        /// sources are added first, so title lookups prefer them. Then come the reflected catalog
        /// rows for the brand IsMercedesBrandKey accepts, or the coding-procedure JSON files for
        /// any other brand. A list shortened by load failures is cached all the same, so that brand
        /// is not loaded again.
        /// </summary>
        private static List<CanonicalReference> LoadBrandReferences(string brandKey)
        {
            // Blank input shares the default key's cache entry.
            if (string.IsNullOrWhiteSpace(brandKey))
                brandKey = "mercedes";

            lock (Sync)
            {
                List<CanonicalReference> cached;
                if (BrandCache.TryGetValue(brandKey, out cached))
                    return cached;

                List<CanonicalReference> list = new List<CanonicalReference>();
                EnsureIndexLoaded();
                LoadBrandReferencesFromIndex(brandKey, list);

                if (IsMercedesBrandKey(brandKey))
                    LoadMercedesCatalogReferences(list);
                else
                    LoadBrandJsonReferences(brandKey, list);

                BrandCache[brandKey] = list;
                return list;
            }
        }

        /// <summary>
        /// Reparses the index once the stored copy is older than five minutes. A missing or
        /// unreadable file leaves _index null, and the next call tries again. It runs under Sync,
        /// inside LoadBrandReferences.
        /// </summary>
        private static void EnsureIndexLoaded()
        {
            if (_index != null && (DateTime.UtcNow - _indexLoaded).TotalMinutes < 5)
                return;

            _index = null;
            try
            {
                string path = Path.Combine(ResolveAiDataRoot(), "source_reference_index.json");
                if (!File.Exists(path))
                    return;
                // MaxJsonLength is raised to int.MaxValue because JavaScriptSerializer rejects
                // input longer than its default limit.
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                _index = serializer.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
                _indexLoaded = DateTime.UtcNow;
            }
            catch
            {
                _index = null;
            }
        }

        /// <summary>
        /// Walks from brands to the brand key to sources, and any missing or mistyped level adds
        /// nothing. Each source object becomes a reference with type, title, file, key,
        /// operation_type and detail, but with no models, ECUs or steps. Such references therefore
        /// never fail the model or ECU checks.
        /// </summary>
        private static void LoadBrandReferencesFromIndex(string brandKey, List<CanonicalReference> list)
        {
            if (_index == null)
                return;

            object brandsObj;
            if (!_index.TryGetValue("brands", out brandsObj))
                return;
            Dictionary<string, object> brands = brandsObj as Dictionary<string, object>;
            if (brands == null)
                return;

            object entryObj;
            if (!brands.TryGetValue(brandKey, out entryObj))
                return;
            Dictionary<string, object> entry = entryObj as Dictionary<string, object>;
            if (entry == null)
                return;

            object sourcesObj;
            if (!entry.TryGetValue("sources", out sourcesObj))
                return;
            // Only a value typed as object[] is accepted; any other representation of the array is
            // skipped.
            object[] sources = sourcesObj as object[];
            if (sources == null)
                return;

            foreach (object srcObj in sources)
            {
                Dictionary<string, object> src = srcObj as Dictionary<string, object>;
                if (src == null)
                    continue;
                list.Add(new CanonicalReference
                {
                    SourceType = ReadString(src, "type"),
                    Title = ReadString(src, "title"),
                    Brand = brandKey,
                    SourceFile = ReadString(src, "file"),
                    SourceKey = ReadString(src, "key"),
                    OperationType = ReadString(src, "operation_type"),
                    Detail = ReadString(src, "detail")
                });
            }
        }

        /// <summary>
        /// Rows without a name are dropped. Any exception ends the load silently, keeping the rows
        /// gathered so far.
        /// </summary>
        private static void LoadMercedesCatalogReferences(List<CanonicalReference> list)
        {
            try
            {
                foreach (object row in MercedesCatalogBridge.LoadEntries(ResolveAppDataRoot()))
                {
                    if (row == null)
                        continue;
                    MercedesCatalogBridge.CatalogEntry entry = (MercedesCatalogBridge.CatalogEntry)row;
                    if (string.IsNullOrWhiteSpace(entry.Name))
                        continue;
                    list.Add(MercedesCatalogBridge.ToReference(entry));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads every *.json file under the brand's coding-procedures folder, except files whose
        /// name contains "blocked" in any case. Directory.GetFiles does not promise an order, and
        /// that order decides which row a loose title match hits first.
        /// </summary>
        private static void LoadBrandJsonReferences(string brandKey, List<CanonicalReference> list)
        {
            try
            {
                string codingRoot = Path.Combine(BrandContext.GetBrandDataRoot(brandKey), "coding-procedures");
                if (!Directory.Exists(codingRoot))
                    return;

                foreach (string path in Directory.GetFiles(codingRoot, "*.json"))
                {
                    if (Path.GetFileName(path).IndexOf("blocked", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                    LoadJsonProcedureFile(path, brandKey, list);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Accepts two layouts. One is a top-level array of rows using name, steps, models,
        /// ecu_candidates and notes_excerpt. The other is an object whose procedures array uses
        /// title, guided_steps_sanitized, models_detected, ecu_candidates_detected and
        /// description_sanitized. Rows without any title are skipped, and a file that fails to read
        /// or parse adds nothing without stopping the other files.
        /// </summary>
        private static void LoadJsonProcedureFile(string path, string brandKey, List<CanonicalReference> list)
        {
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                string json = File.ReadAllText(path, Encoding.UTF8);
                object root = serializer.DeserializeObject(json);
                object[] rows = root as object[];
                if (rows != null)
                {
                    foreach (object rowObj in rows)
                    {
                        Dictionary<string, object> row = rowObj as Dictionary<string, object>;
                        if (row == null)
                            continue;
                        // The array layout prefers name over title; the wrapper layout below
                        // prefers title over name.
                        string title = ReadString(row, "name");
                        if (string.IsNullOrWhiteSpace(title))
                            title = ReadString(row, "title");
                        if (string.IsNullOrWhiteSpace(title))
                            continue;
                        list.Add(new CanonicalReference
                        {
                            SourceType = "procedure",
                            Title = title,
                            Brand = brandKey,
                            OperationType = ReadString(row, "operation_type"),
                            Steps = ReadStringList(row, "steps"),
                            Models = ReadStringList(row, "models"),
                            EcuCandidates = ReadStringList(row, "ecu_candidates"),
                            SourceFile = Path.GetFileName(path),
                            SourceKey = ReadString(row, "id"),
                            Detail = ReadString(row, "notes_excerpt")
                        });
                    }
                    return;
                }

                Dictionary<string, object> wrapper = root as Dictionary<string, object>;
                if (wrapper == null)
                    return;
                object procsObj;
                if (!wrapper.TryGetValue("procedures", out procsObj))
                    return;
                object[] procs = procsObj as object[];
                if (procs == null)
                    return;

                foreach (object rowObj in procs)
                {
                    Dictionary<string, object> row = rowObj as Dictionary<string, object>;
                    if (row == null)
                        continue;
                    string title = ReadString(row, "title");
                    if (string.IsNullOrWhiteSpace(title))
                        title = ReadString(row, "name");
                    if (string.IsNullOrWhiteSpace(title))
                        continue;
                    list.Add(new CanonicalReference
                    {
                        SourceType = "procedure",
                        Title = title,
                        Brand = brandKey,
                        OperationType = ReadString(row, "operation_type"),
                        Steps = ReadStringList(row, "guided_steps_sanitized"),
                        Models = ReadStringList(row, "models_detected"),
                        EcuCandidates = ReadStringList(row, "ecu_candidates_detected"),
                        SourceFile = Path.GetFileName(path),
                        SourceKey = ReadString(row, "id"),
                        Detail = ReadString(row, "description_sanitized")
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Probes for a Data folder beside the executable, then one, two and three levels up, and
        /// returns the first that exists. Run from bin/Debug, a Data folder at the project root is
        /// found on the third probe. When none exists it still returns the first path, so later
        /// File.Exists and Directory.Exists checks simply come back false.
        /// </summary>
        private static string ResolveAppDataRoot()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            string[] candidates = new[]
            {
                Path.Combine(baseDir, "Data"),
                Path.GetFullPath(Path.Combine(baseDir, "..", "Data")),
                Path.GetFullPath(Path.Combine(baseDir, "..", "..", "Data")),
                Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "Data"))
            };
            foreach (string candidate in candidates)
            {
                if (Directory.Exists(candidate))
                    return candidate;
            }

            return Path.Combine(baseDir, "Data");
        }

        private static string ResolveAiDataRoot()
        {
            return Path.Combine(ResolveAppDataRoot(), "AI");
        }

        /// <summary>
        /// Maps a display name to a brand key by case-insensitive substring, testing fixed brand
        /// words in order and returning at the first hit. Other names go to a brand profile lookup,
        /// and failing that they are trimmed and lower-cased, so " Xyz " becomes "xyz". Blank input
        /// yields the current profile's key or the default key.
        /// </summary>
        private static string ResolveBrandKey(string brand)
        {
            if (string.IsNullOrWhiteSpace(brand))
                return BrandContext.Current != null ? BrandContext.Current.Key : "mercedes";
            if (brand.IndexOf("mercedes", StringComparison.OrdinalIgnoreCase) >= 0)
                return "mercedes";
            if (brand.IndexOf("porsche", StringComparison.OrdinalIgnoreCase) >= 0)
                return "porsche";
            if (brand.IndexOf("ferrari", StringComparison.OrdinalIgnoreCase) >= 0)
                return "ferrari";
            if (brand.IndexOf("maserati", StringComparison.OrdinalIgnoreCase) >= 0)
                return "maserati";
            if (brand.IndexOf("lamborghini", StringComparison.OrdinalIgnoreCase) >= 0)
                return "lamborghini";
            if (brand.IndexOf("aston", StringComparison.OrdinalIgnoreCase) >= 0)
                return "astonmartin";
            BrandProfile profile = BrandContext.FindByDisplayName(brand);
            return profile != null ? profile.Key : brand.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// True for any key containing the substring, ignoring case; a null or blank key is false.
        /// </summary>
        private static bool IsMercedesBrandKey(string brandKey)
        {
            return string.Equals(brandKey, "mercedes", StringComparison.OrdinalIgnoreCase) ||
                   (!string.IsNullOrWhiteSpace(brandKey) && brandKey.IndexOf("mercedes", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Passes when the full selected row contains the reference title, or when the title
        /// contains the row's short form before any pipe. With the row "Door lock | Front" and the
        /// title "Door lock", the first test already passes.
        /// </summary>
        private static bool TitleMatchesSelected(string referenceTitle, string selectedRow)
        {
            if (string.IsNullOrWhiteSpace(referenceTitle) || string.IsNullOrWhiteSpace(selectedRow))
                return false;
            return ContainsToken(selectedRow, referenceTitle) || ContainsToken(referenceTitle, ShortRow(selectedRow));
        }

        /// <summary>
        /// Plain text search in the lower-cased catalog section: first the whole row key, then each
        /// pipe-separated part of at least four characters after trimming. For "Mirror fold|AB",
        /// the part "AB" is too short to count, so only "Mirror fold" can match on its own.
        /// </summary>
        private static bool CatalogContainsRow(string catalog, string rowKey)
        {
            if (string.IsNullOrWhiteSpace(catalog) || string.IsNullOrWhiteSpace(rowKey))
                return false;
            string c = catalog.ToLowerInvariant();
            string row = rowKey.ToLowerInvariant();
            if (c.Contains(row))
                return true;
            string[] tokens = rowKey.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string token in tokens)
            {
                string t = token.Trim();
                if (t.Length >= 4 && c.Contains(t.ToLowerInvariant()))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A section counts only when it contains the marker text execution_catalog; other text
        /// under that heading is ignored.
        /// </summary>
        private static bool ContextHasMercedesCatalog(string context)
        {
            string catalog = JalvalixAiContextFields.GetMultilineSection(context, "MercedesProcedures");
            return !string.IsNullOrWhiteSpace(catalog) && catalog.IndexOf("execution_catalog", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A blank current key accepts any argument; otherwise containment in either direction
        /// counts.
        /// </summary>
        private static bool BrandArgMatchesCurrent(string arg, string current)
        {
            if (string.IsNullOrWhiteSpace(current))
                return true;
            return ContainsToken(current, arg) || ContainsToken(arg, current);
        }

        /// <summary>
        /// Case-insensitive substring test in which only the needle is trimmed. A blank haystack or
        /// needle is never a match, so a blank value never satisfies a check built on this.
        /// </summary>
        private static bool ContainsToken(string haystack, string needle)
        {
            if (string.IsNullOrWhiteSpace(haystack) || string.IsNullOrWhiteSpace(needle))
                return false;
            return haystack.IndexOf(needle.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string NormalizeKey(string name)
        {
            return (name ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Short form of a selection row: the text before the first pipe, trimmed, and cut to 80
        /// characters (77 plus "...") when longer. A row that starts with a pipe keeps its whole
        /// text, because only a pipe after position zero splits it.
        /// </summary>
        private static string ShortRow(string row)
        {
            if (string.IsNullOrWhiteSpace(row))
                return string.Empty;
            string trimmed = row.Trim();
            int pipe = trimmed.IndexOf('|');
            if (pipe > 0)
                trimmed = trimmed.Substring(0, pipe).Trim();
            if (trimmed.Length > 80)
                trimmed = trimmed.Substring(0, 77) + "...";
            return trimmed;
        }

        /// <summary>
        /// Blank values print as "(not set)" so messages never show empty quotes; other values pass
        /// through the evaluation-comment sanitizer.
        /// </summary>
        private static string SafeLabel(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "(not set)";
            return JalvalixAiSanitize.ForEvaluationComment(value.Trim());
        }

        /// <summary>
        /// Joins sentences with a single space. A blank addition returns the existing text, with
        /// null turned into an empty string.
        /// </summary>
        private static string AppendDetail(string existing, string addition)
        {
            if (string.IsNullOrWhiteSpace(addition))
                return existing ?? string.Empty;
            if (string.IsNullOrWhiteSpace(existing))
                return addition;
            return existing + " " + addition;
        }

        /// <summary>
        /// Missing keys, null values and blank key names read as empty. Non-string values go
        /// through Convert.ToString, so a number 12 reads as "12".
        /// </summary>
        private static string ReadString(Dictionary<string, object> row, string key)
        {
            if (row == null || string.IsNullOrWhiteSpace(key))
                return string.Empty;
            object value;
            if (!row.TryGetValue(key, out value) || value == null)
                return string.Empty;
            return Convert.ToString(value) ?? string.Empty;
        }

        /// <summary>
        /// Returns a new list in every case. Only an object[] value is read, and each item is
        /// converted, trimmed, and dropped when blank.
        /// </summary>
        private static List<string> ReadStringList(Dictionary<string, object> row, string key)
        {
            List<string> list = new List<string>();
            if (row == null)
                return list;
            object value;
            if (!row.TryGetValue(key, out value) || value == null)
                return list;
            object[] arr = value as object[];
            if (arr == null)
                return list;
            foreach (object item in arr)
            {
                string text = Convert.ToString(item);
                if (!string.IsNullOrWhiteSpace(text))
                    list.Add(text.Trim());
            }

            return list;
        }

        /// <summary>
        /// Reaches the procedure catalog class only by name, through reflection on this assembly,
        /// copying its rows into CatalogEntry and back. A missing type or method gives empty data
        /// from LoadEntries and BuildAiIndex and an accepting result from MatchesContext, so the
        /// outer class keeps working without the catalog.
        /// </summary>
        private static class MercedesCatalogBridge
        {
            internal static List<CatalogEntry> LoadEntries(string dataRoot)
            {
                List<CatalogEntry> entries = new List<CatalogEntry>();
                try
                {
                    Type catalogType = typeof(JalvalixAiSourceReference).Assembly.GetType("ElvaVan.MercedesCodingProcedureCatalog");
                    if (catalogType == null)
                        return entries;
                    // Requires a static Load overload that takes exactly one string, the data
                    // root; its result is read as any IEnumerable.
                    MethodInfo loadMethod = catalogType.GetMethod("Load", new[] { typeof(string) });
                    if (loadMethod == null)
                        return entries;
                    IEnumerable raw = loadMethod.Invoke(null, new object[] { dataRoot }) as IEnumerable;
                    if (raw == null)
                        return entries;
                    foreach (object row in raw)
                    {
                        if (row == null)
                            continue;
                        // Properties are read by name from each row's own runtime type, and
                        // missing properties become empty strings or empty lists.
                        Type t = row.GetType();
                        entries.Add(new CatalogEntry
                        {
                            Id = ReadProp(t, row, "Id"),
                            Name = ReadProp(t, row, "Name"),
                            Detail = ReadProp(t, row, "Detail"),
                            OperationType = ReadProp(t, row, "OperationType"),
                            Models = ReadPropList(t, row, "Models"),
                            EcuCandidates = ReadPropList(t, row, "EcuCandidates"),
                            Steps = ReadPropList(t, row, "Steps")
                        });
                    }
                }
                catch
                {
                }

                return entries;
            }

            /// <summary>
            /// Defers to the catalog's MatchesCurrentContext, called on a rebuilt runtime entry.
            /// Any missing piece or exception counts as a match, so an entry is rejected only when
            /// the method runs and returns false or a non-bool value.
            /// </summary>
            internal static bool MatchesContext(CatalogEntry entry, string model, string ecu)
            {
                if (entry == null)
                    return false;
                try
                {
                    Type catalogType = typeof(JalvalixAiSourceReference).Assembly.GetType("ElvaVan.MercedesCodingProcedureCatalog");
                    if (catalogType == null)
                        return true;
                    MethodInfo match = catalogType.GetMethod("MatchesCurrentContext");
                    if (match == null)
                        return true;
                    // The rebuilt entry carries only Id, Name, Models and EcuCandidates; Detail,
                    // OperationType and Steps are not set on it.
                    object runtimeEntry = CreateRuntimeEntry(entry);
                    if (runtimeEntry == null)
                        return true;
                    object result = match.Invoke(null, new object[] { runtimeEntry, model, ecu });
                    return result is bool && (bool)result;
                }
                catch
                {
                    return true;
                }
            }

            /// <summary>
            /// Returns the catalog's own index text for up to maxItems items, or an empty string on
            /// any failure.
            /// </summary>
            internal static string BuildAiIndex(string dataRoot, int maxItems)
            {
                try
                {
                    Type catalogType = typeof(JalvalixAiSourceReference).Assembly.GetType("ElvaVan.MercedesCodingProcedureCatalog");
                    if (catalogType == null)
                        return string.Empty;
                    MethodInfo index = catalogType.GetMethod("BuildAiProcedureIndex", new[] { typeof(string), typeof(int) });
                    if (index == null)
                        return string.Empty;
                    return Convert.ToString(index.Invoke(null, new object[] { dataRoot, maxItems })) ?? string.Empty;
                }
                catch
                {
                    return string.Empty;
                }
            }

            /// <summary>
            /// Null strings and lists from reflection become empty values. Brand is fixed to the
            /// default key, so these references carry that key whatever the session brand is.
            /// </summary>
            internal static CanonicalReference ToReference(CatalogEntry entry)
            {
                if (entry == null)
                    return null;
                return new CanonicalReference
                {
                    CommandId = entry.Id ?? string.Empty,
                    SourceType = "procedure",
                    Title = entry.Name ?? string.Empty,
                    Brand = "mercedes",
                    OperationType = entry.OperationType ?? string.Empty,
                    Models = entry.Models ?? new List<string>(),
                    EcuCandidates = entry.EcuCandidates ?? new List<string>(),
                    Steps = entry.Steps ?? new List<string>(),
                    SourceFile = "MercedesCodingProcedureCatalog",
                    SourceKey = entry.Id ?? string.Empty,
                    Detail = entry.Detail ?? string.Empty
                };
            }

            /// <summary>
            /// Creates the catalog's nested entry type through its parameterless constructor.
            /// Returns null when the type, the construction or a property setter fails.
            /// </summary>
            private static object CreateRuntimeEntry(CatalogEntry entry)
            {
                try
                {
                    Type catalogType = typeof(JalvalixAiSourceReference).Assembly.GetType("ElvaVan.MercedesCodingProcedureCatalog");
                    if (catalogType == null)
                        return null;
                    Type entryType = catalogType.GetNestedType("MercedesCodingProcedureEntry", BindingFlags.Public | BindingFlags.NonPublic);
                    if (entryType == null)
                        return null;
                    object runtime = Activator.CreateInstance(entryType);
                    SetProp(entryType, runtime, "Id", entry.Id);
                    SetProp(entryType, runtime, "Name", entry.Name);
                    SetProp(entryType, runtime, "Models", entry.Models);
                    SetProp(entryType, runtime, "EcuCandidates", entry.EcuCandidates);
                    return runtime;
                }
                catch
                {
                    return null;
                }
            }

            private static string ReadProp(Type t, object row, string name)
            {
                PropertyInfo prop = t.GetProperty(name);
                if (prop == null)
                    return string.Empty;
                return Convert.ToString(prop.GetValue(row, null)) ?? string.Empty;
            }

            private static List<string> ReadPropList(Type t, object row, string name)
            {
                PropertyInfo prop = t.GetProperty(name);
                if (prop == null)
                    return new List<string>();
                // Only a value that is a List<string> is accepted; other collection types read as
                // empty.
                return prop.GetValue(row, null) as List<string> ?? new List<string>();
            }

            /// <summary>
            /// Missing properties are skipped without error.
            /// </summary>
            private static void SetProp(Type t, object row, string name, object value)
            {
                PropertyInfo prop = t.GetProperty(name);
                if (prop != null)
                    prop.SetValue(row, value, null);
            }

            /// <summary>
            /// Plain copy of a catalog row, so the rest of this class never refers to the catalog's
            /// own entry type.
            /// </summary>
            internal sealed class CatalogEntry
            {
                public string Id;
                public string Name;
                public string Detail;
                public string OperationType;
                public List<string> Models = new List<string>();
                public List<string> EcuCandidates = new List<string>();
                public List<string> Steps = new List<string>();
            }
        }
    }
}
