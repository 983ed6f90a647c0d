/*
 * Sorts catalogue actuator and cycle definitions into SafeFunctionPlan objects that carry tier,
 * safety label, command fields, run timing and a guided list of procedure prompts. Keyword
 * matching marks programming/coding functions as PRO-only and gives them a confirm-step prompt,
 * and that marking is written back onto the shared definition object itself. BuildSafeFunctionPlan
 * first marks the definition and applies any forward label, then calls BuildBaseSafeFunctionPlan,
 * copies the cleaned procedure data, and finally adjusts the prompts. The grid label, colour and
 * cell helpers rebuild plans from a row's Tag and ask the access checks. Row clicks pass through a
 * 1.5 s duplicate filter keyed by grid letter and row index.
 */
using System;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Linq;
using System.Drawing.Drawing2D;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns true when the normalized text contains any needle as a substring, so short
        /// needles such as "reset", "delete" or "replace" match any longer name that contains them:
        /// "Oil service reset" matches through "reset". Null, empty and whitespace input give
        /// false.
        /// </summary>
        private static bool IsProgrammingCodingProcedureText(string raw)
        {
            // Null becomes empty before the call, so Normalize never receives null.
            string t = Normalize(raw ?? string.Empty);
            if (string.IsNullOrWhiteSpace(t)) return false;
            string[] needles = new string[] {
                // English + common European groups, handled as advanced guided procedures only.
                "configuration", "configurazione", "configuracion", "configuración", "konfiguration",
                "codage", "coding", "codifica", "codificacion", "codificación",
                "programming", "programmazione", "programmation", "programmierung",
                "id programming", "correct id programming",
                "initialization", "initialisation", "inizializzazione", "inicializacion", "inicialización", "initialisierung",
                "reinitialization", "re-initialization", "re initialisation", "re-initialisation",
                "self-learning", "self learning", "selflearning", "auto learning", "apprendimento", "apprentissage",
                "selbstlernen", "guide self-learning",
                "calibration", "calibrazione", "calibrage", "kalibrierung", "steering angle reset",
                "adaptation", "adaption", "adaptamento", "adattamento",
                "reset", "resetting", "controller reset", "disc wear reset", "forced resetting",
                "deletion", "delete", "erase", "cancelling", "cancellation", "cancellazione", "cancellare", "effacement", "loeschung", "löschung", "error deletion", "errors deletion",
                "statistical data transfer", "transfert donnees statistiques", "trasferimento dati statistici",
                "transferencia datos estadisticos", "transferencia datos estadísticos", "ubertragung statistische daten", "übertragung statistische daten",
                "replacement", "replace", "faulty instrument panel", "new instrument panel", "sostituzione", "remplacement", "austausch"
            };
            // ContainsAny compares with OrdinalIgnoreCase, so letter case never changes the
            // result, and needle order only affects which needle hits first, not the answer.
            return ContainsAny(t, needles);
        }

        /// <summary>
        /// Gives the actuator at least one prompt so a guided procedure always has a step to show.
        /// The method is idempotent because existing prompts stop it, so a second call adds
        /// nothing. If prompts already exist but the step list is empty, the step list stays empty.
        /// </summary>
        private static void EnsureProgrammingCodingGuide(ActuatorDef a)
        {
            if (a == null) return;
            if (a.procedurePrompts == null) a.procedurePrompts = new List<ProcedurePromptDef>();
            if (a.procedureSteps == null) a.procedureSteps = new List<string>();
            if (a.procedurePrompts.Count == 0)
            {
                // A blank name falls back to a generic step text, so the prompt text is never
                // empty.
                string step = !string.IsNullOrWhiteSpace(a.name) ? a.name : "Programming/Coding procedure";
                a.procedurePrompts.Add(new ProcedurePromptDef
                {
                    text = step,
                    kind = "instruction",
                    source = "Backend",
                    method = "backend-guided-programming-coding",
                    action = "confirm-step",
                    requiresConfirmation = true,
                    requiresAnswer = false,
                    resultOnly = false,
                    choices = new List<string>(),
                    comment = "Advanced guided procedure. Follow the exact Backend prompt/options."
                });
                // The step is added only together with the seeded prompt, so the two lists start
                // in step with each other.
                a.procedureSteps.Add(step);
            }
        }

        /// <summary>
        /// Cycle counterpart of the actuator overload above. Both fill the same fields that
        /// BuildSafeFunctionPlan later reads, so they must stay in line with each other.
        /// </summary>
        private static void EnsureProgrammingCodingGuide(CycleDef c)
        {
            if (c == null) return;
            if (c.procedurePrompts == null) c.procedurePrompts = new List<ProcedurePromptDef>();
            if (c.procedureSteps == null) c.procedureSteps = new List<string>();
            if (c.procedurePrompts.Count == 0)
            {
                string step = !string.IsNullOrWhiteSpace(c.name) ? c.name : "Programming/Coding procedure";
                c.procedurePrompts.Add(new ProcedurePromptDef
                {
                    text = step,
                    kind = "instruction",
                    source = "Backend",
                    method = "backend-guided-programming-coding",
                    action = "confirm-step",
                    requiresConfirmation = true,
                    requiresAnswer = false,
                    resultOnly = false,
                    choices = new List<string>(),
                    comment = "Advanced guided procedure. Follow the exact Backend prompt/options."
                });
                c.procedureSteps.Add(step);
            }
        }

        /// <summary>
        /// Changes the catalogue object in place. Tier, safety and grid_status are overwritten
        /// every time, while method and method source are filled only when blank, so method text
        /// that came from the catalogue survives. Any later code that reads this same object sees
        /// tier "pro" without running detection again.
        /// </summary>
        private static void MarkProgrammingCodingProcedure(ActuatorDef a)
        {
            if (a == null) return;
            a.tier = "pro"; a.safety = "PRO-only"; a.grid_status = "PRO";
            a.procedureGroup = "Programming/Coding";
            if (string.IsNullOrWhiteSpace(a.procedureMethod)) a.procedureMethod = "backend-guided-programming-coding";
            if (string.IsNullOrWhiteSpace(a.procedureMethodSource)) a.procedureMethodSource = "FIX52 advanced procedure grouping";
            EnsureProgrammingCodingGuide(a);
        }

        /// <summary>
        /// Cycle counterpart with the same overwrite-versus-fill-if-blank rules as the actuator
        /// overload.
        /// </summary>
        private static void MarkProgrammingCodingProcedure(CycleDef c)
        {
            if (c == null) return;
            c.tier = "pro"; c.safety = "PRO-only"; c.grid_status = "PRO";
            c.procedureGroup = "Programming/Coding";
            if (string.IsNullOrWhiteSpace(c.procedureMethod)) c.procedureMethod = "backend-guided-programming-coding";
            if (string.IsNullOrWhiteSpace(c.procedureMethodSource)) c.procedureMethodSource = "FIX52 advanced procedure grouping";
            EnsureProgrammingCodingGuide(c);
        }

        /// <summary>
        /// Returns an empty string unless at least one forward object exists and the definition
        /// passes IsBackendForwardOrNotMappedForwardOnlyDefinition. A null decision and a null
        /// label both map to empty, so callers only need a whitespace test.
        /// </summary>
        private string ResolveBackendForwardUiStateLabel(string functionName)
        {
            if (_backendForward == null && _sourceBackendForward == null) return string.Empty;
            if (!IsBackendForwardOrNotMappedForwardOnlyDefinition()) return string.Empty;
            BackendForwardDecision decision = ClassifyBackendForwardDecision(functionName);
            return decision == null ? string.Empty : (decision.UiStateLabel ?? string.Empty);
        }

        /// <summary>
        /// Order matters here. Marking runs first so the "pro" tier and safety written onto the
        /// definition reach BuildBaseSafeFunctionPlan. Procedure data is copied after the base plan
        /// because the base plan starts with empty lists. The prompt adjustments run last so they
        /// work on the cleaned lists.
        /// </summary>
        private SafeFunctionPlan BuildSafeFunctionPlan(ActuatorDef a)
        {
            if (a != null && IsProgrammingCodingProcedure(a)) MarkProgrammingCodingProcedure(a);
            if (a != null && IsBackendForwardOrNotMappedForwardOnlyDefinition())
            {
                string label = ResolveBackendForwardUiStateLabel(a.name);
                // A blank label keeps the existing grid_status, including the "PRO" value that
                // marking may have just set.
                if (!string.IsNullOrWhiteSpace(label)) a.grid_status = label;
            }
            // A null actuator still yields a plan with empty name and null execution, which gives
            // verified false and MapMissing true.
            SafeFunctionPlan p = BuildBaseSafeFunctionPlan(false, a == null ? string.Empty : a.name, a == null ? string.Empty : BuildActuatorComment(a), a == null ? null : a.execution, a == null ? null : a.tier, a == null ? null : a.safety, a == null ? null : a.grid_status);
            p.ProcedureSteps = a == null ? new List<string>() : CleanProcedureStepList(a.procedureSteps);
            p.ProcedurePrompts = a == null ? new List<ProcedurePromptDef>() : CleanProcedurePromptList(a.procedurePrompts, a.procedureSteps);
            // Answers always start empty on a freshly built plan.
            p.ProcedureAnswers = new List<string>();
            p.ProcedurePossibleResults = CleanProcedureResultList(a == null ? null : a.outcomes);
            // Results derived from the prompts are added to the cleaned outcome list instead of
            // replacing it.
            AddProcedurePossibleResults(p, ProcedurePossibleResultsFromPrompts(p.ProcedurePrompts));
            p.ProcedureMethod = a == null ? string.Empty : CleanText(a.procedureMethod);
            p.ProcedureMethodSource = a == null ? string.Empty : CleanText(a.procedureMethodSource);
            p.ProcedureGroup = a == null ? string.Empty : CleanText(a.procedureGroup);
            // This is evaluated again here rather than read from the tier, so a definition whose
            // catalogue tier is "pro" but whose text is not coding keeps
            // ProgrammingCodingProcedure false.
            p.ProgrammingCodingProcedure = a != null && IsProgrammingCodingProcedure(a);
            // Overrides the base result. StandardAllowed is forced false even when the base plan
            // found a verified command.
            if (p.ProgrammingCodingProcedure) { p.ProOnly = true; p.Tier = "pro"; p.Safety = "PRO-only"; p.StandardAllowed = false; }
            // Only the actuator overload adds the activate/deactivate prompt. This call comes
            // before the single-command pass below, so that pass can also turn the inserted prompt
            // into an instruction.
            EnsureRuntimeContinuousOutputPrompt(p);
            EnsureSingleCommandDoesNotRequestText(p);
            return p;
        }

        /// <summary>
        /// Mirrors the actuator overload but passes cycle=true, so the base plan skips its
        /// execution.safe fallback for safeCandidate.
        /// </summary>
        private SafeFunctionPlan BuildSafeFunctionPlan(CycleDef c)
        {
            if (c != null && IsProgrammingCodingProcedure(c)) MarkProgrammingCodingProcedure(c);
            if (c != null && IsBackendForwardOrNotMappedForwardOnlyDefinition())
            {
                string label = ResolveBackendForwardUiStateLabel(c.name);
                if (!string.IsNullOrWhiteSpace(label)) c.grid_status = label;
            }
            SafeFunctionPlan p = BuildBaseSafeFunctionPlan(true, c == null ? string.Empty : c.name, c == null ? string.Empty : BuildCycleComment(c), c == null ? null : c.execution, c == null ? null : c.tier, c == null ? null : c.safety, c == null ? null : c.grid_status);
            p.ProcedureSteps = c == null ? new List<string>() : CleanProcedureStepList(c.procedureSteps);
            p.ProcedurePrompts = c == null ? new List<ProcedurePromptDef>() : CleanProcedurePromptList(c.procedurePrompts, c.procedureSteps);
            p.ProcedureAnswers = new List<string>();
            p.ProcedurePossibleResults = CleanProcedureResultList(c == null ? null : c.outcomes);
            AddProcedurePossibleResults(p, ProcedurePossibleResultsFromPrompts(p.ProcedurePrompts));
            p.ProcedureMethod = c == null ? string.Empty : CleanText(c.procedureMethod);
            p.ProcedureMethodSource = c == null ? string.Empty : CleanText(c.procedureMethodSource);
            p.ProcedureGroup = c == null ? string.Empty : CleanText(c.procedureGroup);
            p.ProgrammingCodingProcedure = c != null && IsProgrammingCodingProcedure(c);
            if (p.ProgrammingCodingProcedure) { p.ProOnly = true; p.Tier = "pro"; p.Safety = "PRO-only"; p.StandardAllowed = false; }
            // Cycles get no continuous-output prompt, only the single-command downgrade.
            EnsureSingleCommandDoesNotRequestText(p);
            return p;
        }

        /// <summary>
        /// Puts an activate/deactivate choice prompt in front for non-cycle plans whose name looks
        /// like a switchable output. If any existing prompt already passes
        /// IsContinuousCommandChoicePrompt, nothing is added, which keeps repeated plan builds from
        /// stacking prompts.
        /// </summary>
        private void EnsureRuntimeContinuousOutputPrompt(SafeFunctionPlan plan)
        {
            if (plan == null || plan.Cycle) return;
            if (!LooksLikeContinuousOutputFunctionName(plan.Name)) return;
            if (plan.ProcedurePrompts == null) plan.ProcedurePrompts = new List<ProcedurePromptDef>();
            foreach (ProcedurePromptDef existing in plan.ProcedurePrompts)
            {
                if (IsContinuousCommandChoicePrompt(existing, plan)) return;
            }
            ProcedurePromptDef guide = new ProcedurePromptDef
            {
                text = "Select whether to activate or deactivate this output.",
                kind = "answer",
                method = "operator-choice",
                action = "select-answer",
                source = "Backend",
                requiresConfirmation = true,
                requiresAnswer = true,
                resultOnly = false,
                choices = BuildDefaultContinuousCommandChoices(plan),
                comment = "FIX43 runtime guide: continuous output command. Continue sends selected command and keeps the window open; Cancel Procedure exits."
            };
            // Index 0 makes the operator pick the command before any other step.
            plan.ProcedurePrompts.Insert(0, guide);
            if (plan.ProcedureSteps == null) plan.ProcedureSteps = new List<string>();
            // Steps are compared by their normalized text, so an equal step is not added twice.
            // The prompt is still inserted, which means the prompt and step counts can differ.
            if (!plan.ProcedureSteps.Any(x => string.Equals(Normalize(x), Normalize(guide.text), StringComparison.OrdinalIgnoreCase)))
            {
                plan.ProcedureSteps.Insert(0, guide.text);
            }
            // Method and method source are filled only when blank, so values from the catalogue or
            // from coding marking are kept.
            if (string.IsNullOrWhiteSpace(plan.ProcedureMethod)) plan.ProcedureMethod = "backend-continuous-output-command";
            if (string.IsNullOrWhiteSpace(plan.ProcedureMethodSource)) plan.ProcedureMethodSource = "FIX43 runtime guided output layer";
        }

        /// <summary>
        /// Turns matching prompts into plain confirm steps with no answer required. A prompt
        /// matches when its text passes LooksLikeSingleEcuCommandPrompt, or for every prompt when
        /// the plan name contains "clutch configuration". For other matches any existing choices
        /// stay in place, but requiresAnswer is cleared.
        /// </summary>
        private void EnsureSingleCommandDoesNotRequestText(SafeFunctionPlan plan)
        {
            if (plan == null || plan.ProcedurePrompts == null) return;
            foreach (ProcedurePromptDef p in plan.ProcedurePrompts)
            {
                if (p == null) continue;
                // The name test is inside the loop, so a clutch-configuration plan downgrades
                // every non-null prompt, whatever its text.
                if (LooksLikeSingleEcuCommandPrompt(p.text) || Normalize(plan.Name).Contains("clutch configuration"))
                {
                    p.kind = "instruction";
                    p.method = "operator-instruction";
                    p.action = "confirm-step";
                    p.requiresAnswer = false;
                    p.resultOnly = false;
                    // Guarantees a list for the Clear below and for later readers of choices.
                    if (p.choices == null) p.choices = new List<string>();
                    // Only clutch-configuration plans lose their choices. Other downgraded prompts
                    // keep their choice list but no longer ask for an answer.
                    if (Normalize(plan.Name).Contains("clutch configuration")) p.choices.Clear();
                }
            }
        }

        /// <summary>
        /// Returns true only when the name contains an output keyword and none of the exclusion
        /// words. For example, "Radiator fan relay" returns true through "relay", while "Throttle
        /// valve self-learning" returns false because "learning" excludes it before "valve" is
        /// checked.
        /// </summary>
        private static bool LooksLikeContinuousOutputFunctionName(string name)
        {
            string n = Normalize(name ?? string.Empty);
            if (string.IsNullOrWhiteSpace(n)) return false;
            // Exclude configuration/calibration/learning items: those are guided procedures, not switch-style outputs.
            if (n.Contains("configuration") || n.Contains("configur") || n.Contains("coding") || n.Contains("calibration") || n.Contains("learning") || n.Contains("adaptation") || n.Contains("memorization") || n.Contains("customization") || n.Contains("qualification") || n.Contains("clutch configuration"))
            {
                return false;
            }
            // Matching is by plain substring, so any name that contains these letters counts,
            // whatever the surrounding words.
            string[] outputNeedles = new string[] {
                "relay", "fan", "compressor", "pump", "solenoid", "sol. valve", "valve", "electroinjector", "injector", "iniett",
                "motor", "actuator", "buzzer", "lamp", "light", "warning light", "heater", "blower", "recirculation", "distribution", "by-pass", "bypass", "variable intake"
            };
            foreach (string needle in outputNeedles) if (n.Contains(needle)) return true;
            return false;
        }

        /// <summary>
        /// Core classification. It decides dangerous, candidate and verified status from the tier,
        /// keyword hits and execution metadata, clamps timing, and returns a plan whose procedure
        /// fields are empty for the overloads to fill in.
        /// </summary>
        private SafeFunctionPlan BuildBaseSafeFunctionPlan(bool cycle, string name, string reference, ExecutionDef execution, string catalogueTier, string catalogueSafety, string catalogueGridStatus)
        {
            // Name, reference, and the current definition's vehicle and ECU text are joined, so a
            // keyword in the vehicle or ECU string affects every function of that definition.
            string all = ((name ?? string.Empty) + " " + (reference ?? string.Empty) + " " + (_currentDefinition == null ? string.Empty : ((_currentDefinition.vehicle ?? string.Empty) + " " + (_currentDefinition.ecu ?? string.Empty)))).ToLowerInvariant();
            string tier = (catalogueTier ?? string.Empty).Trim().ToLowerInvariant();
            // Tier tests compare the trimmed lower-case text, so "PRO " and "pro" are equal.
            bool locked = tier == "locked";
            bool pro = tier == "pro";
            bool safeCatalogue = tier == "safe";
            bool trustedExecutionSource = IsTrustedExecutionSource(execution);
            // "Usable" only means that startHex is not blank; the hex content is not checked here.
            bool hasUsableCommand = execution != null && !string.IsNullOrWhiteSpace(execution.startHex);
            // Promotion semantics are protected here.
            bool verifiedCommandAvailable = execution != null && execution.enabled && trustedExecutionSource && hasUsableCommand && (string.Equals(CleanText(execution.mode), "verified-safe-command", StringComparison.OrdinalIgnoreCase) || string.Equals(CleanText(execution.mode), "mapped-catalogue-command", StringComparison.OrdinalIgnoreCase));
            // A command that meets the line above overrides both a "locked" tier and any keyword
            // hit. Without one, the function is dangerous when the tier is locked or any keyword
            // appears, so "Fuel pump relay" is dangerous through "fuel".
            bool dangerous = !verifiedCommandAvailable && (locked || ContainsAny(all, new string[] {
                "airbag", "srs", "abs", "asr", "brake", "freno", "bleed", "bleeding", "spurgo", "clutch", "frizione", "gear", "shift", "selection", "engagement",
                "cambio", "hydraulic", "injector", "electroinjector", "iniett", "fuel", "pump on", "fuel pump", "benzina", "immobil", "anti-theft", "antifurto", "key", "chiave", "throttle", "farfalla",
                "self-learning", "learning", "customization", "erase", "delete", "deletion", "learnt value", "sollevatore", "lift", "roof", "capote", "soft top", "seat", "sedile"
            }));
            // A "safe" catalogue tier always wins. Otherwise the function needs no dangerous
            // result, no pro tier, and at least one comfort keyword such as "blower".
            bool safeCandidate = safeCatalogue || (!dangerous && !pro && ContainsAny(all, new string[] {
                "display", "buzzer", "lamp", "light", "spia", "warning", "fan", "ventilator", "blower", "water solenoid", "distribution motor", "recirculation", "flap", "heater",
                "a/c", "air conditioning", "condizion", "climate", "reverse gear lights", "dashboard light"
            }));
            // This is the last fallback, and it applies to actuators only. It uses the execution's
            // own safe flag, which needs enabled set and a non-blank startHex.
            if (!safeCandidate && !dangerous && !cycle) safeCandidate = execution != null && execution.enabled && execution.safe && !string.IsNullOrWhiteSpace(execution.startHex);
            // Despite its name, this holds the startHex text. It feeds StartHex and the candidate
            // reason text.
            string mode = execution == null ? string.Empty : CleanText(execution.startHex);
            string stop = execution == null ? string.Empty : CleanText(execution.stopHex);
            string executionMode = execution == null ? string.Empty : CleanText(execution.mode).ToLowerInvariant();
            string mapStatus = execution == null ? string.Empty : CleanText(execution.mapStatus);
            string candidateStart = execution == null ? string.Empty : CleanText(execution.candidateStartHex);
            string evidenceStatus = execution == null ? string.Empty : CleanText(execution.evidenceStatus);
            string evidenceSource = execution == null ? string.Empty : CleanText(execution.evidenceSource);
            string commandSource = execution == null ? string.Empty : CleanText(execution.commandSource);
            string commandKind = execution == null ? string.Empty : CleanText(execution.commandKind);
            string commandProtocol = execution == null ? string.Empty : CleanText(execution.commandProtocol);
            string commandType = execution == null ? string.Empty : CleanText(execution.commandType);
            string payloadHex = execution == null ? string.Empty : CleanText(execution.payloadHex);
            // commandPayload is used only when payloadHex is blank.
            if (string.IsNullOrWhiteSpace(payloadHex) && execution != null) payloadHex = CleanText(execution.commandPayload);
            string trailerHex = execution == null ? string.Empty : CleanText(execution.trailerHex);
            string sequence = execution == null ? string.Empty : CleanText(execution.sequence);
            // A start command whose source fails IsTrustedExecutionSource counts as a static
            // payload that still needs validation.
            bool staticKernelPayload = hasUsableCommand && !trustedExecutionSource;
            // Any command kind other than "static-startHex" (compared case-insensitively) counts
            // as dynamic.
            bool dynamicCommandPresent = !string.IsNullOrWhiteSpace(commandKind) && !string.Equals(commandKind, "static-startHex", StringComparison.OrdinalIgnoreCase);
            // Any one of these conditions, or a mapStatus that contains "candidate", means
            // validation is needed.
            bool needsValidation = staticKernelPayload || dynamicCommandPresent || !string.IsNullOrWhiteSpace(candidateStart) || (mapStatus.IndexOf("candidate", StringComparison.OrdinalIgnoreCase) >= 0);
            // A missing execution or a non-positive value falls back to 1000 ms for both the run
            // time and the timeout.
            int maxRunMs = execution != null && execution.maxRunMs > 0 ? execution.maxRunMs : 1000;
            int timeoutMs = execution != null && execution.timeoutMs > 0 ? execution.timeoutMs : 1000;
            // True only when both values are given and the timeout is longer than the run time.
            bool timingAdjusted = execution != null && execution.maxRunMs > 0 && execution.timeoutMs > execution.maxRunMs;
            // For verified commands without that relationship, the default timeout becomes 1500.
            // With both values absent this gives 1000/1500; with maxRunMs 2000 and timeout 0 it
            // gives 2000/1500.
            if (verifiedCommandAvailable && !timingAdjusted)
            {
                maxRunMs = execution.maxRunMs > 0 ? execution.maxRunMs : 1000;
                timeoutMs = execution.timeoutMs > 0 ? execution.timeoutMs : 1500;
                timingAdjusted = timeoutMs > maxRunMs;
            }
            // This path needs a non-blank startHex and one of three modes. "captured-static-tx"
            // counts here but does not lift the dangerous flag, so both dangerous and verified can
            // be true. In that case Reason shows the dangerous text, and verified alone does not
            // set StandardAllowed.
            bool continuousCandidate = execution != null && execution.enabled && trustedExecutionSource && !string.IsNullOrWhiteSpace(mode) && (
                string.Equals(executionMode, "verified-safe-command", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(executionMode, "captured-static-tx", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(executionMode, "mapped-catalogue-command", StringComparison.OrdinalIgnoreCase));
            // The KWP71 path needs a command type and a payload instead of startHex.
            bool kwp71Candidate = execution != null && execution.enabled && trustedExecutionSource &&
                (string.Equals(executionMode, "kwp71-command-data", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(executionMode, "verified-kwp71-command-data", StringComparison.OrdinalIgnoreCase)) &&
                !string.IsNullOrWhiteSpace(commandType) && !string.IsNullOrWhiteSpace(payloadHex);
            bool verified = continuousCandidate || kwp71Candidate;
            // Safety clamp remains mandatory for bench command validation.
            if (maxRunMs > 2500) maxRunMs = 2500;
            // The 3000 ms timeout cap pairs with the 2500 ms run cap above. A timeout of 4000
            // becomes 3000, and values at or below the caps pass unchanged.
            if (timeoutMs > 3000) timeoutMs = 3000;
            // Reason takes the first that holds: dangerous, verified, needs validation, pro, then
            // command map needed. StartHex and StopHex are filled only for continuous commands,
            // and the KWP fields only for KWP71, where a blank trailer becomes "03". MapMissing is
            // always the opposite of HasVerifiedCommand.
            return new SafeFunctionPlan()
            {
                Cycle = cycle,
                Name = name ?? string.Empty,
                Reference = reference ?? string.Empty,
                Safety = BuildReleaseSafetyLabel(catalogueSafety, dangerous, verified, needsValidation, pro),
                Mode = kwp71Candidate ? "kwp71-command-data" : (continuousCandidate ? executionMode : "backend-live-forward-required"),
                Reason = dangerous ? TextDangerousFunctionLocked() : (verified ? TextVerifiedCommandReady() : (needsValidation ? TextCandidateMapNeedsValidation(!string.IsNullOrWhiteSpace(candidateStart) ? candidateStart : (staticKernelPayload ? mode : commandKind + " " + commandProtocol)) : (pro ? (IsSimulationMode() ? "PRO-only (Simulation Mode)." : "PRO-only group license.") : TextCommandMapNeeded()))),
                Tier = tier,
                ProOnly = pro,
                StartHex = continuousCandidate ? mode : string.Empty,
                StopHex = continuousCandidate ? stop : string.Empty,
                EvidenceStatus = evidenceStatus,
                EvidenceSource = evidenceSource,
                CommandSource = commandSource,
                CommandKind = commandKind,
                CommandProtocol = commandProtocol,
                IsKwp71Command = kwp71Candidate,
                CommandType = kwp71Candidate ? commandType : string.Empty,
                PayloadHex = kwp71Candidate ? payloadHex : string.Empty,
                TrailerHex = kwp71Candidate ? (string.IsNullOrWhiteSpace(trailerHex) ? "03" : trailerHex) : string.Empty,
                Sequence = kwp71Candidate ? sequence : string.Empty,
                MaxRunMs = maxRunMs,
                TimeoutMs = timeoutMs,
                // Standard unlock follows Backend catalogue intent.
                // SAFE functions are proactive to use/test; DANGEROUS/verify-first functions stay Advanced/PRO only.
                SafeCandidate = safeCandidate,
                Dangerous = dangerous,
                HasVerifiedCommand = verified,
                // Backend SAFE functions are normal/proactive operational functions even when no static ECU command exists yet.
                // Only DANGEROUS keeps Advanced/PRO-only command-verification protection.
                StandardAllowed = (verified && !dangerous) || (safeCatalogue && safeCandidate),
                ProgrammingCodingProcedure = false,
                ProcedureGroup = string.Empty,
                ProcedureSteps = new List<string>(),
                ProcedurePrompts = new List<ProcedurePromptDef>(),
                ProcedureAnswers = new List<string>(),
                ProcedurePossibleResults = new List<string>(),
                ProcedureMethod = string.Empty,
                ProcedureMethodSource = string.Empty,
                MapMissing = !verified,
                RequiresRestrictedWorkshopMapMissing = false,
                MapMissingReason = verified ? string.Empty : "Active in Real VCI through live vehicle communication only."
            };
        }

        /// <summary>
        /// Appends the live-communication phrase with " / " when the plan is map-missing and the
        /// base does not already mention it. "Reference: X" becomes "Reference: X / live vehicle
        /// communication only", and an empty base gives the phrase alone. Repeated calls do not
        /// append it twice.
        /// </summary>
        private string BuildFunctionCommentWithMapState(string baseComment, SafeFunctionPlan plan)
        {
            string baseText = string.IsNullOrWhiteSpace(baseComment) ? string.Empty : baseComment.Trim();
            if (plan != null && plan.MapMissing)
            {
                string mapMissing = "live vehicle communication only";
                if (baseText.IndexOf("live vehicle communication", StringComparison.OrdinalIgnoreCase) < 0) baseText = string.IsNullOrWhiteSpace(baseText) ? mapMissing : baseText + " / " + mapMissing;
            }
            return baseText;
        }

        private string TextMapMissingShort() { return "live vehicle communication"; }

        /// <summary>
        /// The catalogue text decides first: exactly "safe", "locked" or "pro" map to fixed labels,
        /// and any other non-blank text without "safe" is returned as it is. Blank text, or text
        /// containing "safe" such as "safe-ish", falls through to the flags.
        /// </summary>
        private string BuildReleaseSafetyLabel(string catalogueSafety, bool dangerous, bool verified, bool candidateMap, bool tierPro)
        {
            string fromCatalogue = CleanText(catalogueSafety).Trim();
            if (string.Equals(fromCatalogue, "safe", StringComparison.OrdinalIgnoreCase)) return TextSafetySafeCandidate();
            if (string.Equals(fromCatalogue, "locked", StringComparison.OrdinalIgnoreCase)) return TextSafetyLocked();
            if (string.Equals(fromCatalogue, "pro", StringComparison.OrdinalIgnoreCase)) return "PRO-only";
            if (!string.IsNullOrWhiteSpace(fromCatalogue) && fromCatalogue.IndexOf("safe", StringComparison.OrdinalIgnoreCase) < 0) return fromCatalogue;
            // When the function is not dangerous: verified gives the verified label, a candidate
            // map gives "Candidate map", otherwise a pro tier gives "PRO-only" and anything else
            // the map-needed label. Example: not dangerous, not verified, no candidate map, tier
            // pro gives "PRO-only".
            if (!dangerous) { if (!verified) { if (!candidateMap) { if (!tierPro) return TextSafetyMapNeeded(); return "PRO-only"; } return "Candidate map"; } return TextSafetyVerified(); }
            return TextSafetyLocked();
        }


        /// <summary>
        /// Any "candidate" or "pending" in the status, or in the joined evidenceSource,
        /// commandSource, notes and promotionStatus text, returns false before any marker is
        /// checked. So status "bench-verified" with notes "pending recheck" is rejected.
        /// </summary>
        private static bool IsTrustedExecutionSource(ExecutionDef execution)
        {
            if (execution == null) return false;
            string status = CleanText(execution.evidenceStatus).ToLowerInvariant();
            string source = CleanText(execution.evidenceSource).ToLowerInvariant() + " " + CleanText(execution.commandSource).ToLowerInvariant() + " " + CleanText(execution.notes).ToLowerInvariant() + " " + CleanText(execution.promotionStatus).ToLowerInvariant();
            // Pending/candidate evidence is never trusted.
            // Backend catalogue runtime mappings are a trusted live command source.
            if (status.Contains("candidate") || status.Contains("pending")) return false;
            if (source.Contains("candidate") || source.Contains("pending")) return false;
            // All tests are substring tests on lower-case text. An empty status and source with
            // none of the listed markers reach the final false.
            if (status.Contains("addon-catalogue-runtime") || status.Contains("group-catalogue-runtime") || source.Contains("backend catalogue runtime")) return true;
            if (status.Contains("two-run-verified") || status.Contains("promoted-verified-capture") || status.Contains("wire-verified")) return true;
            if (status.Contains("logic-analyzer-verified") || status.Contains("observed-on-wire-verified")) return true;
            if (status.Contains("manual-verified") || status.Contains("bench-verified")) return true;
            if (source.Contains("two-run-verified") || source.Contains("promoted-verified-capture")) return true;
            if (source.Contains("wire-verified") || source.Contains("bench-verified") || source.Contains("manual-verified")) return true;
            return false;
        }

        /// <summary>
        /// Null or whitespace text and a null array return false. Blank needles are skipped,
        /// because IndexOf with an empty string returns 0 and would match every text.
        /// </summary>
        private static bool ContainsAny(string text, string[] needles)
        {
            if (string.IsNullOrWhiteSpace(text) || needles == null) return false;
            foreach (string needle in needles) if (!string.IsNullOrWhiteSpace(needle) && text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// A null plan gets the map-needed label, and coding procedures are labelled PRO before the
        /// cycle/actuator split.
        /// </summary>
        private string SafeFunctionSafetyLabel(SafeFunctionPlan plan)
        {
            if (plan == null) return TextSafetyMapNeeded();
            if (plan.ProgrammingCodingProcedure) return "PRO only";
            return plan.Cycle ? "AddOn Cycles / PRO" : "AddOn Actuators / PRO";
        }

        /// <summary>
        /// The status column shows the same locked/unlocked text as the licence label.
        /// </summary>
        private string SafeFunctionStatusLabel(SafeFunctionPlan plan)
        {
            return SafeFunctionLicenseLabel(plan);
        }

        /// <summary>
        /// Colour takes the first that holds: no group access gives Firebrick, simulation gives
        /// DodgerBlue, map missing gives DarkOrange, a verified command gives DarkGreen, and safe
        /// or dangerous gives DarkGoldenrod, otherwise Black. Exceptions are swallowed so that a
        /// styling error cannot interrupt filling the grid.
        /// </summary>
        private void ApplySafeFunctionRowStyle(DataGridViewRow row, SafeFunctionPlan plan)
        {
            try
            {
                if (row == null || plan == null) return;
                Color c = !HasFunctionGroupAccess(plan) ? Color.Firebrick : (IsSimulationMode() ? Color.DodgerBlue : (plan.MapMissing ? Color.DarkOrange : (plan.HasVerifiedCommand ? Color.DarkGreen : (plan.SafeCandidate || plan.Dangerous ? Color.DarkGoldenrod : Color.Black))));
                if (_darkModeEnabled) ApplyDarkFunctionRowStyle(row, c);
                else { row.DefaultCellStyle.ForeColor = (c == Color.Black) ? Color.Black : c; row.DefaultCellStyle.SelectionForeColor = (c == Color.Firebrick || c == Color.DarkGreen || c == Color.Black) ? Color.White : Color.Black; }
            }
            catch { }
        }

        /// <summary>
        /// The text in cell 2 is recomputed from the row's Tag, and the colour comes from the
        /// argument. The Cells.Count guard avoids an index error on grids with fewer columns.
        /// </summary>
        private void UpdateFunctionRowStatus(DataGridViewRow row, string status, Color color)
        {
            try
            {
                if (row == null || row.IsNewRow) return;
                if (row.Cells.Count > 2) row.Cells[2].Value = FunctionLicenseLabelForRow(row);
                if (_darkModeEnabled) ApplyDarkFunctionRowStyle(row, color); else row.DefaultCellStyle.ForeColor = color;
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds a plan from the row's Tag, which may also mark the definition through
        /// BuildSafeFunctionPlan. A Tag that is neither type, or any exception, falls back to the
        /// simulation or locked short text.
        /// </summary>
        private string FunctionLicenseLabelForRow(DataGridViewRow row)
        {
            try
            {
                if (row == null || row.IsNewRow) return TextLockedShort();
                ActuatorDef a = row.Tag as ActuatorDef;
                if (a != null) return SafeFunctionLicenseLabel(BuildSafeFunctionPlan(a));
                CycleDef c = row.Tag as CycleDef;
                if (c != null) return SafeFunctionLicenseLabel(BuildSafeFunctionPlan(c));
            }
            catch { }
            return (IsSimulationMode()) ? TextSimulationShort() : TextLockedShort();
        }

        /// <summary>
        /// Coding procedures are checked with HasProgrammingCodingProAccess and all others with
        /// HasFunctionGroupAccess; null counts as locked.
        /// </summary>
        private string SafeFunctionLicenseLabel(SafeFunctionPlan plan)
        {
            if (plan == null) return TextLockedShort();
            bool allowed = plan.ProgrammingCodingProcedure ? HasProgrammingCodingProAccess() : HasFunctionGroupAccess(plan);
            return allowed ? TextUnlockedShort() : TextLockedShort();
        }

        /// <summary>
        /// Replacement order matters. The catalogue forms are replaced before the lone word, so
        /// "Safe-Catalogue A" becomes "AddOn catalogue A"; replacing "safe" first would leave
        /// "AddOn-Catalogue". Word boundaries leave "unsafe" unchanged.
        /// </summary>
        private static string CleanCatalogueRefForDisplay(string value)
        {
            string v = CleanText(value).Trim();
            if (string.IsNullOrWhiteSpace(v)) return string.Empty;
            v = System.Text.RegularExpressions.Regex.Replace(v, "(?i)\\bsafe[-_ ]*catalogue\\b", "AddOn catalogue");
            v = System.Text.RegularExpressions.Regex.Replace(v, "(?i)\\bsafe[-_ ]*catalog\\b", "AddOn catalogue");
            v = System.Text.RegularExpressions.Regex.Replace(v, "(?i)\\bsafe\\b", "AddOn");
            v = System.Text.RegularExpressions.Regex.Replace(v, "\\s+", " ").Trim();
            return v;
        }

        /// <summary>
        /// Joins up to three parts with " / ". A general value that LooksLikeCommandSequence
        /// accepts is shown as "Command sequence mapped" instead of its raw text, and fixed
        /// metadata text is used when nothing is present.
        /// </summary>
        private string BuildActuatorComment(ActuatorDef a)
        {
            List<string> p = new List<string>();
            if (a == null) return string.Empty;
            string refText = CleanCatalogueRefForDisplay(a.section);
            if (!string.IsNullOrWhiteSpace(refText)) p.Add("Reference: " + refText);
            string funz = CleanText(a.funz);
            if (!string.IsNullOrWhiteSpace(funz)) p.Add("Function: " + funz);
            string id = CleanGeneralForDisplay(a.general);
            if (!string.IsNullOrWhiteSpace(id)) p.Add(LooksLikeCommandSequence(id) ? "Command sequence mapped" : "ID: " + id);
            if (p.Count == 0) p.Add("Backend active diagnosis metadata");
            return string.Join(" / ", p.ToArray());
        }

        /// <summary>
        /// Works like the actuator comment, plus at most the first three non-blank outcomes: ["OK",
        /// "", "KO", "Timeout", "Abort"] gives "Outcome: OK, KO, Timeout".
        /// </summary>
        private string BuildCycleComment(CycleDef c)
        {
            List<string> p = new List<string>();
            if (c == null) return string.Empty;
            string refText = CleanCatalogueRefForDisplay(c.section);
            if (!string.IsNullOrWhiteSpace(refText)) p.Add("Reference: " + refText);
            string funz = CleanText(c.funz);
            if (!string.IsNullOrWhiteSpace(funz)) p.Add("Function: " + funz);
            string id = CleanGeneralForDisplay(c.general);
            if (!string.IsNullOrWhiteSpace(id)) p.Add(LooksLikeCommandSequence(id) ? "Command sequence mapped" : "ID: " + id);
            if (c.outcomes != null && c.outcomes.Count > 0)
            {
                string o = string.Join(", ", c.outcomes.Where(x => !string.IsNullOrWhiteSpace(x)).Take(3).ToArray());
                if (!string.IsNullOrWhiteSpace(o)) p.Add("Outcome: " + o);
            }
            if (p.Count == 0) p.Add("Backend cycle metadata");
            return string.Join(" / ", p.ToArray());
        }

        /// <summary>
        /// Returns true for the same key (compared case-insensitively) within 1500 ms of the last
        /// accepted click. Suppressed clicks do not refresh the time, so clicks at 0, 1000 and 1600
        /// ms are accepted, suppressed and accepted. A different key is accepted at once and
        /// becomes the new reference.
        /// </summary>
        private bool SuppressDuplicateFunctionClick(string key)
        {
            DateTime now = DateTime.Now;
            if (string.Equals(_lastFunctionClickKey, key, StringComparison.OrdinalIgnoreCase) && (now - _lastFunctionClickTime).TotalMilliseconds < 1500) return true;
            _lastFunctionClickKey = key; _lastFunctionClickTime = now; return false;
        }

        private void RunActuatorRowClick(int rowIndex)
        {
            if (rowIndex < 0) return;
            // The "A:", "C:" and "P:" prefixes keep the same row index in different grids from
            // blocking each other.
            if (SuppressDuplicateFunctionClick("A:" + rowIndex.ToString())) return;
            AppendLog("Actuator function selected: row " + rowIndex.ToString());
            ConfirmAndShowActuatorFunctionMessage(rowIndex);
        }

        private void RunCycleRowClick(int rowIndex)
        {
            if (rowIndex < 0) return;
            if (SuppressDuplicateFunctionClick("C:" + rowIndex.ToString())) return;
            AppendLog("Cycle function selected: row " + rowIndex.ToString());
            ConfirmAndShowCycleFunctionMessage(rowIndex);
        }

        private void RunProgrammingRowClick(int rowIndex)
        {
            if (rowIndex < 0) return;
            if (SuppressDuplicateFunctionClick("P:" + rowIndex.ToString())) return;
            AppendLog("Programming/Coding function selected: row " + rowIndex.ToString());
            ConfirmAndShowProgrammingFunctionMessage(rowIndex);
        }

        /// <summary>
        /// True only in real mode while no ECU is connected; simulation mode never requires a
        /// connection.
        /// </summary>
        private bool RealVciFunctionRequiresEcuConnection()
        {
            return !IsSimulationMode() && !_ecuConnected;
        }

    }
}
