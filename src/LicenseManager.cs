/*
 * Decides whether the add-in may run, using an AES-encrypted license file in the user's
 * application-data folder and, for trials, redundant trial anchors kept in two files and two
 * registry hives. EnsureTrialOnFirstRun seeds the anchors and a trial license, and SaveKey stores
 * a purchased key. IsLicenseValid decrypts the file and checks expiry against server time when it
 * can reach the server. It also checks machine binding, agreement with the anchors and backwards
 * clock moves, then rewrites the LAST_SEEN stamp through TryAdvanceAnchor. The license file is a
 * set of "NAME: value" lines passed through Encrypt and Decrypt, so every reader and writer must
 * keep that line format. Static fields throttle the expiry warning and the LAST_SEEN rewrite for
 * the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Linq;

namespace CulvertBuilder
{
    /// <summary>
    /// Static holder of all license state. Every path and key is a static readonly field, so
    /// callers need no instance and no initialization order.
    /// </summary>
    public static class LicenseManager
    {
        public const string PurchaseUrl = "https://vendor.example/";
        /// <summary>
        /// Per-user roaming folder holding the license file, the per-user trial anchor and, through
        /// _trialLogFile, the log.
        /// </summary>
        private static readonly string _licenseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MiteRa");
        private static readonly string _licenseFile = Path.Combine(_licenseDir, "license.dat");
        private static readonly string _trialStartFile = Path.Combine(_licenseDir, "trial_start.dat");
        /// <summary>
        /// Machine-wide counterpart under common application data, so a second anchor copy sits
        /// outside the per-user folder.
        /// </summary>
        private static readonly string _machineTrialDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Autodesk",
            "MiteRa");
        private static readonly string _machineTrialStartFile = Path.Combine(_machineTrialDir, "trial_start.dat");
        /// <summary>
        /// Its 32 characters encode to 32 UTF-8 bytes, which Aes takes as a 256-bit key for the
        /// license file, the anchor files and license keys alike.
        /// </summary>
        private static readonly string _aesKey = "AES_KEY_PLACEHOLDER_32_BYTES____";
        /// <summary>
        /// Sixteen characters give a 16-byte IV, the AES block size. Only ValidateKey uses it,
        /// because Encrypt stores a fresh IV with each file.
        /// </summary>
        private static readonly string _aesIV = "AES_IV_16_BYTES_";
        /// <summary>
        /// Mixed into the anchor salt hash and into the key checksum, so both depend on more than
        /// the machine id.
        /// </summary>
        private static readonly string _anchorSalt = "ANCHOR_SALT_PLACEHOLDER";
        private static readonly string _trialLogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MiteRa",
            "log.txt");
        /// <summary>
        /// Shared across calls. The 3-second timeout bounds how long the synchronous time check in
        /// IsLicenseValid can block.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// Last time the expiry dialog was shown in this process. MinValue lets the first check
        /// through.
        /// </summary>
        private static DateTime _lastWarningCheckUtc = DateTime.MinValue;
        /// <summary>
        /// Last time LAST_SEEN was rewritten. MinValue lets the first rewrite through.
        /// </summary>
        private static DateTime _lastAnchorBumpUtc = DateTime.MinValue;

        /// <summary>
        /// Opens the purchase website for a license. Safe for GUI/context menu use;
        /// does nothing in headless or if the shell call fails.
        /// </summary>
        public static void OpenPurchaseUrl()
        {
            try
            {
                // UseShellExecute lets the shell hand the web address to the default browser
                // instead of trying to run it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = PurchaseUrl,
                    UseShellExecute = true
                });
            }
            catch
            {
                // Command-line or headless: do not prompt user or throw
            }
        }

        /// <summary>
        /// Appends one UTC-stamped line to the log, creating the folder first. All errors are
        /// swallowed, so logging can never break a license check.
        /// </summary>
        private static void LogTrial(string message)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_trialLogFile));
                File.AppendAllText(_trialLogFile, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>
        /// Seeds a 5-day machine-bound trial - ensures licence file and anchors exist.
        /// </summary>
        public static void SeedTrialForBuildConfig()
        {
            // The trial runs five days from now, is bound to the hashed machine id and is written
            // with anchors. If anchors already exist, their end time is kept.
            EnsureTrialOnFirstRun(TimeSpan.FromDays(5), bindToMachine: true, writeAnchors: true);
        }

        /// <summary>
        /// If no trial anchors exist, creates a trial valid from now to now+trialDuration.
        /// </summary>
        public static void EnsureTrialOnFirstRun(TimeSpan trialDuration, bool bindToMachine, bool writeAnchors)
        {
            try
            {
                Directory.CreateDirectory(_licenseDir);
                var now = DateTime.UtcNow;
                var trialEnd = now.Add(trialDuration);
                // Without machine binding, the MACHINE line and the salt both use a fixed token
                // instead of the hardware id, so such a trial is not tied to one computer. With
                // binding, the salt is the lowercase SHA-256 hex of "machineId|salt field", which
                // IsLicenseValid recomputes to confirm the anchors belong to this machine.
                string machineId = bindToMachine ? GetMachineId() : "HEADLESS";
                string userSalt = bindToMachine ? Sha256Hex(GetMachineId() + "|" + _anchorSalt) : Sha256Hex("HEADLESS|" + _anchorSalt);

                // If anchors already exist, respect them and don't move the trial forward.
                if (writeAnchors && TryGetMinimumTrialStart(out string existingSalt, out DateTime existingStart))
                {
                    // Anchors found means this machine already had a trial. With binding on,
                    // anchors carrying a different salt end the call without writing anything;
                    // letter case is ignored in the comparison.
                    if (bindToMachine && !string.IsNullOrEmpty(existingSalt) &&
                        !string.Equals(existingSalt, userSalt, StringComparison.OrdinalIgnoreCase))
                        return; // anchors belong to different machine/user
                    // existingStart holds the stored trial end. If that end is still ahead and the
                    // license file is gone, the license is rebuilt with the same end, so deleting
                    // the license file cannot restart the trial. For example, anchors ending in
                    // two days give a license ending in two days, not five.
                    if (now < existingStart && !File.Exists(_licenseFile))
                    {
                        WriteTrialLicense(machineId, existingStart, now);
                        return;
                    }
                    // An expired trial, or an existing license file, is left untouched.
                    return;
                }
                // Reached only when no anchors were found or anchors are not wanted. Anchors are
                // written before the license, so both carry the same trialEnd.
                if (writeAnchors)
                    WriteTrialAnchors(userSalt, trialEnd);

                // An existing license file, trial or purchased, is never overwritten here.
                if (!File.Exists(_licenseFile))
                    WriteTrialLicense(machineId, trialEnd, now);
            }
            catch (Exception ex) { LogTrial("EnsureTrialOnFirstRun: " + ex.Message); }
        }

        /// <summary>
        /// Returns true if a valid license exists (valid key for this machine, not expired).
        /// </summary>
        public static bool IsLicenseValid()
        {
            if (!File.Exists(_licenseFile))
            {
                WriteEditorMessage("No license file found - access blocked.");
                return false;
            }

            // Server time is preferred, so a changed local clock cannot extend the lease. If the
            // request fails, the local UTC clock is used for every check below.
            DateTime? serverUtc = TryGetServerUtcNow();
            DateTime checkUtc = serverUtc ?? DateTime.UtcNow;
            if (serverUtc.HasValue)
                WriteEditorMessage($"Verified online - trusted time: {serverUtc.Value:o}");
            else
                WriteEditorMessage("Offline - using local clock + embedded lease (tamper-resistant while city stable/tampered, not a hard lock).");

            try
            {
                string raw = File.ReadAllText(_licenseFile);
                string plain = Decrypt(raw);
                // Splitting on both CR and LF with empty entries dropped handles the
                // Environment.NewLine pairs written by SaveKey, WriteTrialLicense and
                // TryAdvanceAnchor.
                var lines = plain.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                string keyLine = lines.FirstOrDefault(l => l.StartsWith("KEY:"));
                string machineLine = lines.FirstOrDefault(l => l.StartsWith("MACHINE:"));
                string expiryLine = lines.FirstOrDefault(l => l.StartsWith("EXPIRY:"));
                string typeLine = lines.FirstOrDefault(l => l.StartsWith("TYPE:"));

                // All four fields are required. LAST_SEEN is optional and is checked later by
                // EnforceClockConsistency.
                if (keyLine == null || machineLine == null || expiryLine == null || typeLine == null)
                {
                    WriteEditorMessage("License file damaged - access blocked.");
                    return false;
                }

                // Each Substring skips exactly its prefix including the colon, for example 4
                // characters for "KEY:" and 8 for "MACHINE:". Trim then drops the space written
                // after the colon.
                string key = keyLine.Substring(4).Trim();
                string storedMachine = machineLine.Substring(8).Trim();
                string typeText = typeLine.Substring(5).Trim();
                if (!TryParseExpiry(expiryLine.Substring(7).Trim(), out DateTime expiry))
                {
                    WriteEditorMessage("Invalid license format");
                    return false;
                }

                // Expiry is checked first for every license type, and only this failure shows a
                // modal dialog besides the editor message.
                if (checkUtc >= expiry)
                {
                    MessageBox.Show(
                        $"Your license lease (or trial) ended at {expiry.ToLocalTime():yyyy-MM-dd HH:mm:ss}",
                        "License Time Expired",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    WriteEditorMessage($"License/trial time ended at {expiry:o} - access blocked until renewal.");
                    return false;
                }

                // Unparsable TYPE text becomes Unlicensed, which is blocked below. Enum.TryParse
                // ignores case and also accepts numeric text such as "3".
                if (!Enum.TryParse(typeText, true, out LicenseType type)) type = LicenseType.Unlicensed;
                // Trial licenses carry the literal key TRIAL, so instead of key validation they
                // must match the machine and agree with the anchors.
                if (type == LicenseType.Trial)
                {
                    string currentMachine = GetMachineId();
                    if (!storedMachine.Equals(currentMachine, StringComparison.OrdinalIgnoreCase))
                    {
                        WriteEditorMessage("Trial was issued for a different machine - access blocked.");
                        return false;
                    }

                    // Without any anchor the trial is refused even if the license file is intact,
                    // so a trial license file cannot be used on its own.
                    if (!TryGetMinimumTrialStart(out string expectedSalt, out DateTime machineStarted))
                    {
                        WriteEditorMessage("Trial anchor missing - trial cannot be used.");
                        return false;
                    }
                    // Uses the same salt formula as EnsureTrialOnFirstRun with binding on, so a
                    // trial seeded without binding fails here.
                    string expectedUserSalt = Sha256Hex(currentMachine + "|" + _anchorSalt);
                    if (!string.Equals(expectedSalt, expectedUserSalt, StringComparison.OrdinalIgnoreCase))
                    {
                        WriteEditorMessage("Trial anchor does not match this machine/user - trial cannot be used.");
                        return false;
                    }

                    // machineStarted is the anchor end time merged by TryGetMinimumTrialStart. It
                    // can end the trial even when the file's EXPIRY is later.
                    if (checkUtc >= machineStarted)
                    {
                        WriteEditorMessage($"Trial anchor expired at {machineStarted:o} - access blocked until renewal.");
                        return false;
                    }

                    // Runs after all other checks, so a clock rollback deletes the file only for
                    // an otherwise valid license.
                    if (!EnforceClockConsistency(lines, serverUtc))
                    {
                        WriteEditorMessage("Seed integrity check failed");
                        return false;
                    }
                    // LAST_SEEN is bumped only on success. This raises the floor that the next
                    // EnforceClockConsistency compares against.
                    TryAdvanceAnchor(checkUtc);
                    // For trials the warning counts down to the anchor end, not to the file's
                    // EXPIRY.
                    WarnIfApproachingExpiry(machineStarted);
                    return true;
                }
                else
                {
                    if (type == LicenseType.Unlicensed)
                    {
                        WriteEditorMessage("License type unlicensed - access blocked.");
                        return false;
                    }
                    // Purchased licenses are bound to the hashed id stored by SaveKey. A change in
                    // CPU id or fallback name changes the id and blocks the license.
                    string currentMachine = GetMachineId();
                    if (!storedMachine.Equals(currentMachine, StringComparison.OrdinalIgnoreCase))
                    {
                        WriteEditorMessage("License key mismatch (machine changed) - access blocked.");
                        return false;
                    }

                    // The key must still decode and checksum-match for the stored machine id. The
                    // type and expiry embedded in the key are not used here; the file's TYPE and
                    // EXPIRY already decided those.
                    if (!ValidateKey(key, storedMachine, out _))
                    {
                        WriteEditorMessage("License key validation failed.");
                        return false;
                    }

                    if (!EnforceClockConsistency(lines, serverUtc))
                    {
                        WriteEditorMessage("Seed integrity check failed");
                        return false;
                    }
                    TryAdvanceAnchor(checkUtc);
                    WarnIfApproachingExpiry(expiry);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any base64, decryption or parse failure lands here, so a corrupt or hand-edited
                // file yields false rather than an exception.
                WriteEditorMessage("License validation error: " + ex.Message);
                LogTrial("IsLicenseValid error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads expiry from the license file (committed view, no anchor check). Returns DateTime.MinValue if file missing or invalid.
        /// </summary>
        public static DateTime GetExpiryFromLicenseFile()
        {
            // Unlike IsLicenseValid, this ignores anchors, machine binding and clock checks, so
            // the result only reflects what the file says.
            if (!File.Exists(_licenseFile)) return DateTime.MinValue;
            try
            {
                string plain = Decrypt(File.ReadAllText(_licenseFile));
                string expiryLine = plain.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault(l => l.StartsWith("EXPIRY:"));
                if (expiryLine == null) return DateTime.MinValue;
                return TryParseExpiry(expiryLine.Substring(7).Trim(), out DateTime exp) ? exp : DateTime.MinValue;
            }
            catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// Returns the license type from the license file (e.g. "Basic", "Advanced", "Trial"), or null if no file/invalid.
        /// </summary>
        public static string GetLicenseTypeFromLicenseFile()
        {
            try
            {
                if (!File.Exists(_licenseFile)) return null;
                string plain = Decrypt(File.ReadAllText(_licenseFile));
                string typeLine = plain.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault(l => l.StartsWith("TYPE:"));
                return typeLine != null ? typeLine.Substring(5).Trim() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Try to get license type from license file (TYPE: Basic/Advanced/Enterprise/Trial/Unlicensed).
        /// Returns true if file exists and TYPE was read; type is populated. Use for feature gating.
        /// </summary>
        public static bool TryGetLicenseType(out LicenseType type)
        {
            // The out value is meaningful only when true is returned. A failed Enum.TryParse
            // resets it to the enum default.
            type = LicenseType.Unlicensed;
            try
            {
                string typeStr = GetLicenseTypeFromLicenseFile();
                if (string.IsNullOrWhiteSpace(typeStr)) return false;
                return Enum.TryParse(typeStr.Trim(), true, out type);
            }
            catch { return false; }
        }

        /// <summary>
        /// Validate a full license key (encrypted payload + 4-byte checksum) and require machine match.
        /// </summary>
        public static bool ValidateKey(string key, string machineId, out LicenseType licenseType, out DateTime expiryUtc)
        {
            // Outputs are set before any return, so callers always receive defined values; they
            // carry meaning only when true is returned.
            licenseType = LicenseType.Basic;
            expiryUtc = DateTime.MinValue;

            if (string.IsNullOrWhiteSpace(key))
                return false;

            // Decode Base32 payload + checksum.
            if (!TryDecodeBase32(key.Trim().Replace("-", string.Empty).Replace(" ", string.Empty), out byte[] combined) ||
                combined.Length != 20)
                return false;

            // Exactly 20 bytes were required above: 32 Base32 characters of 5 bits each give 160
            // bits. The first 16 bytes form one AES block and the last 4 are the checksum.
            byte[] encrypted = new byte[16];
            byte[] checksum = new byte[4];
            Buffer.BlockCopy(combined, 0, encrypted, 0, 16);
            Buffer.BlockCopy(combined, 16, checksum, 0, 4);

            using (var sha = SHA256.Create())
            {
                // The machine id is uppercased before hashing, so a key matches ids that differ
                // only in letter case. A null id hashes as empty.
                string midInput = machineId?.ToUpperInvariant() ?? string.Empty;
                byte[] midBytes = Encoding.UTF8.GetBytes(midInput);
                // The checksum input is the encrypted block, then the salt field's bytes, then the
                // machine id. Only the first 4 bytes of the SHA-256 result are compared, which
                // binds the key to one machine id.
                byte[] expectedHash = sha.ComputeHash(Combine(encrypted, Combine(Encoding.UTF8.GetBytes(_anchorSalt), midBytes)));
                for (int i = 0; i < 4; i++)
                {
                    if (expectedHash[i] != checksum[i])
                        return false;
                }
            }

            byte[] payload;
            try
            {
                using (var aes = Aes.Create())
                {
                    // A fixed IV is used because the key carries none. A wrong block or bad
                    // padding makes the decryptor throw, which the catch turns into false.
                    aes.Key = Encoding.UTF8.GetBytes(_aesKey);
                    aes.IV = Encoding.UTF8.GetBytes(_aesIV);
                    aes.Padding = PaddingMode.PKCS7;

                    using (var ms = new MemoryStream(encrypted))
                    using (var crypto = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    using (var outMs = new MemoryStream())
                    {
                        crypto.CopyTo(outMs);
                        payload = outMs.ToArray();
                    }
                }
            }
            catch
            {
                return false;
            }

            // A 16-byte block with PKCS7 padding decrypts to at most 15 bytes. The layout needs at
            // least 6: version, type and a 4-byte minute count.
            if (payload == null || payload.Length < 6)
                return false;
            if (payload[0] != 2) return false; // version 2 only

            // Type bytes 0 to 4 map to the enum members with the same numbers. None is never
            // produced.
            switch (payload[1])
            {
                case 0: licenseType = LicenseType.Basic; break;
                case 1: licenseType = LicenseType.Advanced; break;
                case 2: licenseType = LicenseType.Enterprise; break;
                case 3: licenseType = LicenseType.Trial; break;
                case 4: licenseType = LicenseType.Unlicensed; break;
                default: return false;
            }

            // Big-endian minutes since the Unix epoch in UTC. For example, bytes 00 00 05 A0 give
            // 1440 minutes, one day after the epoch. Zero is rejected.
            uint minutes = ((uint)payload[2] << 24) | ((uint)payload[3] << 16) | ((uint)payload[4] << 8) | payload[5];
            if (minutes == 0u) return false;
            expiryUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMinutes(minutes);
            return true;
        }

        /// <summary>
        /// Convenience overloads for callers that need only the type, or only the pass/fail result.
        /// </summary>
        public static bool ValidateKey(string key, string machineId, out LicenseType licenseType)
        {
            return ValidateKey(key, machineId, out licenseType, out _);
        }

        public static bool ValidateKey(string key, string machineId)
        {
            return ValidateKey(key, machineId, out _, out _);
        }

        public static void SaveKey(string key, string machineId, DateTime expiry, LicenseType type)
        {
            // LAST_SEEN starts at the save time, which gives the first EnforceClockConsistency a
            // floor.
            string issuedAt = DateTime.UtcNow.ToString("o");
            // Stored as round-trip ISO 8601 UTC, which the first branch of TryParseExpiry reads
            // back.
            string expStr = expiry.ToUniversalTime().ToString("o");
            // Field order and the "NAME: value" form must match what IsLicenseValid and GetValue
            // parse.
            string plain = $"KEY: {key}{Environment.NewLine}MACHINE: {machineId}{Environment.NewLine}EXPIRY: {expStr}{Environment.NewLine}TYPE: {type}{Environment.NewLine}LAST_SEEN: {issuedAt}";
            string data = Encrypt(plain);
            Directory.CreateDirectory(Path.GetDirectoryName(_licenseFile));
            // Overwrites any existing license, including a trial. The key is not validated in this
            // overload.
            File.WriteAllText(_licenseFile, data);
        }

        public static void SaveKey(string key, string machineId, DateTime expiry)
        {
            // Only the decoded type is taken from ValidateKey; if decoding stops before the type
            // byte, it stays Basic. The expiry saved is the one passed in, not the key's.
            ValidateKey(key, machineId, out LicenseType type, out _);
            SaveKey(key, machineId, expiry, type);
        }


        // --- Internal helpers ---

        private static string GetHardwareFingerprint()
        {
            // Returns the first non-blank ProcessorId, trimmed and uppercased. It returns empty
            // when WMI fails or reports none, and GetMachineId then uses the machine name.
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT ProcessorId FROM Win32_Processor"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        var cpu = obj?["ProcessorId"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(cpu))
                            return cpu.Trim().ToUpperInvariant();
                    }
                }
            }
            catch
            {
                // fall through to machine name
            }
            return string.Empty;
        }

        /// <summary>
        /// The license MACHINE line, the anchor salt and key checksums all derive from this value,
        /// so any change in it invalidates existing licenses and anchors.
        /// </summary>
        public static string GetMachineId()
        {
            try
            {
                string hardware = GetHardwareFingerprint();

                // Fallback if CPU WMI fails (edge case)
                if (string.IsNullOrWhiteSpace(hardware))
                    hardware = Environment.MachineName.ToUpperInvariant();

                // The result is 64 uppercase hex characters from the SHA-256 of the hardware
                // string.
                using (SHA256 sha = SHA256.Create())
                {
                    string combined = hardware;
                    byte[] bytes = Encoding.UTF8.GetBytes(combined);
                    byte[] hash = sha.ComputeHash(bytes);
                    return BitConverter.ToString(hash).Replace("-", string.Empty).ToUpperInvariant();
                }
            }
            catch
            {
                // If hashing fails, the uppercased machine name is returned unhashed, or a fixed
                // token if even that throws. Such an id will not equal an earlier hashed one.
                try
                {
                    return Environment.MachineName.ToUpperInvariant();
                }
                catch
                {
                    return "CULVERT-TRIAL";
                }
            }
        }

        /// <summary>
        /// Blocks the caller on an HTTP HEAD request and takes the response Date header as UTC. Any
        /// failure, timeout or missing header returns null, so callers fall back to the local
        /// clock.
        /// </summary>
        private static DateTime? TryGetServerUtcNow()
        {
            HttpResponseMessage response = null;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Head, "https://www.gstatic.com/generate_204");
                request.Headers.UserAgent.ParseAdd("CulvertBuilder/1.5");
                response = _httpClient.SendAsync(request).GetAwaiter().GetResult();
                DateTimeOffset? date = response.Headers.Date;
                if (date.HasValue) return date.Value.UtcDateTime;
            }
            catch { }
            finally
            {
                // Disposed in finally because the response is not held in a using block.
                response?.Dispose();
            }
            return null;
        }

        /// <summary>
        /// LAST_SEEN is the time of the last successful check, and a value more than 2 minutes
        /// after now means the clock went backwards. For example, LAST_SEEN 10:05 with now 10:02
        /// gives 10:05 &gt; 10:04, so the file is deleted.
        /// </summary>
        private static bool EnforceClockConsistency(string[] lines, DateTime? serverUtc)
        {
            DateTime nowCheck = serverUtc ?? DateTime.UtcNow;
            // A missing or unparsable LAST_SEEN stays MinValue and always passes.
            DateTime lastSeenUtc = DateTime.MinValue;
            string lastSeenLine = lines.FirstOrDefault(l => l.StartsWith("LAST_SEEN:"));
            if (!string.IsNullOrWhiteSpace(lastSeenLine))
                DateTime.TryParse(lastSeenLine.Substring(10).Trim(), null, DateTimeStyles.RoundtripKind, out lastSeenUtc);

            if (lastSeenUtc > nowCheck.AddMinutes(2))
            {
                MessageBox.Show("Your computer clock has been set backwards after a later verified timestamp. For security, the license file will be removed. Please restart the software and compare your computer time with mobiles/news/email/internet clocks to prove something is wrong.", "Clock Tampering Detected", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Deleting the file forces the user back through trial seeding or key entry.
                SafeDelete(_licenseFile);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Shows a modal dialog when 7 days or fewer remain, at most once per 24 hours per process.
        /// The throttle lives only in memory.
        /// </summary>
        private static void WarnIfApproachingExpiry(DateTime expiryUtc)
        {
            DateTime now = DateTime.UtcNow;
            double daysLeft = (expiryUtc - now).TotalDays;
            if (daysLeft > 7) return;
            if (now - _lastWarningCheckUtc < TimeSpan.FromHours(24)) return;
            _lastWarningCheckUtc = now;
            // Ceiling rounds partial days up: 2.3 shows 3 and 0.4 shows 1, while -0.5 gives 0 and
            // selects the expired wording.
            int daysDisplay = (int)Math.Ceiling(daysLeft);
            string warn = daysDisplay > 0
                ? $"WARNING: Your software license will expire in {daysDisplay} day{(daysDisplay == 1 ? "" : "s")} on {expiryUtc.ToLocalTime():yyyy-MM-dd} (local time). After that the software will stop working. Reconnect to the internet to use online-verified time."
                : "WARNING: Your software license has expired (or will expire very soon). The software will stop working and cannot perform its function. Reconnect to the internet to verify trusted time.";
            MessageBox.Show(warn + "\n\nThis check only happens once per 24 hours.", "License Expiry Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// First tries round-trip parsing, then the "yyyy-MM-dd HH:mm:ss" form read as local time.
        /// Both results are returned in UTC; on failure the output is MinValue.
        /// </summary>
        private static bool TryParseExpiry(string value, out DateTime expiryUtc)
        {
            if (DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out DateTime parsed))
            {
                // ToUniversalTime treats an Unspecified kind as local time.
                expiryUtc = parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
                return true;
            }
            if (DateTime.TryParseExact(value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed))
            {
                expiryUtc = parsed.ToUniversalTime();
                return true;
            }
            expiryUtc = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// Rewrites the license file with a new LAST_SEEN at most once a minute, keeping the other
        /// four fields. It is called only after IsLicenseValid accepted the file.
        /// </summary>
        private static void TryAdvanceAnchor(DateTime checkUtc)
        {
            if (checkUtc - _lastAnchorBumpUtc < TimeSpan.FromMinutes(1)) return;
            try
            {
                if (!File.Exists(_licenseFile)) return;
                string plain = Decrypt(File.ReadAllText(_licenseFile));
                var lines = plain.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                string key = GetValue("KEY:", ref lines) ?? string.Empty;
                string machine = GetValue("MACHINE:", ref lines) ?? string.Empty;
                string expiry = GetValue("EXPIRY:", ref lines) ?? string.Empty;
                // A missing TYPE line becomes Basic on rewrite.
                string type = GetValue("TYPE:", ref lines) ?? "Basic";
                // Uses the same layout as SaveKey, so the next IsLicenseValid parses it unchanged.
                // checkUtc may be server time.
                string newPlain = $"KEY: {key}{Environment.NewLine}MACHINE: {machine}{Environment.NewLine}EXPIRY: {expiry}{Environment.NewLine}TYPE: {type}{Environment.NewLine}LAST_SEEN: {checkUtc:o}";
                File.WriteAllText(_licenseFile, Encrypt(newPlain));
                // The throttle moves only after a successful write, so a failed write is retried
                // on the next check.
                _lastAnchorBumpUtc = checkUtc;
            }
            catch (Exception ex)
            {
                LogTrial("TryAdvanceAnchor error: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes a trial license carrying the literal key TRIAL and overwrites any file present.
        /// The folder must already exist; EnsureTrialOnFirstRun creates it.
        /// </summary>
        private static void WriteTrialLicense(string machineId, DateTime expiry, DateTime issued)
        {
            string plain = $"KEY: TRIAL{Environment.NewLine}MACHINE: {machineId}{Environment.NewLine}EXPIRY: {expiry.ToString("o")}{Environment.NewLine}TYPE: {LicenseType.Trial}{Environment.NewLine}LAST_SEEN: {issued.ToString("o")}";
            File.WriteAllText(_licenseFile, Encrypt(plain));
        }

        /// <summary>Writes the trial anchor to both anchor files and both registry hives.</summary>
        private static void WriteTrialAnchors(string salt, DateTime trialEnd)
        {
            // Each of the four copies is written in its own try, so one failure does not stop the
            // others, such as lacking rights to the machine-wide folder or hive.
            try
            {
                // TryGetAnchorFromFile reads back only SALT and EXPIRY; CREATED is not read.
                string content = $"SALT: {salt}{Environment.NewLine}CREATED: {DateTime.UtcNow:o}{Environment.NewLine}EXPIRY: {trialEnd:o}";
                string enc = Encrypt(content);
                File.WriteAllText(_trialStartFile, enc);
                // The hidden attribute is added after writing, and a failure to set it is ignored.
                try { var fi = new FileInfo(_trialStartFile); fi.Attributes |= FileAttributes.Hidden; } catch { }
            }
            catch { }

            try
            {
                Directory.CreateDirectory(_machineTrialDir);
                string content2 = $"SALT: {salt}{Environment.NewLine}CREATED: {DateTime.UtcNow:o}{Environment.NewLine}EXPIRY: {trialEnd:o}";
                string enc2 = Encrypt(content2);
                File.WriteAllText(_machineTrialStartFile, enc2);
                try { var fi2 = new FileInfo(_machineTrialStartFile); fi2.Attributes |= FileAttributes.Hidden; } catch { }
            }
            catch { }

            try
            {
                // The registry copies hold "salt|end". The current-user copy is protected with
                // DPAPI in user scope, so only this user can unprotect it.
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\CLSID\{95EA2F2A-DE96-45C8-BC15-ED20FBA0F7DE}", true);
                var bytes = Encoding.UTF8.GetBytes($"{salt}|{trialEnd:o}");
                key.SetValue("LastInit", ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser), RegistryValueKind.Binary);
            }
            catch { }
            try
            {
                using var key = Registry.LocalMachine.CreateSubKey(@"Software\Classes\CLSID\{95EA2F2A-DE96-45C8-BC15-ED20FBA0F7DE}", true);
                var bytes = Encoding.UTF8.GetBytes($"{salt}|{trialEnd:o}");
                // Local-machine scope lets any account on this computer unprotect the machine-wide
                // copy.
                key.SetValue("LastInit", ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine), RegistryValueKind.Binary);
            }
            catch { }
        }

        /// <summary>Reads the trial anchor from the anchor files and registry. The salt comes from the first anchor found. False if none found.</summary>
        private static bool TryGetMinimumTrialStart(out string salt, out DateTime minTrialStart)
        {
            // Merges the anchor end time from up to four sources. The first source read supplies
            // the salt and the starting value. The two files and the current-user registry replace
            // that value when theirs is later, while the local-machine registry replaces it when
            // earlier.
            salt = null;
            minTrialStart = DateTime.MinValue;
            bool found = false;

            TryGetAnchorFromFile(_trialStartFile, ref salt, ref minTrialStart, ref found);
            TryGetAnchorFromFile(_machineTrialStartFile, ref salt, ref minTrialStart, ref found);
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\{95EA2F2A-DE96-45C8-BC15-ED20FBA0F7DE}", false);
                if (key != null)
                {
                    var b = key.GetValue("LastInit") as byte[];
                    if (b != null)
                    {
                        var decBytes = ProtectedData.Unprotect(b, null, DataProtectionScope.CurrentUser);
                        var parts = Encoding.UTF8.GetString(decBytes).Split('|');
                        // The protected value must split into exactly two parts, salt then end
                        // time.
                        if (parts.Length == 2 && DateTime.TryParse(parts[1], null, DateTimeStyles.RoundtripKind, out var dt))
                        {
                            if (!found) { salt = parts[0]; minTrialStart = dt; found = true; }
                            else if (dt > minTrialStart) minTrialStart = dt;
                        }
                    }
                }
            }
            catch { }
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"Software\Classes\CLSID\{95EA2F2A-DE96-45C8-BC15-ED20FBA0F7DE}", false);
                if (key != null)
                {
                    var b = key.GetValue("LastInit") as byte[];
                    if (b != null)
                    {
                        var decBytes = ProtectedData.Unprotect(b, null, DataProtectionScope.LocalMachine);
                        var parts = Encoding.UTF8.GetString(decBytes).Split('|');
                        if (parts.Length == 2 && DateTime.TryParse(parts[1], null, DateTimeStyles.RoundtripKind, out var dt))
                        {
                            if (!found) { salt = parts[0]; minTrialStart = dt; found = true; }
                            else if (dt < minTrialStart) minTrialStart = dt;
                        }
                    }
                }
            }
            catch { }

            // True if any source parsed, even when the others were missing or unreadable.
            return found;
        }

        /// <summary>
        /// Returns whether this file was read and merges its EXPIRY into the running result by ref.
        /// The first source sets both salt and time; a later file replaces only the time, and only
        /// when its value is later.
        /// </summary>
        private static bool TryGetAnchorFromFile(string path, ref string salt, ref DateTime trialStart, ref bool found)
        {
            try
            {
                if (!File.Exists(path)) return false;
                string plain = Decrypt(File.ReadAllText(path));
                var lines = plain.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                string saltLine = lines.FirstOrDefault(l => l.StartsWith("SALT:"));
                string timeLine = lines.FirstOrDefault(l => l.StartsWith("EXPIRY:"));
                if (saltLine == null || timeLine == null) return false;
                string fileSalt = saltLine.Substring(5).Trim();
                if (!TryParseExpiry(timeLine.Substring(7).Trim(), out DateTime fileTime))
                    return false;
                if (!found)
                {
                    salt = fileSalt;
                    trialStart = fileTime;
                    found = true;
                }
                else if (fileTime > trialStart)
                {
                    trialStart = fileTime;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters; null input is hashed as empty.
        /// </summary>
        private static string Sha256Hex(string input)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input ?? string.Empty));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Output is the base64 of a random 16-byte IV followed by the ciphertext, so the same text
        /// encrypts differently each time. Decrypt expects exactly this layout.
        /// </summary>
        private static string Encrypt(string plainText)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(_aesKey);
                // Generate fresh IV for each encryption; it is stored in front of the ciphertext
                aes.GenerateIV();
                using (var ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (var crypto = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    using (var writer = new StreamWriter(crypto))
                    {
                        writer.Write(plainText);
                        // Closing flushes the writer and makes the crypto stream emit its final
                        // padded block. ToArray still works on the MemoryStream after it is
                        // closed.
                        writer.Close();
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Reverses Encrypt by taking the first 16 bytes as the IV and the rest as ciphertext. Bad
        /// base64, short input or bad padding throws, and callers catch it.
        /// </summary>
        private static string Decrypt(string cipherBase64)
        {
            byte[] combined = Convert.FromBase64String(cipherBase64);
            using (var aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(_aesKey);
                byte[] iv = new byte[16];
                Buffer.BlockCopy(combined, 0, iv, 0, 16);
                aes.IV = iv;
                using (var ms = new MemoryStream(combined, 16, combined.Length - 16))
                using (var crypto = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var reader = new StreamReader(crypto))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Returns a new array holding part1 followed by part2; neither input is changed.
        /// </summary>
        private static byte[] Combine(byte[] part1, byte[] part2)
        {
            var result = new byte[part1.Length + part2.Length];
            Buffer.BlockCopy(part1, 0, result, 0, part1.Length);
            Buffer.BlockCopy(part2, 0, result, part1.Length, part2.Length);
            return result;
        }

        /// <summary>
        /// Decodes unpadded Base32 case-insensitively, and any character outside A–Z and 2–7 fails
        /// the call. Trailing bits fewer than 8 are dropped; 32 characters give 160 bits, exactly
        /// 20 bytes with none left over.
        /// </summary>
        private static bool TryDecodeBase32(string key, out byte[] bytes)
        {
            bytes = null;
            if (string.IsNullOrWhiteSpace(key))
                return false;

            key = key.Trim().ToUpperInvariant();
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

            int[] lookup = new int[256];
            for (int i = 0; i < lookup.Length; i++)
                lookup[i] = -1;
            for (int i = 0; i < alphabet.Length; i++)
                lookup[(byte)alphabet[i]] = i;

            int buffer = 0;
            int bitsLeft = 0;

            using (var ms = new MemoryStream())
            {
                foreach (char c in key)
                {
                    int val = c < 256 ? lookup[(byte)c] : -1;
                    if (val < 0)
                        return false;

                    // The byte cast below keeps only the 8 bits just above the bitsLeft still
                    // pending, so bits shifted out at the top of the int are never needed.
                    buffer = (buffer << 5) | val;
                    bitsLeft += 5;

                    if (bitsLeft >= 8)
                    {
                        bitsLeft -= 8;
                        ms.WriteByte((byte)(buffer >> bitsLeft));
                    }
                }

                bytes = ms.ToArray();
            }

            return true;
        }

        /// <summary>
        /// Deletes the file if present and ignores any error.
        /// </summary>
        private static void SafeDelete(string path)
        {
            try
            {
                if (File.Exists(path)) { File.Delete(path); }
            }
            catch { }
        }

        /// <summary>Clears the trial anchors and the license file. Safe, idempotent, does not depend on license file validity.</summary>
        public static void ClearTrialAnchorsAndLicense()
        {
            // Each removal stands alone, so one failure does not block the rest. Nothing is read,
            // so a corrupt file does not stop the reset.
            try
            {
                if (File.Exists(_trialStartFile)) { File.Delete(_trialStartFile); }
            }
            catch { }
            try
            {
                if (File.Exists(_machineTrialStartFile)) { File.Delete(_machineTrialStartFile); }
            }
            catch { }
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\CLSID\{95EA2F2A-DE96-45C8-BC15-ED20FBA0F7DE}", true);
                // CreateSubKey creates the key if it is absent, and passing false makes
                // DeleteValue skip a missing value instead of throwing.
                key?.DeleteValue("LastInit", false);
            }
            catch { }
            try
            {
                using var key = Registry.LocalMachine.CreateSubKey(@"Software\Classes\CLSID\{95EA2F2A-DE96-45C8-BC15-ED20FBA0F7DE}", true);
                key?.DeleteValue("LastInit", false);
            }
            catch { }
            try
            {
                if (File.Exists(_licenseFile)) { File.Delete(_licenseFile); }
            }
            catch { }
        }

        /// <summary>Clears all trial state, then seeds a new trial.</summary>
        public static void ResetAndReseedTrial(TimeSpan trialDuration) {
            // Clearing must come first; otherwise EnsureTrialOnFirstRun would find the old anchors
            // and keep their end time.
            ClearTrialAnchorsAndLicense();
            EnsureTrialOnFirstRun(trialDuration, bindToMachine: true, writeAnchors: true);
        }

        /// <summary>
        /// Writes to the active drawing's command line with a leading newline. It does nothing when
        /// no document is open and swallows errors.
        /// </summary>
        internal static void WriteEditorMessage(string message)
        {
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage("\n" + message); } catch { }
        }

        private static string GetValue(string prefix, ref List<string> lines)
        {
            // Skips the prefix plus one character, the space written after the colon. A line
            // holding only the prefix throws here, which TryAdvanceAnchor catches.
            string line = lines.FirstOrDefault(l => l.StartsWith(prefix));
            return line?.Substring(prefix.Length + 1).Trim();
        }

        /// <summary>
        /// Values 0 to 4 match the type byte of a key payload; None (5) is never produced by key
        /// decoding.
        /// </summary>
        public enum LicenseType
        {
            Basic = 0,
            Advanced = 1,
            Enterprise = 2,
            Trial = 3,
            Unlicensed = 4,
            None = 5,
        }
    }
}
