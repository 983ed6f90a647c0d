/*
 * Searches a remote software-download site for CFF and other software files by a short query,
 * turns the returned HTML into numbered result records sorted newest first, and downloads a chosen
 * record to local disk. Search posts the form, ParseResultsHtml reads table rows (or, when no row
 * qualifies, download-looking links), and the query, results and time are stored in static session
 * state under one lock. FindByToken, RecommendMatch and BuildAiContextSummary then work on that
 * last stored result set. Every network request passes through one shared rate limit that spaces
 * requests about 800 ms apart. Helper methods derive search terms by pulling part-number patterns
 * out of ECU name, model, VIN and text lines, and a modal dialog lets the user pick a result and
 * choose download-only or download-and-flash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ElvaVan
{
    /// <summary>
    /// SW Finder — search CFF/software downloads on distributor site (newest first).
    /// POST action=search, param cffnum (min 4 chars).
    /// </summary>
    internal static class JalvalixSwFinder
    {
        /// <summary>
        /// Root for resolving relative download links in ResolveUrl and for building the search
        /// form address in PostSearch.
        /// </summary>
        internal const string BaseUrl = "https://swfinder.example/";
        /// <summary>
        /// Shortest trimmed query that Search sends, and the minimum length of every candidate term
        /// built by the helper methods.
        /// </summary>
        internal const int MinQueryLength = 4;

        /// <summary>
        /// Minimum spacing between consecutive HTTP requests, enforced by EnforceRateLimit.
        /// </summary>
        private static readonly TimeSpan RateLimitDelay = TimeSpan.FromMilliseconds(800);
        /// <summary>
        /// Guards the four session fields below, which are read and written from several public
        /// methods.
        /// </summary>
        private static readonly object SessionSync = new object();
        /// <summary>
        /// Query of the most recent successful search, or the default query passed to
        /// ShowSearchDialog.
        /// </summary>
        private static string _lastQuery = string.Empty;
        /// <summary>
        /// Replaced as a whole on each successful search or dialog call, never edited in place
        /// here. Search stores the same list instance it returns to its caller.
        /// </summary>
        private static List<JalvalixSwFinderResult> _lastResults = new List<JalvalixSwFinderResult>();
        private static DateTime _lastSearchUtc = DateTime.MinValue;
        /// <summary>
        /// Time stamp of the last request start. It is set before the sleep, so a second caller
        /// measures its wait from the first caller's slot.
        /// </summary>
        private static DateTime _lastRequestUtc = DateTime.MinValue;

        /// <summary>
        /// Builds a fixed folder under the machine-wide application data folder and tries to create
        /// it. Any creation failure is swallowed, so the returned path may not exist, and a later
        /// file write reports the error instead.
        /// </summary>
        internal static string DownloadsDirectory()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelsaNex", "Downloads");
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch
            {
            }

            return dir;
        }

        /// <summary>
        /// Returns an array copy taken under the lock, so callers can enumerate it while another
        /// search replaces the stored list.
        /// </summary>
        internal static IReadOnlyList<JalvalixSwFinderResult> LastResults
        {
            get
            {
                lock (SessionSync)
                {
                    return _lastResults.ToArray();
                }
            }
        }

        internal static string LastQuery
        {
            get
            {
                lock (SessionSync)
                {
                    return _lastQuery ?? string.Empty;
                }
            }
        }

        internal static DateTime LastSearchUtc
        {
            get
            {
                lock (SessionSync)
                {
                    return _lastSearchUtc;
                }
            }
        }

        /// <summary>
        /// Trims the query and rejects one shorter than MinQueryLength without touching the
        /// network. For example, "  A12 " becomes "A12" with length 3 and is rejected. Otherwise it
        /// waits for the rate limit, posts, and parses the page. Session state changes only on
        /// success, so a failed search leaves the previous results in place. Exception messages are
        /// passed through JalvalixAiSanitize.ForUserDisplay before being returned.
        /// </summary>
        internal static JalvalixSwFinderSearchResponse Search(string query)
        {
            string q = (query ?? string.Empty).Trim();
            if (q.Length < MinQueryLength)
            {
                return new JalvalixSwFinderSearchResponse
                {
                    Ok = false,
                    Error = "Search requires at least " + MinQueryLength + " characters.",
                    Query = q
                };
            }

            try
            {
                EnforceRateLimit();
                string html = PostSearch(q);
                List<JalvalixSwFinderResult> list = ParseResultsHtml(html, q);
                // Query, results and time are written together under one lock, so readers never
                // see a new query paired with old results.
                lock (SessionSync)
                {
                    _lastQuery = q;
                    _lastResults = list;
                    _lastSearchUtc = DateTime.UtcNow;
                }

                return new JalvalixSwFinderSearchResponse
                {
                    Ok = true,
                    Query = q,
                    Results = list
                };
            }
            catch (Exception ex)
            {
                return new JalvalixSwFinderSearchResponse
                {
                    Ok = false,
                    Query = q,
                    Error = JalvalixAiSanitize.ForUserDisplay(ex.Message)
                };
            }
        }

        /// <summary>
        /// Uses the default downloads folder when no destination is given, and names the file after
        /// the result, falling back to "download.cff". The body is streamed to disk after the rate
        /// limit. An existing file with the same name is overwritten, because DownloadFile uses
        /// File.Create.
        /// </summary>
        internal static JalvalixSwFinderDownloadResponse Download(JalvalixSwFinderResult item, string destinationDirectory)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.DownloadUrl))
            {
                return new JalvalixSwFinderDownloadResponse { Ok = false, Error = "No download link for selected file." };
            }

            string dir = string.IsNullOrWhiteSpace(destinationDirectory)
                ? DownloadsDirectory()
                : destinationDirectory;
            // A failure here is ignored on purpose. If the folder truly cannot be made, the later
            // File.Create throws and the catch below turns that into the returned error.
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch
            {
            }

            // Invalid file-name characters become underscores. For example, "a/b:c.cff" becomes
            // "a_b_c.cff" on a platform where both characters are invalid.
            string fileName = SanitizeFileName(string.IsNullOrWhiteSpace(item.Name) ? "download.cff" : item.Name);
            string localPath = Path.Combine(dir, fileName);

            try
            {
                EnforceRateLimit();
                DownloadFile(item.DownloadUrl, localPath);
                return new JalvalixSwFinderDownloadResponse
                {
                    Ok = true,
                    LocalPath = localPath,
                    FileName = fileName
                };
            }
            catch (Exception ex)
            {
                return new JalvalixSwFinderDownloadResponse
                {
                    Ok = false,
                    Error = JalvalixAiSanitize.ForUserDisplay(ex.Message)
                };
            }
        }

        /// <summary>
        /// Resolves user input to a stored result. A token that parses as an integer is first
        /// matched against Index, for example "2" selects the second entry after sorting. If no
        /// index matches, or the token is not a number, names are compared case-insensitively.
        /// </summary>
        internal static JalvalixSwFinderResult FindByToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            string t = token.Trim();
            int n;
            if (int.TryParse(t, out n))
            {
                lock (SessionSync)
                {
                    foreach (JalvalixSwFinderResult r in _lastResults)
                    {
                        if (r.Index == n)
                        {
                            return r;
                        }
                    }
                }
            }

            lock (SessionSync)
            {
                // In list order, the first name that equals or contains the token wins. An exact
                // match further down does not beat an earlier partial match, so "ME12" returns a
                // first entry named "ME1234" before a later entry named "ME12".
                foreach (JalvalixSwFinderResult r in _lastResults)
                {
                    if (string.Equals(r.Name, t, StringComparison.OrdinalIgnoreCase))
                    {
                        return r;
                    }

                    if (!string.IsNullOrWhiteSpace(r.Name) && r.Name.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return r;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Picks the best stored result for the current ECU. With no results it returns null, and
        /// with one result it returns that result without scoring. Otherwise it returns the highest
        /// ScoreResult. Because the comparison is strict, a tie keeps the earlier, newer entry of
        /// the newest-first list.
        /// </summary>
        internal static JalvalixSwFinderResult RecommendMatch(string ecuName, string model, IEnumerable<string> hints)
        {
            IReadOnlyList<JalvalixSwFinderResult> results = LastResults;
            if (results == null || results.Count == 0)
            {
                return null;
            }

            if (results.Count == 1)
            {
                return results[0];
            }

            List<string> tokens = BuildHintTokens(ecuName, model, hints);
            JalvalixSwFinderResult best = null;
            int bestScore = int.MinValue;
            foreach (JalvalixSwFinderResult r in results)
            {
                int score = ScoreResult(r, tokens);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = r;
                }
            }

            // The fallback to the first entry covers every score being int.MinValue, which happens
            // only for null entries.
            return best ?? results[0];
        }

        /// <summary>
        /// Returns the first candidate of at least MinQueryLength characters. Candidates are
        /// checked in this order: part numbers in ecuName, then the whole ecuName, then part
        /// numbers in model, then the whole model, then the VIN, then part numbers found in the
        /// info lines and the parameter lines. For example, ecuName "CRD3 engine" yields "CRD3"
        /// before "CRD3 engine". An empty result means nothing usable was found.
        /// </summary>
        internal static string BuildSuggestedQuery(string ecuName, string model, string vin, IEnumerable<string> infoLines, IEnumerable<string> parameterLines)
        {
            List<string> candidates = new List<string>();
            AddTokenCandidates(candidates, ecuName);
            AddTokenCandidates(candidates, model);
            if (!string.IsNullOrWhiteSpace(vin) && vin.Length >= MinQueryLength)
            {
                candidates.Add(vin.Trim());
            }

            if (infoLines != null)
            {
                foreach (string line in infoLines)
                {
                    ExtractPartNumbers(line, candidates);
                }
            }

            if (parameterLines != null)
            {
                foreach (string line in parameterLines)
                {
                    ExtractPartNumbers(line, candidates);
                }
            }

            foreach (string c in candidates)
            {
                string q = (c ?? string.Empty).Trim();
                if (q.Length >= MinQueryLength)
                {
                    return q;
                }
            }

            string fallback = (ecuName ?? string.Empty).Trim();
            if (fallback.Length >= MinQueryLength)
            {
                if (fallback.Length > 24)
                {
                    fallback = fallback.Substring(0, 24);
                }

                return fallback;
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds a one-line key=value string for the AI context. An example shape is
        /// "SwFinderQuery=q;SwFinderCount=20;SwFinderResults=#1 name (date) [size] || #2 ...". Only
        /// the first 12 results are listed, while the count still reports all of them.
        /// </summary>
        internal static string BuildAiContextSummary()
        {
            lock (SessionSync)
            {
                if (_lastResults == null || _lastResults.Count == 0)
                {
                    return "SwFinder=none";
                }

                StringBuilder sb = new StringBuilder();
                sb.Append("SwFinderQuery=").Append(_lastQuery ?? string.Empty);
                sb.Append(";SwFinderCount=").Append(_lastResults.Count);
                sb.Append(";SwFinderResults=");
                int n = 0;
                foreach (JalvalixSwFinderResult r in _lastResults)
                {
                    if (n >= 12)
                    {
                        break;
                    }

                    if (n > 0)
                    {
                        sb.Append(" || ");
                    }

                    sb.Append("#").Append(r.Index).Append(" ");
                    sb.Append(r.Name ?? string.Empty);
                    if (!string.IsNullOrWhiteSpace(r.DateText))
                    {
                        sb.Append(" (").Append(r.DateText).Append(")");
                    }

                    if (!string.IsNullOrWhiteSpace(r.SizeText))
                    {
                        sb.Append(" [").Append(r.SizeText).Append("]");
                    }

                    n++;
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Formats one line per result, such as "#1 — name | date | size", skipping empty date or
        /// size parts. The final newline is trimmed away.
        /// </summary>
        internal static string FormatResultsForUser(IReadOnlyList<JalvalixSwFinderResult> results)
        {
            if (results == null || results.Count == 0)
            {
                return "No CFF/software files matched the search.";
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Software file matches (newest first):");
            foreach (JalvalixSwFinderResult r in results)
            {
                sb.Append("#").Append(r.Index).Append(" — ").Append(r.Name ?? "file");
                if (!string.IsNullOrWhiteSpace(r.DateText))
                {
                    sb.Append(" | ").Append(r.DateText);
                }

                if (!string.IsNullOrWhiteSpace(r.SizeText))
                {
                    sb.Append(" | ").Append(r.SizeText);
                }

                sb.AppendLine();
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Computes how long to wait from the previous request stamp and records the new stamp
        /// inside the lock, then sleeps outside it so other threads are not blocked. For example, a
        /// request made 300 ms after the last one sleeps 500 ms. The first call measures from
        /// DateTime.MinValue, so its wait is negative and it does not sleep.
        /// </summary>
        private static void EnforceRateLimit()
        {
            TimeSpan wait;
            lock (SessionSync)
            {
                DateTime now = DateTime.UtcNow;
                TimeSpan elapsed = now - _lastRequestUtc;
                wait = RateLimitDelay - elapsed;
                _lastRequestUtc = now;
            }

            if (wait > TimeSpan.Zero)
            {
                // A wait above five seconds can only come from a negative elapsed time. Such a
                // wait is cut to the base 800 ms instead of sleeping for the full computed span.
                System.Threading.Thread.Sleep(wait > TimeSpan.FromSeconds(5) ? 800 : (int)wait.TotalMilliseconds);
            }
        }

        /// <summary>
        /// Posts the form field cffnum to the search action and returns the raw page. The value is
        /// escaped with Uri.EscapeDataString, so the ASCII encoding of the body loses no
        /// characters. The response is always decoded as GB2312, whatever charset the server
        /// declares.
        /// </summary>
        private static string PostSearch(string query)
        {
            string url = BaseUrl.TrimEnd('/') + "/login?action=search";
            string post = "cffnum=" + Uri.EscapeDataString(query);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) SelsaNex-SwFinder/1.0";
            request.Accept = "text/html,application/xhtml+xml,*/*";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Timeout = 45000;
            request.ReadWriteTimeout = 45000;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            byte[] bytes = Encoding.ASCII.GetBytes(post);
            // ContentLength must be set before GetRequestStream, and it must equal the number of
            // bytes written.
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("GB2312")))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Resolves a relative link against BaseUrl and streams the response straight into a newly
        /// created or truncated file. Its 120 s timeouts are longer than the 45 s used for search
        /// pages.
        /// </summary>
        private static void DownloadFile(string url, string localPath)
        {
            string full = ResolveUrl(url);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(full);
            request.Method = "GET";
            request.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) SelsaNex-SwFinder/1.0";
            request.Timeout = 120000;
            request.ReadWriteTimeout = 120000;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (FileStream output = File.Create(localPath))
            {
                CopyStream(input, output);
            }
        }

        private static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[8192];
            int read;
            // The null check lets a response without a body produce an empty file instead of
            // throwing.
            while (input != null && (read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// An absolute http or https link is kept as it is. A link starting with "/" is appended to
        /// BaseUrl without its trailing slash, so "/f/x.cff" gains exactly one slash. Any other
        /// link is appended after the slash, so "f/x.cff" becomes BaseUrl followed by "f/x.cff". An
        /// empty link resolves to BaseUrl itself.
        /// </summary>
        private static string ResolveUrl(string href)
        {
            if (string.IsNullOrWhiteSpace(href))
            {
                return BaseUrl;
            }

            string h = href.Trim();
            if (h.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                h.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return h;
            }

            if (h.StartsWith("/"))
            {
                return BaseUrl.TrimEnd('/') + h;
            }

            return BaseUrl + h.TrimStart('/');
        }

        /// <summary>
        /// Regex-scans table rows and keeps each row that has an href and a usable name. It falls
        /// back to scanning anchors only when no row qualifies. The kept results are sorted newest
        /// first and numbered from 1.
        /// </summary>
        private static List<JalvalixSwFinderResult> ParseResultsHtml(string html, string query)
        {
            List<JalvalixSwFinderResult> list = new List<JalvalixSwFinderResult>();
            if (string.IsNullOrWhiteSpace(html))
            {
                return list;
            }

            // Returns an empty list when the site answers with its too-short-query prompt and the
            // query really is under the minimum.
            if (html.ToLowerInvariant().Contains("please input more then 4 letters") &&
                (query ?? string.Empty).Trim().Length < MinQueryLength)
            {
                return list;
            }

            // Table rows: name + date + size + download link
            int idx = 1;
            MatchCollection rows = Regex.Matches(
                html,
                "(?is)<tr[^>]*>(.*?)</tr>");
            foreach (Match m in rows)
            {
                string row = m.Groups[1].Value;
                // A row is skipped if its inner HTML contains any of these words anywhere,
                // case-insensitively. Header and form rows are meant here, but a data row whose
                // markup contains "num" is dropped as well.
                if (string.IsNullOrWhiteSpace(row) || Regex.IsMatch(row, "(?i)CffFile|num|submit|please input"))
                {
                    continue;
                }

                string href = ExtractFirstHref(row);
                if (string.IsNullOrWhiteSpace(href))
                {
                    continue;
                }

                List<string> cells = ExtractCells(row);
                string name = PickName(cells, href);
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                string dateText = PickDate(cells);
                string sizeText = PickSize(cells);
                JalvalixSwFinderResult item = new JalvalixSwFinderResult
                {
                    Index = idx++,
                    Name = HtmlDecode(name),
                    DateText = HtmlDecode(dateText),
                    ParsedDate = TryParseDate(dateText),
                    SizeText = HtmlDecode(sizeText),
                    SizeBytes = TryParseSize(sizeText),
                    DownloadUrl = href
                };
                list.Add(item);
            }

            if (list.Count == 0)
            {
                // The anchor fallback runs only when table parsing produced nothing, so results
                // from both methods are never mixed.
                list.AddRange(ParseAnchorResults(html, ref idx));
            }

            // The sort replaces the parse-order indexes with 1-based positions in the sorted
            // order. FindByToken and the displayed "#n" numbers rely on this numbering.
            list.Sort(CompareNewestFirst);
            for (int i = 0; i < list.Count; i++)
            {
                list[i].Index = i + 1;
            }

            return list;
        }

        /// <summary>
        /// Collects anchors whose link or text looks like a download. These results have no date or
        /// size, so they sort by name and score without the date bonus.
        /// </summary>
        private static List<JalvalixSwFinderResult> ParseAnchorResults(string html, ref int idx)
        {
            List<JalvalixSwFinderResult> list = new List<JalvalixSwFinderResult>();
            MatchCollection anchors = Regex.Matches(
                html,
                "(?is)<a[^>]+href\\s*=\\s*[\"']([^\"']+)[\"'][^>]*>(.*?)</a>");
            foreach (Match m in anchors)
            {
                string href = m.Groups[1].Value;
                string text = StripTags(m.Groups[2].Value);
                if (string.IsNullOrWhiteSpace(href) || string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                if (!LooksLikeDownload(href, text))
                {
                    continue;
                }

                list.Add(new JalvalixSwFinderResult
                {
                    Index = idx++,
                    Name = HtmlDecode(text),
                    DownloadUrl = href,
                    DateText = string.Empty,
                    SizeText = string.Empty
                });
            }

            return list;
        }

        /// <summary>
        /// A link counts as a download when its href mentions download, .cff, .zip or .bin, or its
        /// text mentions .cff, download or flash. It also counts when the text holds a whole word
        /// of "A" followed by nine or more digits.
        /// </summary>
        private static bool LooksLikeDownload(string href, string text)
        {
            string h = (href ?? string.Empty).ToLowerInvariant();
            string t = (text ?? string.Empty).ToLowerInvariant();
            if (h.Contains("download") || h.Contains(".cff") || h.Contains(".zip") || h.Contains(".bin"))
            {
                return true;
            }

            if (t.Contains(".cff") || t.Contains("download") || t.Contains("flash"))
            {
                return true;
            }

            return Regex.IsMatch(text ?? string.Empty, @"\bA\d{9,}\b", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Orders nulls last and dated entries before undated ones. Two dated entries are ordered
        /// newest first. Two undated entries are ordered by name in descending case-insensitive
        /// order, so "B.cff" comes before "A.cff".
        /// </summary>
        private static int CompareNewestFirst(JalvalixSwFinderResult a, JalvalixSwFinderResult b)
        {
            if (a == null && b == null)
            {
                return 0;
            }

            if (a == null)
            {
                return 1;
            }

            if (b == null)
            {
                return -1;
            }

            if (a.ParsedDate.HasValue && b.ParsedDate.HasValue)
            {
                return b.ParsedDate.Value.CompareTo(a.ParsedDate.Value);
            }

            if (a.ParsedDate.HasValue)
            {
                return -1;
            }

            if (b.ParsedDate.HasValue)
            {
                return 1;
            }

            return string.Compare(b.Name, a.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Takes the first quoted href anywhere in the row. A row with several links uses the first
        /// link only.
        /// </summary>
        private static string ExtractFirstHref(string rowHtml)
        {
            Match m = Regex.Match(rowHtml ?? string.Empty, "(?is)href\\s*=\\s*[\"']([^\"']+)[\"']");
            if (!m.Success)
            {
                return string.Empty;
            }

            return m.Groups[1].Value.Trim();
        }

        /// <summary>
        /// Reads td and th cells in order with their tags stripped, so each entry is plain text.
        /// </summary>
        private static List<string> ExtractCells(string rowHtml)
        {
            List<string> cells = new List<string>();
            foreach (Match m in Regex.Matches(rowHtml ?? string.Empty, "(?is)<t[dh][^>]*>(.*?)</t[dh]>"))
            {
                cells.Add(StripTags(m.Groups[1].Value));
            }

            return cells;
        }

        /// <summary>
        /// Uses the first non-empty cell that looks neither like a date (four digits followed by
        /// "-" or "/" and a digit) nor like a bare size such as "512 KB". If every cell is
        /// rejected, it uses the last segment of the href path.
        /// </summary>
        private static string PickName(List<string> cells, string href)
        {
            if (cells != null)
            {
                foreach (string c in cells)
                {
                    string t = (c ?? string.Empty).Trim();
                    if (t.Length == 0)
                    {
                        continue;
                    }

                    if (Regex.IsMatch(t, @"\d{4}[-/]\d", RegexOptions.IgnoreCase))
                    {
                        continue;
                    }

                    if (Regex.IsMatch(t, @"^\d+\s*(KB|MB|GB|bytes?)?$", RegexOptions.IgnoreCase))
                    {
                        continue;
                    }

                    return t;
                }
            }

            // Path.GetFileName can throw on characters it rejects in the link, and that case falls
            // through to the empty result.
            try
            {
                string file = Path.GetFileName(href);
                if (!string.IsNullOrWhiteSpace(file))
                {
                    return file;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first cell, trimmed, that TryParseDate accepts. The matching numeric value
        /// is parsed again in ParseResultsHtml.
        /// </summary>
        private static string PickDate(List<string> cells)
        {
            if (cells == null)
            {
                return string.Empty;
            }

            foreach (string c in cells)
            {
                if (TryParseDate(c).HasValue)
                {
                    return (c ?? string.Empty).Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first cell that TryParseSize accepts. Because a bare number counts as a byte
        /// size, a purely numeric cell before the real size cell would be picked first.
        /// </summary>
        private static string PickSize(List<string> cells)
        {
            if (cells == null)
            {
                return string.Empty;
            }

            foreach (string c in cells)
            {
                if (TryParseSize(c).HasValue)
                {
                    return (c ?? string.Empty).Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Tries the listed fixed formats with the invariant culture first. If none matches, it
        /// uses a general parse under the current culture, so looser text can still be accepted
        /// depending on the machine's locale.
        /// </summary>
        private static DateTime? TryParseDate(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            DateTime dt;
            string[] formats =
            {
                "yyyy-MM-dd", "yyyy/MM/dd", "dd-MM-yyyy", "dd/MM/yyyy",
                "yyyy-MM-dd HH:mm:ss", "yyyy/MM/dd HH:mm:ss"
            };
            if (DateTime.TryParseExact(text.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                return dt;
            }

            if (DateTime.TryParse(text.Trim(), out dt))
            {
                return dt;
            }

            return null;
        }

        /// <summary>
        /// Accepts a number with an optional KB, MB, GB, byte(s) or B unit, using 1024-based
        /// multiples. For example, "1.5 MB" gives 1.5 × 1048576 = 1572864, and "2 KB" gives 2048. A
        /// number with no unit leaves an empty unit string and falls through to plain bytes.
        /// </summary>
        private static long? TryParseSize(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            Match m = Regex.Match(text.Trim(), @"^(?<n>\d+(?:\.\d+)?)\s*(?<u>KB|MB|GB|bytes?|B)?$", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                return null;
            }

            double n;
            if (!double.TryParse(m.Groups["n"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out n))
            {
                return null;
            }

            string unit = (m.Groups["u"].Value ?? "B").ToUpperInvariant();
            if (unit == "KB")
            {
                return (long)(n * 1024.0);
            }

            if (unit == "MB")
            {
                return (long)(n * 1024.0 * 1024.0);
            }

            if (unit == "GB")
            {
                return (long)(n * 1024.0 * 1024.0 * 1024.0);
            }

            return (long)n;
        }

        /// <summary>
        /// Replaces every tag with a space so text from neighbouring elements does not run
        /// together. It then turns &amp;nbsp; into a space and trims.
        /// </summary>
        private static string StripTags(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
            {
                return string.Empty;
            }

            return Regex.Replace(html, "(?is)<[^>]+>", " ").Replace("&nbsp;", " ").Trim();
        }

        private static string HtmlDecode(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            try
            {
                return WebUtility.HtmlDecode(text.Trim());
            }
            catch
            {
                return text.Trim();
            }
        }

        private static string SanitizeFileName(string name)
        {
            string n = (name ?? "download.cff").Trim();
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                n = n.Replace(c, '_');
            }

            if (n.Length == 0)
            {
                n = "download.cff";
            }

            return n;
        }

        /// <summary>
        /// Adds part-number matches first and then the whole trimmed text. For example, "ME12 unit"
        /// contributes "ME12" and then "ME12 unit".
        /// </summary>
        private static void AddTokenCandidates(List<string> list, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            ExtractPartNumbers(text, list);
            string t = text.Trim();
            if (t.Length >= MinQueryLength)
            {
                list.Add(t);
            }
        }

        /// <summary>
        /// Matches whole-word patterns case-insensitively: "A" followed by nine or more digits, or
        /// CRD, ME, HW or SW followed by digits. Matches shorter than the minimum are dropped, so
        /// "SW1" is ignored while "SW12" is kept.
        /// </summary>
        private static void ExtractPartNumbers(string text, List<string> list)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            foreach (Match m in Regex.Matches(text, @"\b(A\d{9,}|CRD\d+|ME\d+|HW\d+|SW\d+)\b", RegexOptions.IgnoreCase))
            {
                string v = m.Value.Trim();
                if (v.Length >= MinQueryLength)
                {
                    list.Add(v);
                }
            }
        }

        /// <summary>
        /// Hint lines contribute only their part-number matches, never their whole text, unlike
        /// ecuName and model.
        /// </summary>
        private static List<string> BuildHintTokens(string ecuName, string model, IEnumerable<string> hints)
        {
            List<string> tokens = new List<string>();
            AddTokenCandidates(tokens, ecuName);
            AddTokenCandidates(tokens, model);
            if (hints != null)
            {
                foreach (string h in hints)
                {
                    ExtractPartNumbers(h ?? string.Empty, tokens);
                }
            }

            return tokens;
        }

        /// <summary>
        /// Scores a result on its name and date text in upper case. A parsed date adds 10. Each
        /// token of at least four characters found in that text adds 20 plus its length capped at
        /// 12. For example, a dated result whose name contains "A1234567890" (11 characters) scores
        /// 10 + 20 + 11 = 41. A token found twice in the token list is counted twice.
        /// </summary>
        private static int ScoreResult(JalvalixSwFinderResult r, List<string> tokens)
        {
            if (r == null)
            {
                return int.MinValue;
            }

            string hay = ((r.Name ?? string.Empty) + " " + (r.DateText ?? string.Empty)).ToUpperInvariant();
            int score = 0;
            if (r.ParsedDate.HasValue)
            {
                score += 10;
            }

            foreach (string tok in tokens)
            {
                string t = (tok ?? string.Empty).Trim().ToUpperInvariant();
                if (t.Length >= MinQueryLength && hay.Contains(t))
                {
                    score += 20 + Math.Min(t.Length, 12);
                }
            }

            return score;
        }

        internal static string DefaultDownloadFolder()
        {
            return DownloadsDirectory();
        }

        /// <summary>
        /// The first entry is the suggested query built from the names and context lines. Part
        /// numbers are then appended directly, bypassing the seen set, so the same value can appear
        /// twice. Only when no entry exists are the raw ecuName and modelName added, de-duplicated.
        /// </summary>
        internal static List<string> BuildSearchTerms(string ecuName, string modelName, string contextHaystack)
        {
            List<string> terms = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string> addTerm = delegate(string t)
            {
                t = (t ?? string.Empty).Trim();
                if (t.Length < MinQueryLength)
                {
                    return;
                }

                if (seen.Add(t))
                {
                    terms.Add(t);
                }
            };

            addTerm(BuildSuggestedQuery(
                ecuName,
                modelName,
                string.Empty,
                SplitLines(contextHaystack),
                null));

            ExtractPartNumbers(ecuName ?? string.Empty, terms);
            ExtractPartNumbers(modelName ?? string.Empty, terms);
            foreach (string line in SplitLines(contextHaystack))
            {
                ExtractPartNumbers(line, terms);
            }

            // Every appended entry already has at least MinQueryLength characters, so this loop
            // returns as soon as the list is non-empty.
            foreach (string t in terms)
            {
                if ((t ?? string.Empty).Trim().Length >= MinQueryLength)
                {
                    return terms;
                }
            }

            addTerm(ecuName);
            addTerm(modelName);
            return terms;
        }

        /// <summary>
        /// Runs the main Search, logs either the error or the hit count, and returns the result
        /// list, or an empty list when there is none.
        /// </summary>
        internal static IEnumerable<JalvalixSwFinderResult> Search(string query, Action<string> internalLog)
        {
            JalvalixSwFinderSearchResponse r = Search(query);
            if (internalLog != null)
            {
                if (!r.Ok)
                {
                    internalLog("SW Finder search failed: " + (r.Error ?? string.Empty));
                }
                else
                {
                    internalLog("SW Finder search: " + (r.Results != null ? r.Results.Count : 0).ToString() +
                                " hit(s) for \"" + (query ?? string.Empty) + "\"");
                }
            }

            if (r == null || r.Results == null)
            {
                return new List<JalvalixSwFinderResult>();
            }

            return r.Results;
        }

        /// <summary>
        /// Wraps the response-based Download with progress tracking and logging. The tracker is
        /// marked in progress with the parsed size, or 0 when unknown, and is then marked failed or
        /// completed. On completion it reports the parsed size when it is known, and otherwise the
        /// actual file length. For example, an unknown size with a 2048-byte file reports 2048.
        /// </summary>
        internal static bool Download(
            JalvalixSwFinderResult item,
            string destinationDirectory,
            JalvalixFlashDownloadTracker tracker,
            Action<string> internalLog,
            out string localPath,
            out string error)
        {
            localPath = string.Empty;
            error = string.Empty;
            if (item == null)
            {
                error = "No file selected.";
                return false;
            }

            long expected = item.SizeBytes.HasValue ? item.SizeBytes.Value : 0L;
            if (tracker != null)
            {
                tracker.MarkInProgress(item.DownloadUrl, item.Name, expected);
            }

            JalvalixSwFinderDownloadResponse r = Download(item, destinationDirectory);
            if (!r.Ok)
            {
                error = r.Error ?? "Download failed.";
                if (tracker != null)
                {
                    tracker.MarkFailed(error);
                }

                if (internalLog != null)
                {
                    internalLog("SW Finder download failed: " + error);
                }

                return false;
            }

            localPath = r.LocalPath;
            long size = 0L;
            // A failure while reading the file size is ignored and leaves the size at 0.
            try
            {
                if (File.Exists(localPath))
                {
                    size = new FileInfo(localPath).Length;
                }
            }
            catch
            {
            }

            if (tracker != null)
            {
                tracker.MarkCompleted(localPath, expected > 0 ? expected : size);
            }

            if (internalLog != null)
            {
                internalLog("SW Finder download complete: " + Path.GetFileName(localPath ?? string.Empty));
            }

            return true;
        }

        /// <summary>
        /// Runs searchProvider synchronously before the dialog opens. Its results replace the
        /// stored session results and query, even when the user cancels. The dialog returns
        /// "flash:selected" or "download:selected" with picked set, or an empty string with picked
        /// null when the user cancels or no valid row is current.
        /// </summary>
        internal static string ShowSearchDialog(
            IWin32Window owner,
            string defaultQuery,
            Func<List<JalvalixSwFinderResult>> searchProvider,
            out JalvalixSwFinderResult picked)
        {
            picked = null;
            List<JalvalixSwFinderResult> results = searchProvider != null ? searchProvider() : new List<JalvalixSwFinderResult>();
            if (results == null)
            {
                results = new List<JalvalixSwFinderResult>();
            }

            lock (SessionSync)
            {
                _lastResults = results;
                _lastQuery = defaultQuery ?? string.Empty;
                _lastSearchUtc = DateTime.UtcNow;
            }

            using (Form dlg = new Form())
            {
                dlg.Text = "Mercedes SW Finder";
                dlg.Width = 920;
                dlg.Height = 520;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.Font = new System.Drawing.Font("Segoe UI", 9f);

                DataGridView grid = new DataGridView();
                grid.Dock = DockStyle.Fill;
                grid.ReadOnly = true;
                grid.AllowUserToAddRows = false;
                grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                grid.MultiSelect = false;
                grid.RowHeadersVisible = false;
                grid.Columns.Add("Name", "File");
                grid.Columns.Add("DateText", "Date");
                grid.Columns.Add("SizeText", "Size");
                foreach (JalvalixSwFinderResult r in results)
                {
                    // Each row's Tag holds its result object, so the pick does not depend on row
                    // order.
                    grid.Rows[grid.Rows.Add(r.Name ?? string.Empty, r.DateText ?? string.Empty, r.SizeText ?? string.Empty)].Tag = r;
                }

                if (grid.Rows.Count > 0)
                {
                    grid.Rows[0].Selected = true;
                }

                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.Dock = DockStyle.Bottom;
                buttons.Height = 44;
                buttons.FlowDirection = FlowDirection.RightToLeft;
                buttons.Padding = new Padding(8);

                Button cancel = new Button();
                cancel.Text = "Cancel";
                cancel.Width = 88;
                cancel.DialogResult = DialogResult.Cancel;

                Button downloadOnly = new Button();
                downloadOnly.Text = "Download only";
                downloadOnly.Width = 120;
                // The two download buttons are told apart only by their dialog results: No means
                // download only and Yes means download and flash.
                downloadOnly.DialogResult = DialogResult.No;

                Button downloadFlash = new Button();
                downloadFlash.Text = "Download + Flash";
                downloadFlash.Width = 140;
                downloadFlash.DialogResult = DialogResult.Yes;

                buttons.Controls.Add(cancel);
                buttons.Controls.Add(downloadOnly);
                buttons.Controls.Add(downloadFlash);

                // The fill grid is added before the bottom panel, so WinForms docks the panel
                // first and the grid does not extend under the buttons.
                dlg.Controls.Add(grid);
                dlg.Controls.Add(buttons);
                // Pressing Enter chooses Download + Flash, and Escape or closing the window gives
                // Cancel.
                dlg.AcceptButton = downloadFlash;
                dlg.CancelButton = cancel;

                DialogResult dr = owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
                if (dr == DialogResult.Cancel)
                {
                    return string.Empty;
                }

                if (grid.CurrentRow == null || grid.CurrentRow.Index < 0 || grid.CurrentRow.Index >= results.Count)
                {
                    return string.Empty;
                }

                // The row Tag is preferred, and the result at the same position is used only if
                // the Tag is missing.
                picked = grid.CurrentRow.Tag as JalvalixSwFinderResult ?? results[grid.CurrentRow.Index];
                return dr == DialogResult.Yes ? "flash:selected" : "download:selected";
            }
        }

        /// <summary>
        /// Splits on CR and LF and drops empty entries, so CRLF line endings produce no blank
        /// lines. Null or whitespace-only text yields nothing.
        /// </summary>
        private static IEnumerable<string> SplitLines(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                yield break;
            }

            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                yield return line;
            }
        }
    }
}
