/*
 * Rewrites diagnostic function titles written in French, Italian, German, Spanish or English
 * variants into a single English wording, and can then map that English onto Danish, Italian,
 * French, Spanish, German or Japanese titles. ManualFunctionTranslation is the entry point. For
 * any target other than "ing", it first calls itself with "ing" to get the English form, then
 * passes that form to TranslateCanonicalEnglishFunctionToTarget. Both methods apply their tables
 * as a fixed sequence of case-insensitive regex replacements on one working string, so each rule
 * sees the output of every earlier rule and rule order decides which wording wins. Both methods
 * are static and keep no state between calls.
 */
namespace ElvaVan
{
    using System;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.IO.Compression;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Web.Script.Serialization;
    using System.Windows.Forms;

    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns the title in canonical English when the target is "ing" or blank; otherwise it
        /// returns the localized title for the target code. Example: "Controllo Errori" with target
        /// "ita" is rewritten to "Error Check" by the inner "ing" call, then the Italian table
        /// turns it into "Controllo errori".
        /// </summary>
        private static string ManualFunctionTranslation(string raw, string targetCode)
        {
            // Whitespace is trimmed, then any run of leading or trailing single or double quotes,
            // then whitespace again. This lets a quoted title such as ' "Spie" ' reach the tables
            // as Spie.
            string s = CleanText(raw).Trim().Trim('"','\'').Trim();
            // Blank input is returned as the trimmed result, and no table is applied to it.
            if (string.IsNullOrWhiteSpace(s)) return s;

            // A null or whitespace target falls back to "ing". Any other code is trimmed and
            // lowercased, so " ITA " and "ita" behave the same.
            string target = string.IsNullOrWhiteSpace(targetCode) ? "ing" : targetCode.Trim().ToLowerInvariant();
            // Normalize whatever source/cache language produced this source text to English first,
            // then re-localize that canonical English text into the requested target code.
            if (!string.Equals(target, "ing", StringComparison.OrdinalIgnoreCase))
            {
                // This recursive call cannot loop, because "ing" takes the English branch below.
                // For target "en" the English text also passes through the second method's English
                // branch, which returns it through CleanFunctionDisplayTitle; the direct "ing"
                // path returns it without that call.
                string englishCanonical = ManualFunctionTranslation(s, "ing");
                // Codes that the second method does not recognise get the English text back from
                // it.
                return TranslateCanonicalEnglishFunctionToTarget(englishCanonical, target);
            }

            // Whole multi-word titles are matched before their parts. For example, "DIAGNOSI
            // AUTOMATICA CRUSCOTTO" must become "Automatic Dashboard Diagnosis" here, because the
            // later Cruscotto rule would otherwise change it to "DIAGNOSI AUTOMATICA Dashboard",
            // which no rule matches.
            s = Regex.Replace(s, @"DIAGNOSTIC AUTOMATIQUE TABLEAU DE BORD|DIAGNOSI AUTOMATICA CRUSCOTTO", "Automatic Dashboard Diagnosis", RegexOptions.IgnoreCase);
            // Classes such as [ÔO] accept the accented and unaccented spelling. IgnoreCase lets
            // the mixed-case patterns match upper-case source titles too.
            s = Regex.Replace(s, @"CONTR[ÔO]LE\s+Code\s+ISO|Controllo\s+Codice\s+ISO", "ISO Code Check", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"CONTR[ÔO]LE\s+Erreurs|Controllo\s+Errori", "Error Check", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"T[ÉE]MOINS", "Warning Lights", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"SPIE", "Warning Lights", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"AFFICHEUR\s+A\s+FONCTIONS\s+MULTIPLES|Afficheur\s+à\s+fonctions\s+multiples", "Multi-function Display", RegexOptions.IgnoreCase);
            // This rule only matches when the commas sit directly after the words, with optional
            // spaces after each comma.
            s = Regex.Replace(s, @"DEL\s+CARBURANT,\s*AFFICHAGE,\s*ALARME", "Fuel LED, Display, Alarm", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"AIGUILLES", "Gauges", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"CONFIGURATION\s+BOITIER\s+ELECTRONIQUE\s*-\s*TYPE\s+MARCH[ÉE]", "ECU Configuration - Market Type", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"DONNEES\s+HISTORIQUES|DONN[ÉE]ES\s+HISTORIQUES", "Historical Data", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"INTERVENTIONS\s+SUR\s+VOITURE", "Vehicle Interventions", RegexOptions.IgnoreCase);
            // Generic word-level rules start here, after the full-title rules above, so they only
            // touch what those rules left unchanged.
            s = Regex.Replace(s, @"Tableau\s+de\s+Bord", "Dashboard", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"Cruscotto", "Dashboard", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"Erreurs", "Errors", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"Contrôle", "Check", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"Mehrfachleuchtendisplay|AFFICHEUR\s+A\s+FONCTIONS\s+MULTIPLES|Multispia|Multitestigos", "Multi-function Display", RegexOptions.IgnoreCase);
            // Every listed language variant of the odometer reset collapses to one English phrase.
            // The optional (?:des\s+)? and H? parts let one alternative cover both German
            // spellings.
            s = Regex.Replace(s, @"Remise\s+A\s+Z[eé]ro\s+Odom[eè]tre|Aceramiento\s+Od[oó]metro|Azzeramento\s+Odometro|Nulleinstellung\s+(?:des\s+)?H?odometers?|Hodometer\s+Zero|Od[oó]metro\s+Zero|Odometer\s+Zero", "Odometer Zero Setting", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"Kontrollleuchten|T[eé]moins|Testigos|SPIE", "Warning Lights", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"Agujas|Lancette|Aiguilles|Anzeiger|Pointers", "Pointers", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"Manom[eè]tres|Gauges|Strumenti|Instrumentos", "Gauges", RegexOptions.IgnoreCase);
            // The trailing .* consumes everything up to the end of the line after the match. For
            // example, "Led carburante, display, allarme" becomes exactly "Fuel LED, Display,
            // Alarm", whatever punctuation the tail had.
            s = Regex.Replace(s, @"Led\s+Kr[aä]ftstoff.*|Del\s+carburant\b.*|Led\s+carburante.*|Fuel\s+LED.*", "Fuel LED, Display, Alarm", RegexOptions.IgnoreCase);
            // Each rule from here on maps the German, French, Italian and Spanish wording of one
            // title to its English name. Several of them also list the English text itself, so
            // running the method on already-English input leaves it unchanged.
            s = Regex.Replace(s, @"Ereignisdaten|Donn[eé]es\s+historiques|Dati\s+storici|Datos\s+hist[oó]ricos", "Historical Data", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"Eingriffe\s+Am\s+Fahrzeug|Interventions\s+sur\s+voiture|Interventi\s+vettura|Intervenciones\s+veh[ií]culo", "Vehicle Interventions", RegexOptions.IgnoreCase);
            // The first alternative covers the run-together spelling without a space.
            s = Regex.Replace(s, @"SicurezzaBambini|Sicurezza\s+Bambini|Child\s+Safety", "Child Safety", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"Kontrolle\s+des\s+ISO[- ]Code|Controle\s+Code\s+ISO|Controllo\s+Codice\s+ISO|Control\s+C[oó]digo\s+ISO", "ISO Code Check", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"Fehler\s+Kontrolle|Controle\s+Erreurs|Controllo\s+Errori|Control\s+Errores", "Error Check", RegexOptions.IgnoreCase);
            // A trailing colon is dropped. For example, "Cycle Completed: 3" becomes "Cycle
            // Completed 3".
            s = Regex.Replace(s, @"Cycle\s+Completed\s*:|Cycle\s+Completed", "Cycle Completed", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"Inicializaci[oó]n|Initialisierung|Inizializzazione|Initialisation|Initialising|Initialisierung", "Initialization", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"Branchement\s+C[aâ]blages|Connexion\s+C[aâ]blages|Wiring\s+Connection|Collegamento\s+Cablaggi|Conexi[oó]n\s+Cableado", "Wiring Connection", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"Demande\s+Versions|Release\s+Request|Richiesta\s+Versioni|Solicitud\s+Versiones", "Release Request", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"P[eé]dale\s+soulev[eé]e|Pedal\s+released|Pedale\s+sollevato|Pedal\s+levantado", "Pedal Released", RegexOptions.IgnoreCase);
            // The greedy .* spans any words between "Excursion maximum" and "pédale" (or their
            // Italian counterparts), so the whole span is replaced by one English phrase.
            s = Regex.Replace(s, @"Excursion\s+maximum.*p[eé]dale|Maximum\s+pedal\s+travel|Escursione\s+massima.*pedale", "Maximum Pedal Travel", RegexOptions.IgnoreCase);
            // Text that no rule matched is returned as it came in, after the initial trimming.
            return s;
        }

        /// <summary>
        /// Takes a title already in canonical English and replaces known phrases and words with the
        /// target language's wording, using one ordered table for Japanese and a shared five-column
        /// table for the other languages. The result always passes through
        /// CleanFunctionDisplayTitle.
        /// </summary>
        private static string TranslateCanonicalEnglishFunctionToTarget(string raw, string targetCode)
        {
            // Input is trimmed the same way as in ManualFunctionTranslation, so this method can
            // also be called directly with quoted text.
            string r = CleanText(raw).Trim().Trim('"','\'').Trim();
            if (string.IsNullOrWhiteSpace(r)) return r;
            string target = string.IsNullOrWhiteSpace(targetCode) ? "ing" : targetCode.Trim().ToLowerInvariant();
            // "ing" and "en" both mean that English is kept, so no table runs.
            if (target == "ing" || target == "en") return CleanFunctionDisplayTitle(r);

            // Each language accepts a three-letter code and a two-letter code. At most one of
            // these flags can be true for a given target.
            bool da = target == "dan" || target == "da";
            bool it = target == "ita" || target == "it";
            bool fr = target == "fra" || target == "fr";
            bool es = target == "spa" || target == "es";
            bool de = target == "ted" || target == "de";
            bool ja = target == "jpn" || target == "ja";
            if (ja)
            {
                // The delegate writes back into the captured r, so each call works on the result
                // of the previous one. The call order below is therefore the matching priority.
                Action<string,string> jaRep = delegate(string pattern, string replacement)
                {
                    r = Regex.Replace(r, pattern, replacement, RegexOptions.IgnoreCase);
                };
                // Compound phrases such as "Fault Codes" are listed before the single words
                // "Faults" and "Fault". If the single word ran first, the phrase would be split
                // into a half-translated mix that no later rule matches.
                jaRep(@"\bFault Codes\b", "故障コード");
                jaRep(@"\bFault Guide\b", "故障ガイド");
                jaRep(@"\bFault Finding\b", "故障診断");
                jaRep(@"\bRead Faults\b", "故障読取");
                jaRep(@"\bClear Faults\b", "故障消去");
                jaRep(@"\bRead Parameters\b", "パラメータ読取");
                jaRep(@"\bAutomatic Dashboard Diagnosis\b", "メーターパネル自動診断");
                jaRep(@"\bISO Code Check\b", "ISOコード確認");
                jaRep(@"\bError Check\b", "エラーチェック");
                jaRep(@"\bWarning Lights\b", "警告灯");
                // [- ] accepts both "Multi-function" and "Multi function".
                jaRep(@"\bMulti[- ]function Display\b", "マルチファンクション表示");
                jaRep(@"\bFuel LED, Display, Alarm\b", "燃料LED・表示・アラーム");
                jaRep(@"\bECU Configuration - Market Type\b", "ECU設定 - 市場タイプ");
                jaRep(@"\bHistorical Data\b", "履歴データ");
                jaRep(@"\bVehicle Interventions\b", "車両作業履歴");
                jaRep(@"\bOdometer Zero Setting\b", "オドメーターゼロ設定");
                jaRep(@"\bInitialization\b", "初期化");
                jaRep(@"\bWiring Connection\b", "配線接続");
                jaRep(@"\bRelease Request\b", "バージョン要求");
                jaRep(@"\bPedal Released\b", "ペダル解放");
                jaRep(@"\bMaximum Pedal Travel\b", "最大ペダルストローク");
                jaRep(@"\bSelf[- ]Learning\b", "自己学習");
                jaRep(@"\bClutch Configuration\b", "クラッチ設定");
                jaRep(@"\bController Reset\b", "コントローラーリセット");
                jaRep(@"\bAirbag connection\b", "エアバッグ接続");
                // The escaped dot matches the literal abbreviation "warn.light" rather than any
                // character.
                jaRep(@"\bFailure warn\.light\b", "故障警告灯");
                jaRep(@"\bPump Motor\b", "ポンプモーター");
                jaRep(@"\bSolenoid Valve\b", "ソレノイドバルブ");
                jaRep(@"\bSpeed Sensor\b", "速度センサー");
                jaRep(@"\bHysteresis Battery Voltage\b", "ヒステリシス付きバッテリー電圧");
                jaRep(@"\bBattery Voltage\b", "バッテリー電圧");
                jaRep(@"\bEngine Speed\b", "エンジン回転数");
                // \b stops "Actuator" from matching inside "Actuators". Plural and singular
                // therefore need separate rules, even though both map to the same Japanese word
                // here.
                jaRep(@"\bActuators\b", "アクチュエータ");
                jaRep(@"\bActuator\b", "アクチュエータ");
                jaRep(@"\bCycles\b", "サイクル");
                jaRep(@"\bCycle\b", "サイクル");
                jaRep(@"\bProcedures\b", "手順");
                jaRep(@"\bProcedure\b", "手順");
                jaRep(@"\bProgramming\b", "プログラミング");
                jaRep(@"\bCoding\b", "コーディング");
                jaRep(@"\bParameters\b", "パラメータ");
                jaRep(@"\bParameter\b", "パラメータ");
                jaRep(@"\bFaults\b", "故障");
                jaRep(@"\bFault\b", "故障");
                jaRep(@"\bReady\b", "準備完了");
                jaRep(@"\bActive\b", "アクティブ");
                jaRep(@"\bLocked\b", "ロック中");
                jaRep(@"\bHelp\b", "ヘルプ");
                jaRep(@"\bLeft\b", "左");
                jaRep(@"\bRight\b", "右");
                jaRep(@"\bFront\b", "前");
                jaRep(@"\bRear\b", "後");
                jaRep(@"\bValve\b", "バルブ");
                jaRep(@"\bRelay\b", "リレー");
                jaRep(@"\bShow Live\b", "ライブ表示");
                jaRep(@"\bImport Actions\b", "アクション読込");
                // The plus sign is escaped because a bare + is a regex quantifier.
                jaRep(@"\bClear \+ Re-read\b", "消去 + 再読取");
                jaRep(@"\bConfirm OK\b", "OK確認");
                jaRep(@"\bNot OK\b", "NG");
                jaRep(@"\bNext\b", "次へ");
                jaRep(@"\bClose\b", "閉じる");
                jaRep(@"\bName\b", "名称");
                jaRep(@"\bLicense\b", "ライセンス");
                jaRep(@"\bRun\b", "実行");
                jaRep(@"\bAction\b", "アクション");
                jaRep(@"\bResult\b", "結果");
                jaRep(@"\bStep\b", "ステップ");
                jaRep(@"\bGuide\b", "ガイド");
                jaRep(@"\bChecklist\b", "チェックリスト");
                jaRep(@"\bStatistical Data Transfer\b", "統計データ転送");
                jaRep(@"\bDashboard Configuration\b", "メーターパネル設定");
                jaRep(@"\bConfiguration Dashboard\b", "メーターパネル設定");
                jaRep(@"\bConfiguration\b", "設定");
                jaRep(@"\bMarket Type\b", "市場タイプ");
                jaRep(@"\bInstrument Cluster Replacement\b", "メーターパネル交換");
                jaRep(@"\bECU replacement preparation\b", "ECU交換準備");
                jaRep(@"\bRestore previous backup\b", "以前のバックアップ復元");
                jaRep(@"\bCoolant Temperature\b", "冷却水温度");
                jaRep(@"\bOutside Temperature\b", "外気温");
                jaRep(@"\bOil Temperature\b", "油温");
                jaRep(@"\bVehicle Speed\b", "車速");
                jaRep(@"\bShock Absorber Control\b", "ショックアブソーバー制御");
                // \.? makes the final dot optional, so both "Contr" and "Contr." match.
                jaRep(@"\bDriver Window Contr\.?\b", "運転席ウィンドウ操作");
                jaRep(@"\bPass\. Window Contr\.?\b", "助手席ウィンドウ操作");
                jaRep(@"\bDriver Door Ext\. Handle\b", "運転席ドア外側ハンドル");
                jaRep(@"\bDriver Door Int\. Handle\b", "運転席ドア内側ハンドル");
                jaRep(@"\bDriver Side Door Lock Control\b", "運転席側ドアロック制御");
                jaRep(@"\bDriver Door Status\b", "運転席ドア状態");
                jaRep(@"\bDriver Door-Lock Motor\b", "運転席ドアロックモーター");
                jaRep(@"\bDriver Window Stop\b", "運転席ウィンドウ停止位置");
                jaRep(@"\bPass\. Door Ext\. Handle\b", "助手席ドア外側ハンドル");
                jaRep(@"\bPass\. Door Int\. Handle\b", "助手席ドア内側ハンドル");
                jaRep(@"\bPassenger Side Door Lock Control\b", "助手席側ドアロック制御");
                jaRep(@"\bPass\. Door Status\b", "助手席ドア状態");
                jaRep(@"\bPass\. Door-Lock Motor\b", "助手席ドアロックモーター");
                jaRep(@"\bPass\. Window Stop\b", "助手席ウィンドウ停止位置");
                jaRep(@"\bDoors By Immobilizer Status\b", "イモビライザーによるドア状態");
                jaRep(@"\bTachometer Sensor Input\b", "タコメーターセンサー入力");
                jaRep(@"\bInternal Error\b", "内部エラー");
                jaRep(@"\bDashboard CAN\b", "メーターパネルCAN");
                jaRep(@"\bEngine Ground\b", "エンジンアース");
                jaRep(@"\bOil Pressure Sensor\b", "油圧センサー");
                jaRep(@"\bFuel Level Sensor\b", "燃料レベルセンサー");
                jaRep(@"\bOil Pressure\b", "油圧");
                jaRep(@"\bFuel Level\b", "燃料レベル");
                jaRep(@"\bDriver\b", "運転席");
                jaRep(@"\bPassenger\b", "助手席");
                jaRep(@"\bTemperature\b", "温度");
                jaRep(@"\bPressure\b", "圧力");
                jaRep(@"\bSensor\b", "センサー");
                jaRep(@"\bMotor\b", "モーター");
                jaRep(@"\bAlternator Charge\b", "オルタネーター充電");
                jaRep(@"\bASR Cut-Out Control\b", "ASRカットアウト制御");
                jaRep(@"\bBrake Pad Wear\b", "ブレーキパッド摩耗");
                jaRep(@"\bBrake Wear Warning Light\b", "ブレーキ摩耗警告灯");
                jaRep(@"\bCheck Engine Warning Light\b", "チェックエンジン警告灯");
                jaRep(@"\bSuspensions\b", "サスペンション");
                // The Japanese branch ends here and never reaches the five-language table.
                return CleanFunctionDisplayTitle(r);
            }
            // A target that is not English, Japanese or one of the five table languages gets the
            // English title back, passed only through CleanFunctionDisplayTitle.
            if (!(da || it || fr || es || de)) return CleanFunctionDisplayTitle(r);

            // L picks one of five spellings by the flag that is set, checked in the order da, it,
            // fr, es. The last argument is returned otherwise, which after the check above only
            // happens when de is set.
            Func<string,string,string,string,string,string> L = delegate(string xda, string xit, string xfr, string xes, string xde)
            {
                // Example: with target "fra", L("Fejl","Guasti","Défauts","Fallos","Fehler")
                // returns "Défauts".
                return da ? xda : it ? xit : fr ? xfr : es ? xes : xde;
            };
            // Works like jaRep: it mutates the captured r, so the listing order is the order in
            // which replacements apply.
            Action<string,string> rep = delegate(string pattern, string replacement)
            {
                r = Regex.Replace(r, pattern, replacement, RegexOptions.IgnoreCase);
            };

            // Compound titles come before the single words they contain. For example, with target
            // "da" the text "Fault Codes" becomes "Fejlkoder" rather than "Fejl Codes".
            rep(@"\bFault Codes\b", L("Fejlkoder","Codici guasto","Codes défaut","Códigos de fallos","Fehlercodes"));
            rep(@"\bFault Guide\b", L("Fejlguide","Guida guasti","Guide défauts","Guía de fallos","Fehlerleitfaden"));
            rep(@"\bFault Finding step result\b", L("Fejlfindingstrin resultat","Risultato passo ricerca guasti","Résultat étape recherche de panne","Resultado paso búsqueda de fallos","Fehlersuchschritt-Ergebnis"));
            rep(@"\bFault Finding checklist\b", L("Fejlfindingstjekliste","Checklist ricerca guasti","Liste de contrôle recherche de panne","Lista de comprobación de fallos","Fehlersuche-Checkliste"));
            rep(@"\bFault Finding Step\b", L("Fejlfindingstrin","Passo ricerca guasti","Étape recherche de panne","Paso de búsqueda de fallos","Fehlersuchschritt"));
            rep(@"\bFault Finding\b", L("Fejlfinding","Ricerca guasti","Recherche de panne","Búsqueda de fallos","Fehlersuche"));
            rep(@"\bRead Faults\b", L("Læs fejl","Leggi guasti","Lire défauts","Leer fallos","Fehler lesen"));
            rep(@"\bClear Faults\b", L("Ryd fejl","Cancella guasti","Effacer défauts","Borrar fallos","Fehler löschen"));
            rep(@"\bRead Parameters\b", L("Læs parametre","Leggi parametri","Lire paramètres","Leer parámetros","Parameter lesen"));
            rep(@"\bAutomatic Dashboard Diagnosis\b", L("Automatisk instrumentdiagnose","Diagnosi automatica cruscotto","Diagnostic automatique tableau de bord","Diagnóstico automático del cuadro","Automatische Kombiinstrument-Diagnose"));
            rep(@"\bISO Code Check\b", L("ISO-kodekontrol","Controllo codice ISO","Contrôle code ISO","Control código ISO","ISO-Code-Prüfung"));
            rep(@"\bError Check\b", L("Fejlkontrol","Controllo errori","Contrôle erreurs","Control de errores","Fehlerprüfung"));
            // Several outputs in this table are the same strings ManualFunctionTranslation
            // recognises as input. For example, Italian "Spie" maps back to "Warning Lights", so a
            // title already in Italian is translated back to English and then to Italian again.
            rep(@"\bWarning Lights\b", L("Advarselslamper","Spie","Témoins","Testigos","Kontrollleuchten"));
            rep(@"\bMulti[- ]function Display\b", L("Multifunktionsdisplay","Display multifunzione","Afficheur multifonction","Pantalla multifunción","Mehrfunktionsanzeige"));
            rep(@"\bFuel LED, Display, Alarm\b", L("Brændstof-LED, display, alarm","LED carburante, display, allarme","DEL carburant, affichage, alarme","LED combustible, pantalla, alarma","Kraftstoff-LED, Anzeige, Alarm"));
            rep(@"\bECU Configuration - Market Type\b", L("ECU-konfiguration - markedstype","Configurazione ECU - tipo mercato","Configuration ECU - type marché","Configuración ECU - tipo mercado","ECU-Konfiguration - Markttyp"));
            rep(@"\bHistorical Data\b", L("Historiske data","Dati storici","Données historiques","Datos históricos","Historische Daten"));
            rep(@"\bVehicle Interventions\b", L("Køretøjsinterventioner","Interventi veicolo","Interventions véhicule","Intervenciones del vehículo","Fahrzeugeingriffe"));
            rep(@"\bOdometer Zero Setting\b", L("Nulstilling af kilometertæller","Azzeramento odometro","Remise à zéro odomètre","Puesta a cero del odómetro","Kilometerzähler-Nullstellung"));
            rep(@"\bInitialization\b", L("Initialisering","Inizializzazione","Initialisation","Inicialización","Initialisierung"));
            rep(@"\bWiring Connection\b", L("Ledningsforbindelse","Collegamento cablaggio","Connexion câblage","Conexión de cableado","Kabelverbindung"));
            rep(@"\bRelease Request\b", L("Versionsforespørgsel","Richiesta versioni","Demande versions","Solicitud de versiones","Versionsabfrage"));
            rep(@"\bPedal Released\b", L("Pedal sluppet","Pedale rilasciato","Pédale relâchée","Pedal soltado","Pedal losgelassen"));
            rep(@"\bMaximum Pedal Travel\b", L("Maksimal pedalvandring","Corsa massima pedale","Course maximale pédale","Recorrido máximo del pedal","Maximaler Pedalweg"));
            rep(@"\bSelf[- ]Learning\b", L("Selvlæring","Autoapprendimento","Auto-apprentissage","Autoaprendizaje","Selbstlernen"));
            rep(@"\bClutch Configuration\b", L("Koblingskonfiguration","Configurazione frizione","Configuration embrayage","Configuración embrague","Kupplungskonfiguration"));
            rep(@"\bController Reset\b", L("Styreenhedsreset","Reset centralina","Réinitialisation calculateur","Reset controlador","Steuergerät-Reset"));
            rep(@"\bAirbag connection\b", L("Airbag-forbindelse","Collegamento airbag","Connexion airbag","Conexión airbag","Airbag-Verbindung"));
            rep(@"\bFailure warn\.light\b", L("Fejladvarselslampe","Spia guasto","Témoin défaut","Testigo de fallo","Fehlerwarnleuchte"));
            rep(@"\bPump Motor\b", L("Pumpemotor","Motore pompa","Moteur pompe","Motor bomba","Pumpenmotor"));
            rep(@"\bSolenoid Valve\b", L("Magnetventil","Elettrovalvola","Électrovanne","Electroválvula","Magnetventil"));
            rep(@"\bSpeed Sensor\b", L("Hastighedssensor","Sensore velocità","Capteur vitesse","Sensor velocidad","Geschwindigkeitssensor"));
            rep(@"\bBattery Voltage\b", L("Batterispænding","Tensione batteria","Tension batterie","Tensión batería","Batteriespannung"));
            rep(@"\bEngine Speed\b", L("Motoromdrejninger","Giri motore","Tours moteur","Revoluciones motor","Motordrehzahl"));
            // The plural needs its own rule because \bActuator\b does not match inside "Actuators"
            // and the target words differ, for example "Aktuatorer" versus "Aktuator".
            rep(@"\bActuators\b", L("Aktuatorer","Attuatori","Actionneurs","Actuadores","Aktuatoren"));
            rep(@"\bActuator\b", L("Aktuator","Attuatore","Actionneur","Actuador","Aktuator"));
            rep(@"\bCycles\b", L("Cyklusser","Cicli","Cycles","Ciclos","Zyklen"));
            rep(@"\bCycle\b", L("Cyklus","Ciclo","Cycle","Ciclo","Zyklus"));
            rep(@"\bProcedures\b", L("Procedurer","Procedure","Procédures","Procedimientos","Prozeduren"));
            rep(@"\bProcedure\b", L("Procedure","Procedura","Procédure","Procedimiento","Prozedur"));
            rep(@"\bProgramming\b", L("Programmering","Programmazione","Programmation","Programación","Programmierung"));
            rep(@"\bCoding\b", L("Kodning","Codifica","Codage","Codificación","Codierung"));
            rep(@"\bParameters\b", L("Parametre","Parametri","Paramètres","Parámetros","Parameter"));
            rep(@"\bParameter\b", L("Parameter","Parametro","Paramètre","Parámetro","Parameter"));
            rep(@"\bFaults\b", L("Fejl","Guasti","Défauts","Fallos","Fehler"));
            rep(@"\bFault\b", L("Fejl","Guasto","Défaut","Fallo","Fehler"));
            rep(@"\bReady\b", L("Klar","Pronto","Prêt","Listo","Bereit"));
            rep(@"\bActive\b", L("Aktiv","Attivo","Actif","Activo","Aktiv"));
            rep(@"\bLocked\b", L("Låst","Bloccato","Verrouillé","Bloqueado","Gesperrt"));
            rep(@"\bHelp\b", L("Hjælp","Aiuto","Aide","Ayuda","Hilfe"));
            rep(@"\bDriver\b", L("Fører","Conducente","Conducteur","Conductor","Fahrer"));
            rep(@"\bPassenger\b", L("Passager","Passeggero","Passager","Pasajero","Beifahrer"));
            rep(@"\bLeft\b", L("Venstre","Sinistro","Gauche","Izquierdo","Links"));
            rep(@"\bRight\b", L("Højre","Destro","Droit","Derecho","Rechts"));
            rep(@"\bFront\b", L("For","Anteriore","Avant","Delantero","Vorn"));
            rep(@"\bRear\b", L("Bag","Posteriore","Arrière","Trasero","Hinten"));
            rep(@"\bTemperature\b", L("Temperatur","Temperatura","Température","Temperatura","Temperatur"));
            rep(@"\bPressure\b", L("Tryk","Pressione","Pression","Presión","Druck"));
            rep(@"\bSensor\b", L("Sensor","Sensore","Capteur","Sensor","Sensor"));
            rep(@"\bValve\b", L("Ventil","Valvola","Valve","Válvula","Ventil"));
            rep(@"\bRelay\b", L("Relæ","Relè","Relais","Relé","Relais"));
            rep(@"\bMotor\b", L("Motor","Motore","Moteur","Motor","Motor"));

            // Button and dialog labels are translated in this group using the same per-language
            // selection.
            rep(@"\bShow Live\b", L("Vis live","Mostra live","Afficher direct","Mostrar en vivo","Live anzeigen"));
            rep(@"\bImport Actions\b", L("Importer handlinger","Importa azioni","Importer actions","Importar acciones","Aktionen importieren"));
            // The plus sign is escaped so it is matched literally.
            rep(@"\bClear \+ Re-read\b", L("Ryd + læs igen","Cancella + rileggi","Effacer + relire","Borrar + releer","Löschen + neu lesen"));
            rep(@"\bConfirm OK\b", L("Bekræft OK","Conferma OK","Confirmer OK","Confirmar OK","OK bestätigen"));
            rep(@"\bNot OK\b", L("Ikke OK","Non OK","Pas OK","No OK","Nicht OK"));
            rep(@"\bNext\b", L("Næste","Avanti","Suivant","Siguiente","Weiter"));
            rep(@"\bClose\b", L("Luk","Chiudi","Fermer","Cerrar","Schließen"));
            rep(@"\bName\b", L("Navn","Nome","Nom","Nombre","Name"));
            rep(@"\bLicense\b", L("Licens","Licenza","Licence","Licencia","Lizenz"));
            rep(@"\bRun\b", L("Kør","Esegui","Exécuter","Ejecutar","Ausführen"));
            rep(@"\bAction\b", L("Handling","Azione","Action","Acción","Aktion"));
            rep(@"\bResult\b", L("Resultat","Risultato","Résultat","Resultado","Ergebnis"));
            rep(@"\bStep\b", L("Trin","Passo","Étape","Paso","Schritt"));
            rep(@"\bGuide\b", L("Guide","Guida","Guide","Guía","Leitfaden"));
            rep(@"\bChecklist\b", L("Tjekliste","Checklist","Liste de contrôle","Lista de comprobación","Checkliste"));

            // Text that no rule matched stays in English, so a partly known title comes out in
            // mixed language.
            return CleanFunctionDisplayTitle(r);
        }
    }
}
