/*
 * Turns English guided fault-finding text into French, Spanish or German, and reshapes reference
 * or instruction text into short, indented or bulleted display lines. Each translator copies the
 * input and runs a fixed, ordered chain of regex replacements over it, so each replacement works
 * on the output of the one before. The three translators use the same English patterns in the same
 * order, so a phrase added to one must be added to the other two. The line helpers all turn
 * Windows, old-Mac and Unix line breaks into a single "\n" before splitting. Two of them append to
 * a list that the caller owns and passes in, and they return nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Translates one fault-finding block into French by rewriting known English sentences,
        /// checklist labels and uppercase headings in place, and leaves any text it does not
        /// recognise in English. Phrases come before the shorter fragments they contain, so a whole
        /// sentence is replaced as one unit before a fragment such as "Not OK" or "STEP" can match
        /// part of it. For example, "Check battery voltage" becomes "Vérifier la tension batterie".
        /// Null, empty or whitespace-only input is returned unchanged, so null stays null.
        /// </summary>
        private static string TranslateFaultFindingBlockFr(string text)
        {
            // Returns early for blank input, so every regex call below gets a non-null string.
            if (string.IsNullOrWhiteSpace(text)) return text;
            // The delegate reassigns this local on every call, which chains each replacement onto
            // the result of the previous one.
            string t = text;
            // Case-insensitive by default, so "follow the checklist" and "FOLLOW THE CHECKLIST"
            // both match. The replacement goes through Regex.Replace, so a "$" in replacement text
            // would be read as a group reference rather than a literal.
            Action<string, string> R = delegate (string p, string rep) { t = System.Text.RegularExpressions.Regex.Replace(t, p, rep, System.Text.RegularExpressions.RegexOptions.IgnoreCase); };

            // Patterns are regexes, so literal dots and plus signs have to be escaped as shown.
            // This full sentence differs from the next pattern by its " for ALL ..." part, so each
            // one matches only its own sentence.
            R(@"Fault Finding catalogue opened for ALL OBD2 ECUs in selected model\. Select a fault row to open the guided test\.", "Catalogue Recherche de panne ouvert pour TOUS les ECU OBD2 du modèle sélectionné. Sélectionnez une ligne de défaut pour ouvrir le test guidé.");
            R(@"Fault Finding catalogue opened\. Select a fault row to open the guided test\.", "Catalogue Recherche de panne ouvert. Sélectionnez une ligne de défaut pour ouvrir le test guidé.");
            R(@"Fault Finding live parameters loaded for this step\. Use Show on the matching value\.", "Paramètres live de Recherche de panne chargés pour cette étape. Utilisez Afficher sur la valeur correspondante.");
            R(@"Fault Finding imported matching Actions/Cycles\. Use Run inside the Fault Finding window\.", "Recherche de panne a importé les actions/cycles correspondants. Utilisez Exécuter dans la fenêtre Recherche de panne.");
            // Only this leading fragment is translated. Whatever follows it, such as the fault or
            // ECU name, stays as it was.
            R(@"Fault Finding opened for", "Recherche de panne ouverte pour");
            // Must run before the shorter "Follow the checklist" below. Otherwise that pattern
            // would translate only the prefix and leave " and confirm OK / Not OK" in English.
            R(@"Follow the checklist and confirm OK / Not OK", "Suivez la checklist et confirmez OK / Pas OK");
            R(@"Follow the checklist", "Suivez la checklist");
            R(@"No exact SDx ECU reference loaded yet\. Use the connection and checklist above, then verify exact connector/pin data in official workshop documentation\.", "Aucune référence ECU SDx exacte chargée pour le moment. Utilisez la connexion et la checklist ci-dessus, puis vérifiez les données exactes de connecteur/broches dans la documentation d'atelier officielle.");
            R(@"Verify battery/support voltage before diagnosis\.", "Vérifiez la tension batterie/de soutien avant le diagnostic.");
            R(@"Use a stable power supply for any diagnostic work, coding, actuator testing, or clearing\.", "Utilisez une alimentation stable pour tout diagnostic, codage, test d'actionneur ou effacement.");
            R(@"Verify ECU permanent supply, ignition supply and ground path", "Vérifiez l'alimentation permanente de l'ECU, l'alimentation contact et la liaison de masse");
            R(@"Compare live supply/voltage values when the ECU exposes them", "Comparez les valeurs live d'alimentation/tension lorsque l'ECU les expose");
            R(@"Open live parameters and compare the related sensor/value/status with the real vehicle condition", "Ouvrez les paramètres live et comparez le capteur/la valeur/l'état associés avec l'état réel du véhicule");
            R(@"Import the matching actuator/cycle into this Fault Finding window", "Importez l'actionneur/cycle correspondant dans cette fenêtre Recherche de panne");
            R(@"Run it here with the normal SDx safety confirmation, without changing the main page", "Exécutez-le ici avec la confirmation de sécurité SDx normale, sans changer la page principale");
            R(@"After the cause is repaired, clear the fault result and read the ECU memory again to confirm the fault does not return", "Après réparation de la cause, effacez le résultat et relisez la mémoire ECU pour confirmer que le défaut ne revient pas");
            R(@"Check ECU connector lock, water ingress, corrosion, pushed-back terminals, pin tension, broken wire near connector, and repair history", "Vérifiez le verrouillage du connecteur ECU, l'entrée d'eau, la corrosion, les bornes repoussées, la tenue des broches, le fil cassé près du connecteur et l'historique des réparations");
            R(@"Check the exact component mentioned in the fault text, then trace signal wire, supply wire and ground wire between component and ECU", "Vérifiez le composant mentionné dans le texte du défaut, puis suivez le fil signal, le fil d'alimentation et le fil de masse entre le composant et l'ECU");
            R(@"For CAN/K-line faults, check diagnostic/CAN line continuity and short to \+/ground before replacing modules", "Pour les défauts CAN/K-line, vérifiez la continuité de la ligne diagnostic/CAN et les courts-circuits au +/masse avant de remplacer des modules");
            R(@"Use the matching wiring reference below when available for connector and pin checks", "Utilisez la référence de câblage correspondante ci-dessous, si disponible, pour les contrôles de connecteur et de broches");
            R(@"No exact involved live parameter matched this specific fault/check step", "Aucun paramètre live associé ne correspond exactement à cette étape de défaut/contrôle");
            R(@"Involved Live Parameters for this fault", "Paramètres live associés à ce défaut");
            R(@"Imported Actions / Cycles for this fault", "Actions / cycles importés pour ce défaut");
            // Translated whole here, so the step number and button name stay inside one French
            // sentence instead of being left to later word-level patterns.
            R(@"Select step 5 or click Import Actions to load matching actuators/cycles here", "Sélectionnez l'étape 5 ou cliquez sur Importer actions pour charger ici les actionneurs/cycles correspondants");
            R(@"Connect ECU first before importing actions/cycles\.", "Connectez d'abord l'ECU avant d'importer des actions/cycles.");
            R(@"No matching actuator/cycle command for this fault\. ECU menu/reference pages are filtered out\.", "Aucune commande actionneur/cycle correspondante pour ce défaut. Les pages menu/référence ECU sont exclues.");
            R(@"Guided data-card question\. Choose OK when the answer/condition matches, or Not OK when it does not:", "Question guidée de la fiche de données. Choisissez OK si la réponse/condition correspond, sinon Pas OK :");
            R(@"Stop here: this answer identifies the likely cause", "Arrêtez ici : cette réponse identifie la cause probable");
            R(@"Repair/verify this item, then clear and re-read ECU memory", "Réparez/vérifiez ce point, puis effacez et relisez la mémoire ECU");
            R(@"Continue to the next guided check", "Continuez avec le contrôle guidé suivant");
            R(@"Confirm OK when this check is correct\.", "Confirmez OK lorsque ce contrôle est correct.");
            R(@"Choose Not OK when this step finds the likely cause\.", "Choisissez Pas OK lorsque cette étape trouve la cause probable.");
            R(@"Connector/pins: use the selected model wiring/manual for exact connector number, terminal number and wire colour", "Connecteur/broches : utilisez le schéma/manuel du modèle sélectionné pour le numéro de connecteur, le numéro de borne et la couleur de fil exacts");
            R(@"Do not replace parts before supply, ground, connector condition, live value and actuator/cycle checks are confirmed", "Ne remplacez pas de pièces avant d'avoir confirmé alimentation, masse, état du connecteur, valeurs live et contrôles actionneur/cycle");
            R(@"Inspect the connector and wiring for", "Inspectez le connecteur et le câblage pour");
            R(@"Check battery voltage", "Vérifier la tension batterie");
            R(@"Check ECU supply and ground", "Vérifier alimentation et masse ECU");
            R(@"Check connector / pins / wiring", "Vérifier connecteur / broches / câblage");
            R(@"Check matching live parameter", "Vérifier le paramètre live associé");
            R(@"Run matching actuator test if available", "Exécuter le test actionneur associé si disponible");
            // Both spellings, "re-read" and "reread", map to the same French label, so either form
            // of the source text is covered.
            R(@"Clear fault and re-read ECU memory", "Effacer le défaut et relire la mémoire ECU");
            R(@"Clear fault and reread ECU memory", "Effacer le défaut et relire la mémoire ECU");
            // The \b anchors limit these labels to whole words. For example, \bError\b below
            // matches "Error:" but not "Errors", because the trailing "s" is a word character.
            R(@"\bModel plug type\b", "Type de prise du modèle");
            R(@"\bECU diagnostic pin\b", "Broche diagnostic ECU");
            R(@"\bSupported under / also named\b", "Pris en charge sous / aussi nommé");
            R(@"\bfault catalogue present\b", "catalogue de défauts présent");
            R(@"\bGeneral fault code\b", "Code défaut général");
            R(@"\bSelected ECU\b", "ECU sélectionné");
            R(@"\bSupported SDx model overview\b", "Aperçu des modèles SDx pris en charge");
            R(@"\bSupported as\b", "Pris en charge comme");
            R(@"\bModel note\b", "Note modèle");
            R(@"\bCurrent result\b", "Résultat actuel");
            // Must come before the bare "Not OK" pattern, or that pattern would translate only the
            // first two words and leave "- likely cause found" in English.
            R(@"\bNot OK - likely cause found\b", "Pas OK - cause probable trouvée");
            // Runs after every sentence that contains "Not OK", so by now only a standalone "Not
            // OK" is left to match.
            R(@"\bNot OK\b", "Pas OK");
            R(@"\bError\b", "Erreur");
            // The inline (?-i) switches IgnoreCase off for the rest of this pattern, so only the
            // uppercase heading matches. A lowercase "check this step" in running prose is left
            // alone.
            R(@"(?-i)\bCHECK THIS STEP\b", "VÉRIFIEZ CETTE ÉTAPE");
            R(@"(?-i)\bANSWER CHOICES\b", "CHOIX DE RÉPONSE");
            R(@"(?-i)\bFAULT REFERENCE\b", "RÉFÉRENCE DÉFAUT");
            R(@"(?-i)\bFAULT GUIDE\b", "GUIDE DÉFAUT");
            // No word anchors here. The heading is matched anywhere, but only in exact uppercase.
            R(@"(?-i)ECU / WORKSHOP GUIDE", "ECU / GUIDE ATELIER");
            R(@"(?-i)\bCONNECTION\b", "CONNEXION");
            R(@"(?-i)\bRESULT\b", "RÉSULTAT");
            // Placed after "CHECK THIS STEP" so that heading is translated whole. This pattern
            // then catches any remaining standalone uppercase "STEP", for example in "STEP 3".
            R(@"(?-i)\bSTEP\b", "ÉTAPE");
            R(@"(?-i)\bSHOW LIVE\b", "AFFICHER LIVE");
            R(@"(?-i)\bMANUAL CHECK\b", "CONTRÔLE MANUEL");
            R(@"(?-i)\bIMPORT ACTIONS\b", "IMPORTER ACTIONS");
            // The plus sign is escaped because an unescaped "+" would act as a quantifier on the
            // preceding space.
            R(@"(?-i)CLEAR \+ RE-READ", "EFFACER + RELIRE");
            // Each replacement also rescans text produced by earlier ones, so no French
            // replacement may contain an English pattern from further down the list.
            return t;
        }

        /// <summary>
        /// Spanish counterpart of the French translator. It uses the same patterns in the same
        /// order, with the same blank-input handling and the same phrase-before-fragment ordering,
        /// and only the replacement texts differ.
        /// </summary>
        private static string TranslateFaultFindingBlockEs(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;
            string t = text;
            // As in the French version, this closure reassigns t on every call and matches
            // case-insensitively unless a pattern starts with (?-i).
            Action<string, string> R = delegate (string p, string rep) { t = System.Text.RegularExpressions.Regex.Replace(t, p, rep, System.Text.RegularExpressions.RegexOptions.IgnoreCase); };

            R(@"Fault Finding catalogue opened for ALL OBD2 ECUs in selected model\. Select a fault row to open the guided test\.", "Catálogo de Localización de averías abierto para TODAS las ECU OBD2 del modelo seleccionado. Seleccione una fila de avería para abrir la prueba guiada.");
            R(@"Fault Finding catalogue opened\. Select a fault row to open the guided test\.", "Catálogo de Localización de averías abierto. Seleccione una fila de avería para abrir la prueba guiada.");
            R(@"Fault Finding live parameters loaded for this step\. Use Show on the matching value\.", "Parámetros en vivo de Localización de averías cargados para este paso. Use Mostrar en el valor correspondiente.");
            R(@"Fault Finding imported matching Actions/Cycles\. Use Run inside the Fault Finding window\.", "Localización de averías importó acciones/ciclos correspondientes. Use Ejecutar dentro de la ventana de Localización de averías.");
            R(@"Fault Finding opened for", "Localización de averías abierta para");
            // Must precede "Follow the checklist" for the same reason as in the French chain. The
            // Spanish phrasing of "Not OK" used here is "No OK".
            R(@"Follow the checklist and confirm OK / Not OK", "Siga la lista de comprobación y confirme OK / No OK");
            R(@"Follow the checklist", "Siga la lista de comprobación");
            R(@"No exact SDx ECU reference loaded yet\. Use the connection and checklist above, then verify exact connector/pin data in official workshop documentation\.", "Aún no hay una referencia ECU SDx exacta cargada. Use la conexión y la lista de comprobación de arriba y verifique los datos exactos de conector/pines en la documentación oficial de taller.");
            R(@"Verify battery/support voltage before diagnosis\.", "Compruebe la tensión de batería/soporte antes del diagnóstico.");
            R(@"Use a stable power supply for any diagnostic work, coding, actuator testing, or clearing\.", "Use una fuente de alimentación estable para diagnóstico, codificación, pruebas de actuadores o borrado.");
            R(@"Verify ECU permanent supply, ignition supply and ground path", "Compruebe la alimentación permanente de la ECU, la alimentación de contacto y la conexión de masa");
            R(@"Compare live supply/voltage values when the ECU exposes them", "Compare los valores en vivo de alimentación/tensión cuando la ECU los muestre");
            R(@"Open live parameters and compare the related sensor/value/status with the real vehicle condition", "Abra los parámetros en vivo y compare el sensor/valor/estado relacionados con el estado real del vehículo");
            R(@"Import the matching actuator/cycle into this Fault Finding window", "Importe el actuador/ciclo correspondiente en esta ventana de Localización de averías");
            R(@"Run it here with the normal SDx safety confirmation, without changing the main page", "Ejecútelo aquí con la confirmación de seguridad SDx normal, sin cambiar la página principal");
            R(@"After the cause is repaired, clear the fault result and read the ECU memory again to confirm the fault does not return", "Tras reparar la causa, borre el resultado y vuelva a leer la memoria de la ECU para confirmar que la avería no regresa");
            R(@"Check ECU connector lock, water ingress, corrosion, pushed-back terminals, pin tension, broken wire near connector, and repair history", "Compruebe el bloqueo del conector de la ECU, entrada de agua, corrosión, terminales retraídos, tensión de los pines, cable roto cerca del conector e historial de reparaciones");
            R(@"Check the exact component mentioned in the fault text, then trace signal wire, supply wire and ground wire between component and ECU", "Compruebe el componente indicado en el texto de la avería y siga el cable de señal, alimentación y masa entre el componente y la ECU");
            R(@"For CAN/K-line faults, check diagnostic/CAN line continuity and short to \+/ground before replacing modules", "Para averías CAN/K-line, compruebe la continuidad de la línea de diagnóstico/CAN y cortocircuitos a positivo/masa antes de sustituir módulos");
            R(@"Use the matching wiring reference below when available for connector and pin checks", "Use la referencia de cableado correspondiente de abajo, si está disponible, para las comprobaciones de conector y pines");
            R(@"No exact involved live parameter matched this specific fault/check step", "Ningún parámetro en vivo relacionado coincide exactamente con este paso de avería/comprobación");
            R(@"Involved Live Parameters for this fault", "Parámetros en vivo relacionados con esta avería");
            R(@"Imported Actions / Cycles for this fault", "Acciones / ciclos importados para esta avería");
            R(@"Select step 5 or click Import Actions to load matching actuators/cycles here", "Seleccione el paso 5 o haga clic en Importar acciones para cargar aquí los actuadores/ciclos correspondientes");
            R(@"Connect ECU first before importing actions/cycles\.", "Conecte primero la ECU antes de importar acciones/ciclos.");
            R(@"No matching actuator/cycle command for this fault\. ECU menu/reference pages are filtered out\.", "Ningún comando de actuador/ciclo correspondiente para esta avería. Las páginas de menú/referencia de la ECU están excluidas.");
            R(@"Guided data-card question\. Choose OK when the answer/condition matches, or Not OK when it does not:", "Pregunta guiada de la ficha de datos. Elija OK cuando la respuesta/condición coincida, o No OK cuando no:");
            R(@"Stop here: this answer identifies the likely cause", "Deténgase aquí: esta respuesta identifica la causa probable");
            R(@"Repair/verify this item, then clear and re-read ECU memory", "Repare/verifique este punto y, después, borre y vuelva a leer la memoria de la ECU");
            R(@"Continue to the next guided check", "Continúe con la siguiente comprobación guiada");
            R(@"Confirm OK when this check is correct\.", "Confirme OK cuando esta comprobación sea correcta.");
            R(@"Choose Not OK when this step finds the likely cause\.", "Elija No OK cuando este paso encuentre la causa probable.");
            R(@"Connector/pins: use the selected model wiring/manual for exact connector number, terminal number and wire colour", "Conector/pines: use el esquema/manual del modelo seleccionado para el número exacto de conector, terminal y color de cable");
            R(@"Do not replace parts before supply, ground, connector condition, live value and actuator/cycle checks are confirmed", "No sustituya piezas antes de confirmar alimentación, masa, estado del conector, valores en vivo y comprobaciones de actuador/ciclo");
            R(@"Inspect the connector and wiring for", "Inspeccione el conector y el cableado para");
            R(@"Check battery voltage", "Comprobar tensión de batería");
            R(@"Check ECU supply and ground", "Comprobar alimentación y masa de la ECU");
            R(@"Check connector / pins / wiring", "Comprobar conector / pines / cableado");
            R(@"Check matching live parameter", "Comprobar parámetro en vivo relacionado");
            R(@"Run matching actuator test if available", "Ejecutar el test de actuador relacionado si está disponible");
            R(@"Clear fault and re-read ECU memory", "Borrar avería y releer memoria de la ECU");
            R(@"Clear fault and reread ECU memory", "Borrar avería y releer memoria de la ECU");
            R(@"\bModel plug type\b", "Tipo de conector del modelo");
            R(@"\bECU diagnostic pin\b", "Pin de diagnóstico ECU");
            R(@"\bSupported under / also named\b", "Compatible como / también llamado");
            R(@"\bfault catalogue present\b", "catálogo de averías presente");
            R(@"\bGeneral fault code\b", "Código de avería general");
            R(@"\bSelected ECU\b", "ECU seleccionada");
            R(@"\bSupported SDx model overview\b", "Resumen de modelos SDx compatibles");
            R(@"\bSupported as\b", "Compatible como");
            R(@"\bModel note\b", "Nota del modelo");
            R(@"\bCurrent result\b", "Resultado actual");
            R(@"\bNot OK - likely cause found\b", "No OK - causa probable encontrada");
            // Runs after every sentence that contains "Not OK" and after the "likely cause found"
            // label, so only a standalone "Not OK" is still left in English at this point.
            R(@"\bNot OK\b", "No OK");
            // The replacement equals the English word, but matching ignores case, so "ERROR" or
            // "error" come out as "Error".
            R(@"\bError\b", "Error");
            R(@"(?-i)\bCHECK THIS STEP\b", "COMPRUEBE ESTE PASO");
            R(@"(?-i)\bANSWER CHOICES\b", "OPCIONES DE RESPUESTA");
            R(@"(?-i)\bFAULT REFERENCE\b", "REFERENCIA DE AVERÍA");
            R(@"(?-i)\bFAULT GUIDE\b", "GUÍA DE AVERÍA");
            R(@"(?-i)ECU / WORKSHOP GUIDE", "ECU / GUÍA DE TALLER");
            R(@"(?-i)\bCONNECTION\b", "CONEXIÓN");
            R(@"(?-i)\bRESULT\b", "RESULTADO");
            // Runs after "CHECK THIS STEP" so that heading is translated whole. This pattern then
            // replaces any remaining uppercase "STEP" with "PASO".
            R(@"(?-i)\bSTEP\b", "PASO");
            R(@"(?-i)\bSHOW LIVE\b", "VER EN VIVO");
            R(@"(?-i)\bMANUAL CHECK\b", "COMPROBACIÓN MANUAL");
            R(@"(?-i)\bIMPORT ACTIONS\b", "IMPORTAR ACCIONES");
            R(@"(?-i)CLEAR \+ RE-READ", "BORRAR + RELEER");
            return t;
        }

        /// <summary>
        /// German counterpart of the French and Spanish translators, with the same patterns, order
        /// and blank-input handling. The German replacements move the verb to the end, so each
        /// label is replaced as a whole phrase.
        /// </summary>
        private static string TranslateFaultFindingBlockDe(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;
            string t = text;
            Action<string, string> R = delegate (string p, string rep) { t = System.Text.RegularExpressions.Regex.Replace(t, p, rep, System.Text.RegularExpressions.RegexOptions.IgnoreCase); };

            R(@"Fault Finding catalogue opened for ALL OBD2 ECUs in selected model\. Select a fault row to open the guided test\.", "Fehlersuche-Katalog für ALLE OBD2-ECUs des gewählten Modells geöffnet. Fehlerzeile wählen, um den geführten Test zu öffnen.");
            R(@"Fault Finding catalogue opened\. Select a fault row to open the guided test\.", "Fehlersuche-Katalog geöffnet. Fehlerzeile wählen, um den geführten Test zu öffnen.");
            R(@"Fault Finding live parameters loaded for this step\. Use Show on the matching value\.", "Fehlersuche-Live-Parameter für diesen Schritt geladen. Anzeigen beim passenden Wert verwenden.");
            R(@"Fault Finding imported matching Actions/Cycles\. Use Run inside the Fault Finding window\.", "Fehlersuche hat passende Aktionen/Zyklen geladen. Ausführen im Fehlersuche-Fenster verwenden.");
            R(@"Fault Finding opened for", "Fehlersuche geöffnet für");
            // Ordered before the shorter "Follow the checklist" so that the full instruction,
            // including "Nicht OK", becomes one German sentence.
            R(@"Follow the checklist and confirm OK / Not OK", "Der Checkliste folgen und OK / Nicht OK bestätigen");
            R(@"Follow the checklist", "Der Checkliste folgen");
            R(@"No exact SDx ECU reference loaded yet\. Use the connection and checklist above, then verify exact connector/pin data in official workshop documentation\.", "Noch keine exakte SDx-ECU-Referenz geladen. Anschluss und Checkliste oben verwenden, danach genaue Stecker-/Pin-Daten in der offiziellen Werkstattdokumentation prüfen.");
            R(@"Verify battery/support voltage before diagnosis\.", "Batterie-/Stützspannung vor der Diagnose prüfen.");
            R(@"Use a stable power supply for any diagnostic work, coding, actuator testing, or clearing\.", "Für Diagnose, Codierung, Aktortests und Löschen eine stabile Stromversorgung verwenden.");
            R(@"Verify ECU permanent supply, ignition supply and ground path", "ECU-Dauerversorgung, Zündungsversorgung und Masseverbindung prüfen");
            R(@"Compare live supply/voltage values when the ECU exposes them", "Live-Versorgungs-/Spannungswerte vergleichen, wenn das ECU sie bereitstellt");
            R(@"Open live parameters and compare the related sensor/value/status with the real vehicle condition", "Live-Parameter öffnen und zugehörigen Sensor/Wert/Status mit dem realen Fahrzeugzustand vergleichen");
            R(@"Import the matching actuator/cycle into this Fault Finding window", "Passenden Aktor/Zyklus in dieses Fehlersuche-Fenster laden");
            R(@"Run it here with the normal SDx safety confirmation, without changing the main page", "Hier mit der normalen SDx-Sicherheitsbestätigung ausführen, ohne die Hauptseite zu wechseln");
            R(@"After the cause is repaired, clear the fault result and read the ECU memory again to confirm the fault does not return", "Nach der Reparatur der Ursache das Fehlerergebnis löschen und den ECU-Speicher erneut auslesen, um zu bestätigen, dass der Fehler nicht zurückkehrt");
            R(@"Check ECU connector lock, water ingress, corrosion, pushed-back terminals, pin tension, broken wire near connector, and repair history", "ECU-Steckerverriegelung, Wassereintritt, Korrosion, zurückgedrückte Kontakte, Pin-Haltekraft, Kabelbruch nahe dem Stecker und Reparaturhistorie prüfen");
            R(@"Check the exact component mentioned in the fault text, then trace signal wire, supply wire and ground wire between component and ECU", "Das im Fehlertext genannte Bauteil prüfen, dann Signal-, Versorgungs- und Masseleitung zwischen Bauteil und ECU verfolgen");
            R(@"For CAN/K-line faults, check diagnostic/CAN line continuity and short to \+/ground before replacing modules", "Bei CAN/K-Line-Fehlern Durchgang der Diagnose-/CAN-Leitung und Kurzschluss nach Plus/Masse prüfen, bevor Module getauscht werden");
            R(@"Use the matching wiring reference below when available for connector and pin checks", "Falls vorhanden, die passende Verdrahtungsreferenz unten für Stecker- und Pin-Prüfungen verwenden");
            R(@"No exact involved live parameter matched this specific fault/check step", "Kein zugehöriger Live-Parameter passt genau zu diesem Fehler-/Prüfschritt");
            R(@"Involved Live Parameters for this fault", "Zugehörige Live-Parameter für diesen Fehler");
            R(@"Imported Actions / Cycles for this fault", "Geladene Aktionen / Zyklen für diesen Fehler");
            R(@"Select step 5 or click Import Actions to load matching actuators/cycles here", "Schritt 5 wählen oder Aktionen laden klicken, um passende Aktoren/Zyklen hier zu laden");
            R(@"Connect ECU first before importing actions/cycles\.", "Zuerst ECU verbinden, bevor Aktionen/Zyklen geladen werden.");
            R(@"No matching actuator/cycle command for this fault\. ECU menu/reference pages are filtered out\.", "Kein passender Aktor-/Zyklusbefehl für diesen Fehler. ECU-Menü-/Referenzseiten sind ausgefiltert.");
            R(@"Guided data-card question\. Choose OK when the answer/condition matches, or Not OK when it does not:", "Geführte Datenkarten-Frage. OK wählen, wenn Antwort/Zustand passt, sonst Nicht OK:");
            R(@"Stop here: this answer identifies the likely cause", "Hier stoppen: Diese Antwort zeigt die wahrscheinliche Ursache");
            R(@"Repair/verify this item, then clear and re-read ECU memory", "Diesen Punkt reparieren/prüfen, danach löschen und ECU-Speicher erneut auslesen");
            R(@"Continue to the next guided check", "Mit der nächsten geführten Prüfung fortfahren");
            R(@"Confirm OK when this check is correct\.", "OK bestätigen, wenn diese Prüfung in Ordnung ist.");
            R(@"Choose Not OK when this step finds the likely cause\.", "Nicht OK wählen, wenn dieser Schritt die wahrscheinliche Ursache findet.");
            R(@"Connector/pins: use the selected model wiring/manual for exact connector number, terminal number and wire colour", "Stecker/Pins: Für genaue Steckernummer, Klemmennummer und Kabelfarbe den Schaltplan/das Handbuch des gewählten Modells verwenden");
            R(@"Do not replace parts before supply, ground, connector condition, live value and actuator/cycle checks are confirmed", "Keine Teile tauschen, bevor Versorgung, Masse, Steckerzustand, Live-Werte und Aktor-/Zyklusprüfungen bestätigt sind");
            R(@"Inspect the connector and wiring for", "Stecker und Verkabelung prüfen auf");
            R(@"Check battery voltage", "Batteriespannung prüfen");
            R(@"Check ECU supply and ground", "ECU-Versorgung und Masse prüfen");
            R(@"Check connector / pins / wiring", "Stecker / Pins / Verkabelung prüfen");
            R(@"Check matching live parameter", "Passenden Live-Parameter prüfen");
            R(@"Run matching actuator test if available", "Passenden Aktortest ausführen falls verfügbar");
            R(@"Clear fault and re-read ECU memory", "Fehler löschen und ECU-Speicher erneut auslesen");
            R(@"Clear fault and reread ECU memory", "Fehler löschen und ECU-Speicher erneut auslesen");
            R(@"\bModel plug type\b", "Modell-Steckertyp");
            R(@"\bECU diagnostic pin\b", "ECU-Diagnosepin");
            R(@"\bSupported under / also named\b", "Unterstützt unter / auch genannt");
            R(@"\bfault catalogue present\b", "Fehlerkatalog vorhanden");
            R(@"\bGeneral fault code\b", "Allgemeiner Fehlercode");
            R(@"\bSelected ECU\b", "Ausgewähltes ECU");
            R(@"\bSupported SDx model overview\b", "Übersicht unterstützter SDx-Modelle");
            R(@"\bSupported as\b", "Unterstützt als");
            R(@"\bModel note\b", "Modellhinweis");
            R(@"\bCurrent result\b", "Aktuelles Ergebnis");
            R(@"\bNot OK - likely cause found\b", "Nicht OK - wahrscheinliche Ursache gefunden");
            R(@"\bNot OK\b", "Nicht OK");
            // After this step "Fehler" also appears in many earlier outputs. No later pattern
            // matches it, so it is not rewritten again.
            R(@"\bError\b", "Fehler");
            R(@"(?-i)\bCHECK THIS STEP\b", "DIESEN SCHRITT PRÜFEN");
            R(@"(?-i)\bANSWER CHOICES\b", "ANTWORTOPTIONEN");
            R(@"(?-i)\bFAULT REFERENCE\b", "FEHLERREFERENZ");
            R(@"(?-i)\bFAULT GUIDE\b", "FEHLERLEITFADEN");
            R(@"(?-i)ECU / WORKSHOP GUIDE", "ECU / WERKSTATT-LEITFADEN");
            R(@"(?-i)\bCONNECTION\b", "ANSCHLUSS");
            R(@"(?-i)\bRESULT\b", "ERGEBNIS");
            R(@"(?-i)\bSTEP\b", "SCHRITT");
            R(@"(?-i)\bSHOW LIVE\b", "LIVE ANZEIGEN");
            R(@"(?-i)\bMANUAL CHECK\b", "MANUELLE PRÜFUNG");
            R(@"(?-i)\bIMPORT ACTIONS\b", "AKTIONEN LADEN");
            R(@"(?-i)CLEAR \+ RE-READ", "LÖSCHEN + NEU LESEN");
            return t;
        }
        /// <summary>
        /// Reduces reference text to at most five non-blank lines. Each line goes through
        /// ReleaseUiText and is then passed to ShortFaultFindingText with a limit of 90. For
        /// example, input with two blank lines and eight text lines yields the first five text
        /// lines. Blank lines do not count toward the limit.
        /// </summary>
        private static string ShortFaultFindingReferenceBlock(string text)
        {
            // Blank or null input gives an empty string, not null, unlike the translators, which
            // return blank input as it is.
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            List<string> lines = new List<string>();
            // "\r\n" is replaced before a lone "\r", so a Windows break becomes one "\n" rather
            // than two. Otherwise the split would produce an extra empty line.
            foreach (string raw in text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
            {
                // The blank check runs on the processed line, so a line that ReleaseUiText turns
                // into whitespace is dropped as well.
                string line = ReleaseUiText(raw);
                if (string.IsNullOrWhiteSpace(line)) continue;
                // Each line is passed to ShortFaultFindingText with the fixed limit of 90 before
                // it is counted.
                lines.Add(ShortFaultFindingText(line, 90));
                // Stops reading once five lines are collected. The rest of the input is never
                // processed.
                if (lines.Count >= 5) break;
            }
            // Joined with Environment.NewLine, so the result uses the platform line break whatever
            // breaks the input had.
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Appends each non-blank line of text to the caller's list with the indent in front, and
        /// does not shorten or limit the lines. For example, "A\r\n\r\nB" with indent "  " adds "
        /// A" and "  B".
        /// </summary>
        private static void AddIndentedMultiline(List<string> lines, string text, string indent)
        {
            // A null list or blank text makes this a no-op, and nothing is added.
            if (lines == null || string.IsNullOrWhiteSpace(text)) return;
            foreach (string raw in text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
            {
                string line = ReleaseUiText(raw);
                if (string.IsNullOrWhiteSpace(line)) continue;
                // A null indent is treated as no indent instead of adding the text "null" or
                // throwing.
                lines.Add((indent ?? string.Empty) + line);
            }
        }

        /// <summary>
        /// Appends the text to the caller's list as bullet items. If the trimmed text spans several
        /// lines, each line becomes one item. Otherwise the single line is split into sentences,
        /// and each sentence becomes one item.
        /// </summary>
        private static void AddFaultFindingReadableBullets(List<string> lines, string text, string bullet)
        {
            if (lines == null || string.IsNullOrWhiteSpace(text)) return;
            // The text is trimmed before the line-break test, so "Check fuse.\n" counts as
            // single-line and takes the sentence-splitting path below.
            string clean = text.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
            // Any remaining "\n" means the text already has its own line structure, so that
            // structure is kept instead of splitting into sentences.
            if (clean.IndexOf('\n') >= 0)
            {
                foreach (string raw in clean.Split('\n'))
                {
                    // TrimStart removes any leading run of dashes, bullet dots and spaces in any
                    // mix, so "- • Check relay" becomes "Check relay". The caller's bullet then
                    // replaces the old marker instead of being added next to it.
                    string item = CleanText(raw).TrimStart('-', '•', ' ');
                    if (!string.IsNullOrWhiteSpace(item)) lines.Add((bullet ?? string.Empty) + item);
                }
                // Returns here so multi-line text is never also split into sentences.
                return;
            }
            // The lookbehind splits only on whitespace that follows ".", "!" or "?", so each
            // sentence keeps its own punctuation. "Check fuse. Test relay!" gives "Check fuse."
            // and "Test relay!", while "12.5 V" stays whole because no space follows the dot.
            foreach (string sentence in System.Text.RegularExpressions.Regex.Split(clean, @"(?<=[\.\!\?])\s+"))
            {
                string item = CleanText(sentence).TrimStart('-', '•', ' ');
                // A fragment that is empty after cleaning is dropped, and a null bullet is treated
                // as an empty prefix.
                if (!string.IsNullOrWhiteSpace(item)) lines.Add((bullet ?? string.Empty) + item);
            }
        }
    }
}
