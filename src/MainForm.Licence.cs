/*
 * Workshop-pass members of MainForm: the model/ECU scope of a restricted procedure, its unlock
 * state, the instrument-cluster and odometer procedure checks, and the licence refresh after a
 * brand change.
 */
using System;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// "Model / ECU" from the raw names (not the translated ECU title), on one line without
        /// '|', because it is part of the hashed pass payload.
        /// </summary>
        private string CurrentRestrictedWorkshopModelEcuScope()
        {
            string ecu = string.Empty;
            try
            {
                if (_currentCatalogEcu != null && !string.IsNullOrWhiteSpace(_currentCatalogEcu.name)) ecu = _currentCatalogEcu.name;
                else if (_currentDefinition != null && !string.IsNullOrWhiteSpace(_currentDefinition.ecu)) ecu = _currentDefinition.ecu;
                else if (_ecuCombo != null) ecu = _ecuCombo.Text ?? string.Empty;
            }
            catch { }
            string scope = CurrentSelectedModelNameForLicense() + " / " + ecu;
            return scope.Replace('|', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        private string RestrictedWorkshopScopeFunctionLabel()
        {
            return "ALL Workshop functions";
        }

        /// <summary>Holds the pass in memory only; the callers have already verified it.</summary>
        private void MarkRestrictedWorkshopUnlockedForCurrentModelEcuScope(GuidedProcedureUiRow plan)
        {
            _restrictedWorkshopUnlockedForSession = true;
            _restrictedWorkshopUnlockedModelEcuScope = CurrentRestrictedWorkshopModelEcuScope();
            _restrictedWorkshopUnlockedFunction = plan != null ? (plan.Name ?? string.Empty) : string.Empty;
            _restrictedWorkshopUnlockExpiresUtc = DateTime.UtcNow.AddHours(RestrictedWorkshopUnlockHours);
        }

        private void ClearRestrictedWorkshopUnlockState()
        {
            _restrictedWorkshopUnlockedForSession = false;
            _restrictedWorkshopUnlockedModelEcuScope = string.Empty;
            _restrictedWorkshopUnlockedFunction = string.Empty;
            _restrictedWorkshopUnlockExpiresUtc = DateTime.MinValue;
            _restrictedWorkshopLastChallenge = string.Empty;
            _vipSdxWorkshopUnlocked = false;
            _vipSdxUnlockPath = string.Empty;
        }

        private static bool IsManualOdometerEditRestrictedWorkshopProcedure(GuidedProcedureUiRow plan)
        {
            return ContainsWorkshopKeyword(WorkshopProcedureHaystack(plan), "manual odometer edit", "odometer edit");
        }

        private static bool IsInstrumentClusterReplacementProcedure(GuidedProcedureUiRow plan)
        {
            return ContainsWorkshopKeyword(WorkshopProcedureHaystack(plan), "instrument cluster replacement", "cluster replacement", "instrument cluster service", "replace instrument cluster");
        }

        /// <summary>
        /// True only when the loaded ECU definition offers an odometer zero setting function.
        /// </summary>
        private bool IsOdometerZeroServiceSupportedForCurrentEcu()
        {
            try
            {
                if (_currentDefinition == null) return false;
                if (_currentDefinition.actuators != null)
                    foreach (ActuatorDef a in _currentDefinition.actuators)
                        if (a != null && NormalizeFunctionDuplicateKey(a.name) == "odometer zero setting") return true;
                if (_currentDefinition.cycles != null)
                    foreach (CycleDef c in _currentDefinition.cycles)
                        if (c != null && NormalizeFunctionDuplicateKey(c.name) == "odometer zero setting") return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Re-applies licence captions, row labels and styles, then the DEMO layout last so the
        /// DEMO lock stays in force.
        /// </summary>
        private void RefreshLicenseDependentUiAfterBrandChange()
        {
            try { UpdateLicenseLockedUi(); } catch { }
            foreach (DataGridView grid in new[] { _actuatorGrid, _cycleGrid, _programmingGrid })
            {
                try
                {
                    if (grid == null) continue;
                    foreach (DataGridViewRow row in grid.Rows)
                    {
                        if (row == null || row.IsNewRow) continue;
                        ActuatorDef a = row.Tag as ActuatorDef;
                        CycleDef c = row.Tag as CycleDef;
                        if (a == null && c == null) continue;
                        if (row.Cells.Count > 2) row.Cells[2].Value = FunctionLicenseLabelForRow(row);
                        ApplySafeFunctionRowStyle(row, a != null ? BuildSafeFunctionPlan(a) : BuildSafeFunctionPlan(c));
                    }
                }
                catch { }
            }
            ApplyReadFaultOnlyDemoMode();
        }
    }
}
