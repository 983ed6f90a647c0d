/*
 * Decides whether a file on disk is fit for flashing and returns a result carrying a user-facing
 * reason, the file size and a SHA-256 hex digest. Validate runs cheap checks first (blank path,
 * missing file, zero length), then hashes the whole file and hands the digest only to the optional
 * internal log. It then picks a format check by lowercased extension through ValidateFormat. Each
 * format check enforces a minimum size and rejects unreadable or all-zero leading bytes, sharing
 * ReadHead and IsAllZero. I/O and access exceptions become distinct user messages; any other
 * exception is logged and reported as a failed integrity check.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ElvaVan
{
    /// <summary>
    /// Integrity checks before flash execution. Never exposes paths or hashes to technicians in blocking UI.
    /// </summary>
    internal static class JalvalixFlashFileValidator
    {
        /// <summary>
        /// Minimum sizes in bytes per format. The 64-byte floor also applies to unknown extensions
        /// through ValidateGenericReadable.
        /// </summary>
        private const long MinFlashFileBytes = 64;
        private const long MinCffBytes = 512;
        private const long MinAedBytes = 256;
        private const long MinKdsdxBytes = 32;

        /// <summary>
        /// Every early return leaves Valid false, so a result is valid only after all checks pass.
        /// The path and hash are never placed in UserReason.
        /// </summary>
        internal static JalvalixFlashFileValidationResult Validate(string path, long? expectedContentLength, Action<string>? internalLog)
        {
            JalvalixFlashFileValidationResult result = new JalvalixFlashFileValidationResult();
            if (string.IsNullOrWhiteSpace(path))
            {
                result.UserReason = "No flash file selected.";
                return result;
            }

            try
            {
                if (!File.Exists(path))
                {
                    result.UserReason = "Flash file is missing. Re-download or select another file.";
                    return result;
                }

                FileInfo info = new FileInfo(path);
                result.FileSize = info.Length;
                // A zero-length file stops here, before any hashing or format reads.
                if (info.Length <= 0)
                {
                    result.UserReason = "Flash file is empty. Re-download or select another file.";
                    return result;
                }

                // The hash is computed before the format check, so it is logged even for files
                // that later fail.
                result.Sha256Hex = ComputeSha256(path);
                if (internalLog != null)
                {
                    internalLog("Flash file SHA-256: " + result.Sha256Hex + " size=" + result.FileSize);
                }

                // GetExtension returns the dot with the extension, so "FW.CFF" becomes ".cff". A
                // file with no extension gets an empty string and falls through to the generic
                // check.
                string ext = Path.GetExtension(path);
                if (string.IsNullOrWhiteSpace(ext))
                {
                    ext = string.Empty;
                }
                ext = ext.ToLowerInvariant();

                string formatReason;
                if (!ValidateFormat(path, ext, info.Length, expectedContentLength, out formatReason))
                {
                    // A format check that fails without setting a reason still yields the generic
                    // integrity message.
                    result.UserReason = string.IsNullOrWhiteSpace(formatReason)
                        ? "Downloaded file failed integrity check. Re-download or select another file."
                        : formatReason;
                    return result;
                }

                result.Valid = true;
                result.UserReason = "File verified";
                return result;
            }
            catch (IOException)
            {
                result.UserReason = "Flash file could not be read. Re-download or select another file.";
                return result;
            }
            catch (UnauthorizedAccessException)
            {
                result.UserReason = "Flash file could not be accessed. Re-download or select another file.";
                return result;
            }
            catch (Exception ex)
            {
                if (internalLog != null)
                {
                    internalLog("Flash file validation error: " + ex.Message);
                }
                result.UserReason = "Downloaded file failed integrity check. Re-download or select another file.";
                return result;
            }
        }

        /// <summary>
        /// A positive expected length must match the size exactly. For example, 1000 bytes on disk
        /// against an expected 1024 fails before any format check; null or 0 skips the comparison.
        /// </summary>
        private static bool ValidateFormat(string path, string ext, long size, long? expectedContentLength, out string userReason)
        {
            userReason = string.Empty;

            if (expectedContentLength.HasValue && expectedContentLength.Value > 0 && size != expectedContentLength.Value)
            {
                userReason = "Downloaded file failed integrity check. Re-download or select another file.";
                return false;
            }

            switch (ext)
            {
                case ".cff":
                    return ValidateCff(path, size, out userReason);
                case ".aed":
                    return ValidateAed(path, size, out userReason);
                case ".kdsdx":
                    return ValidateKdsdx(path, size, out userReason);
                case ".bin":
                case ".ori":
                case ".ecu":
                case ".fls":
                case ".hex":
                case ".s19":
                case ".mot":
                case ".cal":
                case ".eep":
                case ".flash":
                case ".srec":
                case ".eeprom":
                    return ValidateBinaryFlash(path, size, out userReason);
                default:
                    return ValidateGenericReadable(path, size, out userReason);
            }
        }

        /// <summary>
        /// Requires at least 512 bytes and a first 16 bytes that are not all zero. It then accepts
        /// the two-byte signature or one of the text markers; otherwise the generic readable check
        /// decides.
        /// </summary>
        private static bool ValidateCff(string path, long size, out string userReason)
        {
            userReason = string.Empty;
            if (size < MinCffBytes)
            {
                userReason = "Downloaded file failed integrity check. Re-download or select another file.";
                return false;
            }

            byte[] head = ReadHead(path, 16);
            if (head == null || IsAllZero(head))
            {
                userReason = "Downloaded file failed integrity check. Re-download or select another file.";
                return false;
            }

            if (head.Length >= 2 && head[0] == 0x50 && head[1] == 0x4B)
            {
                return true;
            }

            // ASCII decoding turns non-ASCII bytes into '?', and uppercasing lets "cff" or "<?xml"
            // within the first 16 bytes match.
            string ascii = Encoding.ASCII.GetString(head).ToUpperInvariant();
            if (ascii.Contains("CFF") || ascii.Contains("<?XML") || ascii.Contains("FLASH"))
            {
                return true;
            }

            return ValidateGenericReadable(path, size, out userReason);
        }

        /// <summary>
        /// Only the size and a non-zero first 8 bytes are checked; later content is not inspected.
        /// </summary>
        private static bool ValidateAed(string path, long size, out string userReason)
        {
            userReason = string.Empty;
            if (size < MinAedBytes)
            {
                userReason = "Downloaded file failed integrity check. Re-download or select another file.";
                return false;
            }

            byte[] head = ReadHead(path, 8);
            if (head == null || IsAllZero(head))
            {
                userReason = "Downloaded file failed integrity check. Re-download or select another file.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// The reader detects a byte-order mark and otherwise reads UTF-8. The file passes unless
        /// both of its first two lines are blank or missing, and any read error fails it.
        /// </summary>
        private static bool ValidateKdsdx(string path, long size, out string userReason)
        {
            userReason = string.Empty;
            if (size < MinKdsdxBytes)
            {
                userReason = "Downloaded file failed integrity check. Re-download or select another file.";
                return false;
            }

            try
            {
                using (StreamReader sr = new StreamReader(path, Encoding.UTF8, true))
                {
                    string line1 = sr.ReadLine();
                    string line2 = sr.ReadLine();
                    if (string.IsNullOrWhiteSpace(line1) && string.IsNullOrWhiteSpace(line2))
                    {
                        userReason = "Downloaded file failed integrity check. Re-download or select another file.";
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                userReason = "Downloaded file failed integrity check. Re-download or select another file.";
                return false;
            }
        }

        /// <summary>
        /// Needs at least 64 bytes and a readable first 8 bytes that are not all zero.
        /// </summary>
        private static bool ValidateBinaryFlash(string path, long size, out string userReason)
        {
            userReason = string.Empty;
            if (size < MinFlashFileBytes)
            {
                userReason = "Downloaded file failed integrity check. Re-download or select another file.";
                return false;
            }

            byte[] head = ReadHead(path, 8);
            if (head == null)
            {
                userReason = "Downloaded file failed integrity check. Re-download or select another file.";
                return false;
            }

            // An all-zero head returns false with userReason left empty, which Validate replaces
            // with the generic integrity message.
            return !IsAllZero(head);
        }

        /// <summary>
        /// Reads at most the first 4096 bytes (a 100-byte file is read whole) and fails if nothing
        /// is read or every byte read is zero.
        /// </summary>
        private static bool ValidateGenericReadable(string path, long size, out string userReason)
        {
            userReason = string.Empty;
            if (size < MinFlashFileBytes)
            {
                userReason = "Downloaded file failed integrity check. Re-download or select another file.";
                return false;
            }

            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] buffer = new byte[Math.Min(4096, size)];
                    int read = fs.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                    {
                        userReason = "Downloaded file failed integrity check. Re-download or select another file.";
                        return false;
                    }
                    if (IsAllZero(buffer, read))
                    {
                        userReason = "Downloaded file failed integrity check. Re-download or select another file.";
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                userReason = "Downloaded file failed integrity check. Re-download or select another file.";
                return false;
            }
        }

        /// <summary>
        /// Returns up to count bytes from the start, trimmed to what was actually read; for
        /// example, count 16 on a 10-byte file gives 10 bytes. An empty file, a zero-byte read or
        /// any exception gives null, which every caller treats as failure.
        /// </summary>
        private static byte[]? ReadHead(string path, int count)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    int len = (int)Math.Min((long)count, fs.Length);
                    if (len <= 0)
                    {
                        return null;
                    }
                    byte[] buffer = new byte[len];
                    int read = fs.Read(buffer, 0, len);
                    if (read <= 0)
                    {
                        return null;
                    }
                    if (read == buffer.Length)
                    {
                        return buffer;
                    }
                    byte[] trimmed = new byte[read];
                    Array.Copy(buffer, trimmed, read);
                    return trimmed;
                }
            }
            catch
            {
                return null;
            }
        }

        private static bool IsAllZero(byte[] data)
        {
            return IsAllZero(data, data == null ? 0 : data.Length);
        }

        /// <summary>
        /// Null data or a non-positive length counts as all zero, so empty input is rejected the
        /// same way as zero-filled input. Only the first length bytes are examined.
        /// </summary>
        private static bool IsAllZero(byte[] data, int length)
        {
            if (data == null || length <= 0)
            {
                return true;
            }
            for (int i = 0; i < length; i++)
            {
                if (data[i] != 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Hashes the full file stream and renders the 32-byte digest as 64 lowercase hex
        /// characters.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// Filled by Validate. Valid stays false until every check passes, and FileSize stays 0 when
    /// the path was blank or the file was missing.
    /// </summary>
    internal sealed class JalvalixFlashFileValidationResult
    {
        public bool Valid;
        public string? UserReason;
        public string? Sha256Hex;
        public long FileSize;
    }
}
