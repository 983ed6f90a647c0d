/*
 * Checks three helpers on small inputs built inside each test: parsing key/value context text,
 * rejecting flash files whose size does not match, and merging Mercedes coding-procedure JSON
 * files while dropping blocked entries. The file-based tests write into uniquely named temp paths
 * and delete them in finally blocks, so a failing assertion still leaves nothing behind.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ElvaVan.Tests
{
    public class StandaloneTests
    {
        [Fact]
        public void ContextFieldsReadFirstMatchingKeyAndFlags()
        {
            // The context mixes CRLF and LF endings, a padded value, a longer key sharing the
            // prefix "Brand", a later duplicate Brand and an indented continuation line; the
            // assertions expect "Mercedes" trimmed from the first Brand line, with "brand" matched
            // regardless of case.
            string context = "Brand= Mercedes \r\nBrandName=x\nConnected=yes\nBrand=Other\nNotes=first\n  second\nEnd=1";
            Assert.Equal("Mercedes", JalvalixAiContextFields.Get(context, "brand"));
            Assert.True(JalvalixAiContextFields.GetBool(context, "Connected"));
            Assert.False(JalvalixAiContextFields.GetBool(context, "Missing"));
            Assert.Contains("second", JalvalixAiContextFields.GetMultilineSection(context, "Notes"));
        }

        [Fact]
        public void FlashValidatorRefusesTruncatedDownload()
        {
            string path = Path.Combine(Path.GetTempPath(), "elva-flash-" + Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(path, new byte[100]);
            try
            {
                // The file holds 100 bytes against an expected 4096, so the size check must fail
                // and the reason must mention integrity.
                var result = JalvalixFlashFileValidator.Validate(path, 4096, null);
                Assert.False(result.Valid);
                Assert.Contains("integrity", result.UserReason);
                // A path that does not exist must be invalid even when no expected size is given.
                Assert.False(JalvalixFlashFileValidator.Validate(path + ".missing", null, null).Valid);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void CodingCatalogMergesSafeAndEnhancedFilesAndDropsBlocked()
        {
            string root = Path.Combine(Path.GetTempPath(), "elva-cat-" + Guid.NewGuid().ToString("N"));
            string dir = Path.Combine(root, "brands", "mercedes", "coding-procedures");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "mercedes_coding_procedures_safe.json"),
                "[{\"name\":\"Mirror fold\",\"category\":\"Body\",\"steps\":[\"Backup\",\"Code\"]},{\"name\":\"Speed limiter removal\"}]");
            File.WriteAllText(Path.Combine(dir, "sdx_coding_procedures_enhanced.json"),
                "{\"procedures\":[{\"id\":\"E1\",\"title\":\"Mirror fold\",\"models_detected\":[\"W202\"]},{\"id\":\"E2\",\"title\":\"Review row\",\"app_policy\":\"review_only\"}]}");
            File.WriteAllText(Path.Combine(dir, "mercedes_blocked_unsafe_or_regulated_items.json"),
                "{\"blocked_items\":[{\"title\":\"Speed limiter removal\"}]}");
            try
            {
                // The catalog is cached, so it is cleared before loading this temp root and
                // cleared again in finally so other tests never see these entries.
                MercedesCodingProcedureCatalog.InvalidateCache();
                var list = MercedesCodingProcedureCatalog.Load(root);
                var mirror = list.Single(e => e.Name == "Mirror fold");
                // The enhanced entry titled "Mirror fold" is folded into the safe entry of the
                // same name: the Id keeps the safe form and the models list gains W202.
                Assert.Equal("SAFE-MIRROR FOLD", mirror.Id);
                Assert.Contains("W202", mirror.Models);
                Assert.DoesNotContain(list, e => e.Name == "Speed limiter removal");
                // This entry is not written to any of the temp files, yet the loaded list must
                // still contain it.
                Assert.Contains(list, e => e.Name == "ANDROID AUTO ACTIVATION");
            }
            finally { MercedesCodingProcedureCatalog.InvalidateCache(); Directory.Delete(root, true); }
        }
    }
}
