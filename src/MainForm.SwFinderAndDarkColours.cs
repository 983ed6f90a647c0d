/*
 * Gives the assistant three software-finder actions (open the dialog, search and download) and a
 * text summary of the current control-unit context. It also holds the dark theme colours, a menu
 * colour table built from them, and plain data holders used elsewhere in the form. The finder
 * methods work out the ECU name and model the same way: they take the catalog ECU or current
 * vehicle when one is set. Otherwise the summary falls back to the combo text, and search and
 * download fall back to empty strings. Search and download both pass the same two hint lines to
 * RecommendMatch, so a download without a usable token takes the recommended match.
 */
using System;
using System.IO.Compression;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds key=value lines for the assistant: the suggested query, the finder's own context
        /// summary, and the recommended match when there is one. Any exception from these calls is
        /// caught and written as a SwFinderError line. Lines appended before the failure stay in
        /// the returned text.
        /// </summary>
        private string BuildAiSwFinderSummary()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                // Prefers the catalog ECU's display name and falls back to the combo box text. A
                // missing combo gives an empty string rather than null.
                string ecu = ReleaseUiText(_currentCatalogEcu != null ? DisplayEcuName(_currentCatalogEcu) : Convert.ToString(_ecuCombo != null ? _ecuCombo.Text : string.Empty));
                string model = ReleaseUiText(_currentVehicle != null ? _currentVehicle.name : Convert.ToString(_modelCombo != null ? _modelCombo.Text : string.Empty));
                string vin = CurrentVinOrEmpty();
                sb.AppendLine("SwFinderSuggestedQuery=" + JalvalixSwFinder.BuildSuggestedQuery(ecu, model, vin, CollectSwFinderInfoLines(), CollectSwFinderParameterLines()));
                sb.AppendLine(JalvalixSwFinder.BuildAiContextSummary());
                // The recommendation gets only the ECU and model as hints, while the suggested
                // query above also takes the VIN, info lines and parameter lines.
                JalvalixSwFinderResult rec = JalvalixSwFinder.RecommendMatch(ecu, model, CollectSwFinderHintLines(ecu, model));
                // Example output: SwFinderRecommended=#3 Name (date). The bracketed date is left
                // out when DateText is blank, and a null Name prints as nothing.
                if (rec != null)
                    sb.AppendLine("SwFinderRecommended=#" + rec.Index + " " + (rec.Name ?? string.Empty) + (string.IsNullOrWhiteSpace(rec.DateText) ? string.Empty : " (" + rec.DateText + ")"));
            }
            catch (Exception ex)
            {
                // The exception message goes through JalvalixAiSanitize.ForUserDisplay before it
                // reaches the returned text.
                sb.AppendLine("SwFinderError=" + JalvalixAiSanitize.ForUserDisplay(ex.Message));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lazily yields the ECU and then the model, in that order and unchanged. Empty or null
        /// values are passed on, not skipped.
        /// </summary>
        private static IEnumerable<string> CollectSwFinderHintLines(string ecu, string model)
        {
            yield return ecu;
            yield return model;
        }

        /// <summary>
        /// Returns a fixed confirmation once the dialog call returns. The text does not depend on
        /// what context the dialog actually found.
        /// </summary>
        private string JalvalixAiOpenSwFinder()
        {
            OpenSwFinderDialog();
            return "SW Finder dialog opened with ECU context pre-filled.";
        }

        private string JalvalixAiSwFinderSearch(string arg)
        {
            // A null argument counts as empty. Example: "  ab " trims to "ab", which has length 2,
            // so the default query built from the current context replaces it.
            string query = (arg ?? string.Empty).Trim();
            if (query.Length < 4)
                query = BuildSwFinderDefaultQuery();
            // Checked again because the default query can itself be shorter than four characters,
            // for example when there is no ECU context.
            if (query.Length < 4)
                return "SW Finder search needs at least " + 4 + " characters. Connect ECU / read parameters for better hints.";

            JalvalixSwFinderSearchResponse r = JalvalixSwFinder.Search(query);
            // When the failed response carries no Error text, a generic message is returned
            // instead.
            if (!r.Ok)
                return r.Error ?? "SW Finder search failed.";

            // Unlike the summary, this path has no combo-box fallback. With no catalog ECU or
            // vehicle, both hints are empty strings.
            string ecu = ReleaseUiText(_currentCatalogEcu != null ? DisplayEcuName(_currentCatalogEcu) : string.Empty);
            string model = ReleaseUiText(_currentVehicle != null ? _currentVehicle.name : string.Empty);
            JalvalixSwFinderResult rec = JalvalixSwFinder.RecommendMatch(ecu, model, CollectSwFinderHintLines(ecu, model));
            string text = JalvalixSwFinder.FormatResultsForUser(r.Results);
            // The recommended line is added only when there are at least two results. With a
            // single result the text is just the formatted list.
            if (rec != null && r.Results.Count > 1)
                text += Environment.NewLine + Environment.NewLine + "Recommended match: #" + rec.Index + " — " + (rec.Name ?? string.Empty);
            return text;
        }

        private string JalvalixAiSwFinderDownload(string arg)
        {
            // The argument is first matched as a token against the finder's results. If that gives
            // nothing, the recommended match for the current ECU and model is used instead.
            JalvalixSwFinderResult sel = JalvalixSwFinder.FindByToken(arg);
            if (sel == null)
            {
                string ecu = ReleaseUiText(_currentCatalogEcu != null ? DisplayEcuName(_currentCatalogEcu) : string.Empty);
                string model = ReleaseUiText(_currentVehicle != null ? _currentVehicle.name : string.Empty);
                sel = JalvalixSwFinder.RecommendMatch(ecu, model, CollectSwFinderHintLines(ecu, model));
            }
            // Reached only when neither the token nor the recommendation produced a result.
            if (sel == null)
                return "No SW Finder result to download. Run SW_FINDER_SEARCH first.";

            // Saves into the folder returned by DownloadsDirectory. On success, a null FileName is
            // reported as "file".
            JalvalixSwFinderDownloadResponse r = JalvalixSwFinder.Download(sel, JalvalixSwFinder.DownloadsDirectory());
            if (!r.Ok)
                return r.Error ?? "Download failed.";
            return "Downloaded ECU software file: " + (r.FileName ?? "file") + " to workshop downloads folder.";
        }

        /// <summary>
        /// Greys rise in value from DarkBase (32) through panel (38), input (46) and button (56).
        /// Each layer of controls is therefore drawn a little lighter than the one behind it.
        /// </summary>
        private static readonly Color DarkBase = Color.FromArgb(32, 32, 36);
        private static readonly Color DarkPanel = Color.FromArgb(38, 38, 43);
        private static readonly Color DarkInput = Color.FromArgb(46, 46, 52);
        private static readonly Color DarkButton = Color.FromArgb(56, 56, 63);
        private static readonly Color DarkButtonBorder = Color.FromArgb(92, 92, 100);
        private static readonly Color DarkGridLine = Color.FromArgb(62, 62, 68);
        private static readonly Color DarkHeader = Color.FromArgb(50, 50, 56);
        private static readonly Color DarkSelection = Color.FromArgb(66, 88, 122);
        /// <summary>
        /// Not readonly and starts as Color.Empty, so unlike the other colours it can be assigned
        /// at run time.
        /// </summary>
        private static Color _darkTextBrand = Color.Empty;
        private static readonly Color DarkSubtleText = Color.FromArgb(180, 180, 184);
        private static readonly Color DarkLink = Color.FromArgb(120, 170, 255);
        private static readonly Color DarkHover = Color.FromArgb(70, 70, 78);
        private static readonly Color DarkPressed = Color.FromArgb(84, 84, 94);
        private static readonly Color DarkZebra = Color.FromArgb(54, 54, 60);
        /// <summary>
        /// Button cells reuse the header colour rather than having a value of their own, so
        /// changing DarkHeader changes both.
        /// </summary>
        private static readonly Color DarkBtnCell = DarkHeader;
        private static readonly Color DarkDisabledBack = Color.FromArgb(44, 44, 50);
        private static readonly Color DarkDisabledText = Color.FromArgb(140, 140, 146);

        /// <summary>
        /// Status colours are light, saturated tones set against the dark greys above.
        /// </summary>
        private static readonly Color DarkLockedRed = Color.FromArgb(255, 110, 110);

        private static readonly Color DarkVerifiedGreen = Color.FromArgb(120, 220, 120);
        private static readonly Color DarkMapOrange = Color.FromArgb(255, 180, 90);
        private static readonly Color DarkCandidateGold = Color.FromArgb(235, 205, 95);
        private static readonly Color DarkSimBlue = Color.FromArgb(120, 180, 255);
        /// <summary>
        /// Five fixed text colours, indexed by position; the first entry is a light grey.
        /// </summary>
        private static readonly Color[] DarkTextPalette = new[] { Color.FromArgb(230, 230, 230), Color.FromArgb(176, 0, 0), Color.FromArgb(212, 175, 55), Color.FromArgb(0, 111, 98), Color.FromArgb(92, 143, 214) };

        /// <summary>
        /// One sample of a recorded live value, with the Min and Max limits stored next to the
        /// value.
        /// </summary>
        private sealed class LiveRecordPoint
        {
            public DateTime Time { get; set; }

            public string Name { get; set; }

            public double Value { get; set; }

            public string Unit { get; set; }

            public double Min { get; set; }

            public double Max { get; set; }

            // The graph's name for Name; points are only ever created with Name.
            public string Parameter { get { return Name; } set { Name = value; } }

            // Nothing sets recommended bounds yet; NaN lets the graph fall back to observed values.
            public double RecommendedMin { get; set; } = double.NaN;

            public double RecommendedMax { get; set; } = double.NaN;
        }

        /// <summary>
        /// Plain record of one executed action for a report. Every field except Time is free text.
        /// </summary>
        private sealed class ExecutedReportEvent
        {
            public DateTime Time;
            public string Type;
            public string Name;
            public string Mode;
            public string Ecu;
            public string Tx;
            public string Rx;
            public string Result;
            public string Details;
        }

        /// <summary>
        /// One step of a fault-finding flow. Choices is not initialised here, so it is null until
        /// assigned.
        /// </summary>
        private sealed class FaultFindingStep
        {
            public string Title;
            public string Action;
            public string Details;
            public string Result;
            public List<string> Choices;
        }

        /// <summary>
        /// A possible action ranked by Score. Source is typed as object, so callers must cast it
        /// back to whatever they stored.
        /// </summary>
        private sealed class FaultFindingActionCandidate
        {
            public bool Cycle;
            public string Name;
            public string Description;
            public string License;
            public int Score;
            public object Source;
        }

        /// <summary>
        /// A candidate live parameter ranked by Score. RowIndex keeps its position in a table of
        /// parameters.
        /// </summary>
        private sealed class FaultFindingLiveParamCandidate
        {
            public string Name;
            public string Value;
            public string Unit;
            public string Address;
            public int RowIndex;
            public int Score;
        }

        /// <summary>
        /// Public settable properties in the shape JavaScriptSerializer can fill from a JSON index.
        /// Property names must match the keys.
        /// </summary>
        private sealed class WorkshopFaultFindingIndex
        {
            public string version { get; set; }
            public List<WorkshopManualDocument> documents { get; set; }
        }

        /// <summary>
        /// None of the keyword or hint lists are initialised here, so a document read without them
        /// has null lists.
        /// </summary>
        private sealed class WorkshopManualDocument
        {
            public string title { get; set; }
            public string model { get; set; }
            public string ecuName { get; set; }
            public string category { get; set; }
            public string supplier { get; set; }
            public string platform { get; set; }
            public string document { get; set; }
            public string sourceFile { get; set; }
            public string type { get; set; }
            public string pageHint { get; set; }
            public string ecuId { get; set; }
            public string chassisCode { get; set; }
            public string motronicVersion { get; set; }
            public string summary { get; set; }
            public List<string> modelKeywords { get; set; }
            public List<string> systemKeywords { get; set; }
            public List<string> faultKeywords { get; set; }
            public List<string> wiringHints { get; set; }
        }

        /// <summary>
        /// Describes one function run: the command hex (start, stop, payload and trailer), its
        /// protocol, and its time limits in milliseconds. It also has fields for a
        /// continuous-command loop and the operator's final result. Several flags share a single
        /// declaration, and every list starts null.
        /// </summary>
        private sealed class SafeFunctionPlan
        {
            public bool Cycle, SafeCandidate, Dangerous, HasVerifiedCommand, IsKwp71Command, StandardAllowed, ProgrammingCodingProcedure;
            public bool MapMissing;
            public bool RequiresRestrictedWorkshopMapMissing;
            public string Name;
            public string Reference;
            public string Safety;
            public string Mode;
            public string Reason;
            public string Tier;
            public string MapMissingReason;
            public bool ProOnly;
            public string StartHex;
            public string StopHex;
            public string EvidenceStatus;
            public string EvidenceSource;
            public string CommandSource;
            public string CommandKind;
            public string CommandProtocol;
            public int MaxRunMs;
            public int TimeoutMs;
            public string CommandType;
            public string PayloadHex;
            public string TrailerHex;
            public string Sequence;
            public string ProcedureGroup;
            public List<string> ProcedureSteps;
            public List<ProcedurePromptDef> ProcedurePrompts;
            public List<string> ProcedureAnswers;
            public List<string> ProcedurePossibleResults;
            public string ProcedureMethod;
            public string ProcedureMethodSource;
            public bool ContinuousCommandLoopHandled, ContinuousCommandTxSent;
            public int ContinuousCommandTxCount;
            public string OperatorFinalResult;
        }

        /// <summary>
        /// One row of the guided-procedure view. Steps starts null and DiscoveryMatches starts at
        /// zero.
        /// </summary>
        private sealed class GuidedProcedureUiRow
        {
            public string Name;
            public string Category;
            public string License;
            public string Detail;
            public List<string> Steps;
            public int DiscoveryMatches;
            public string Source;
            public string MercedesProcedureId;
            public string ExposureMode;
            public string OperationType;
        }

        /// <summary>
        /// Starts with Status "Missing", empty strings and empty lists, so a result that is never
        /// filled in still reads as not detected. Evidence and Warnings are readonly references,
        /// but items can still be added to them.
        /// </summary>
        private sealed class NativeProviderDetectionResult
        {
            public bool Detected;
            public bool J2534ProviderDetected;
            public bool FileOrFolderDetected;
            public string Profile = String.Empty;
            public string CommunicationMode = String.Empty;
            public string Status = "Missing";
            public string Summary = String.Empty;
            public readonly List<string> Evidence = new List<string>();
            public readonly List<string> Warnings = new List<string>();
        }

        /// <summary>
        /// Ties one fault definition to the vehicle, ECU and definition file path it came from.
        /// </summary>
        private sealed class SimulationFaultChoice
        {
            public VehicleItem Vehicle;
            public EcuCatalogItem Ecu;
            public string DefinitionPath;
            public FaultDef Fault;
        }

        private sealed class IsoRouteOption
        {
            public string Id;
            public string Display;
            public string InitBytes;
            /// <summary>
            /// Nullable, so an option can leave the slow-init address unset.
            /// </summary>
            public byte? SlowInitAddress;

            /// <summary>
            /// Falls back from Display to Id and then to an empty string, so the text shown for an
            /// option is never null.
            /// </summary>
            public override string ToString()
            {
                return Display ?? Id ?? String.Empty;
            }
        }

        /// <summary>
        /// Feeds the dark greys into the Windows Forms professional renderer. Backgrounds use
        /// DarkPanel, borders and separators use DarkGridLine, hovered items use DarkSelection and
        /// pressed items use DarkHeader. Each gradient gets the same colour at both ends, so it
        /// draws flat.
        /// </summary>
        private sealed class DarkModeColorTable : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground
            {
                get { return DarkPanel; }
            }

            public override Color MenuBorder
            {
                get { return DarkGridLine; }
            }

            /// <summary>
            /// The hover border uses the same colour as the hover fill, so a highlighted item shows
            /// no separate outline.
            /// </summary>
            public override Color MenuItemBorder
            {
                get { return DarkSelection; }
            }

            public override Color MenuItemSelected
            {
                get { return DarkSelection; }
            }

            public override Color MenuItemSelectedGradientBegin
            {
                get { return DarkSelection; }
            }

            public override Color MenuItemSelectedGradientEnd
            {
                get { return DarkSelection; }
            }

            /// <summary>
            /// Pressed menu items use the header grey, which is darker than the selection blue, so
            /// a click looks different from a hover.
            /// </summary>
            public override Color MenuItemPressedGradientBegin
            {
                get { return DarkHeader; }
            }

            public override Color MenuItemPressedGradientEnd
            {
                get { return DarkHeader; }
            }

            public override Color MenuStripGradientBegin
            {
                get { return DarkPanel; }
            }

            public override Color MenuStripGradientEnd
            {
                get { return DarkPanel; }
            }

            public override Color ImageMarginGradientBegin
            {
                get { return DarkPanel; }
            }

            public override Color ImageMarginGradientMiddle
            {
                get { return DarkPanel; }
            }

            public override Color ImageMarginGradientEnd
            {
                get { return DarkPanel; }
            }

            public override Color ToolStripGradientBegin
            {
                get { return DarkPanel; }
            }

            public override Color ToolStripGradientMiddle
            {
                get { return DarkPanel; }
            }

            public override Color ToolStripGradientEnd
            {
                get { return DarkPanel; }
            }

            public override Color StatusStripGradientBegin
            {
                get { return DarkPanel; }
            }

            public override Color StatusStripGradientEnd
            {
                get { return DarkPanel; }
            }

            /// <summary>
            /// Both separator edges use one colour, so a separator draws as a single flat line
            /// instead of a two-tone groove.
            /// </summary>
            public override Color SeparatorDark
            {
                get { return DarkGridLine; }
            }

            public override Color SeparatorLight
            {
                get { return DarkGridLine; }
            }
        }
    }
}
