/*
 * Issues component licenses from a 25-character key or, failing that, from a machine-wide trial
 * period. GetLicense tries three keys in turn: in Runtime mode the static TextBox.LicenseKey
 * value, then the key saved in the LicenseContext, and for any non-null context the first line of
 * a .lic file named after the type's full name, found beside the assembly or under the common
 * program files folder. If none validates, a start time kept in machine isolated storage decides
 * whether a 21-day trial license is issued.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Reflection;
using System.IO.IsolatedStorage;
using System.ComponentModel.Design;
using System.Security.Cryptography;
namespace Licensing {
    internal class TrialLicenseProvider : LicenseProvider {
        private const string KeyAlphabet = "0123456789ABCDEFGHJKLMNPQRTUVWXY";
        /// <summary>
        /// Last key accepted by IsValidKey, after separators are removed. It stays null until a key
        /// passes and is overwritten by each later success on the same provider.
        /// </summary>
        private string validatedKey;
        /// <summary>
        /// Accepts a key only when it equals its own first nine characters followed by sixteen
        /// characters derived from an MD5 hash of those nine plus the salt.
        /// </summary>
        private bool IsValidKey(string key, Type type) {
            string salt = TextCodec.DecodeBase64("ZABjADgAYQA4AGUAOAA0ADEAMAA1AGMANAAxADIANABhAGEAZgBlAGIAZABlAGEAYQA4AGQAYgBlAGMAMQBhAA==");
            // load and decode key
            key = key.Replace(TextCodec.DecodeBase64("LQA="), "");
            // check key length
            if (key.Length != 25) {
                return (false);
            }
            // verify key with checksum
            string timecode = key.Substring(0, 9);
            MD5 md5 = MD5.Create();
            string hash = BitConverter.ToString(md5.ComputeHash(Encoding.Default.GetBytes(timecode + salt)));
            hash = hash.Replace(TextCodec.DecodeBase64("LQA="), "").ToLower();
            md5 = null;
            // check key
            string CheckKey = timecode;
            for (int i = 0; i < 16; i++) {
                int j;
                // Each hex pair is a byte from 0 to 255, and its remainder by 32 picks one of 32
                // characters. For example, the pair e7 is 231, and 231 = 7 × 32 + 7, so index 7 is
                // taken.
                Math.DivRem(Convert.ToInt16(hash.Substring(i * 2, 2), 16), 32, out j);
                CheckKey += TextCodec.DecodeBase64("MAAxADIAMwA0ADUANgA3ADgAOQBBAEIAQwBEAEUARgBHAEgASgBLAEwATQBOAFAAUQBSAFQAVQBWAFcAWABZAA==").Substring(j, 1);
            }
            if (CheckKey == key) {
                validatedKey = CheckKey;
                return (true);
            }
            return (false);
        }

        private string GetValidatedKey(Type type) {
            return validatedKey;
        }

        /// <summary>
        /// Returns null when no key validates and the stored trial start is more than 21 days past
        /// or later than now. A LicenseException is thrown only when allowExceptions is set and the
        /// isolated storage work itself throws.
        /// </summary>
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
            License l = null;
            if (context != null) {
                if (context.UsageMode == LicenseUsageMode.Runtime) {
                    if (!string.IsNullOrEmpty(RenteTix.TextBox.LicenseKey) && IsValidKey(RenteTix.TextBox.LicenseKey, type)) {
                        l = new TrialLicense(this, (RenteTix.TextBox.LicenseKey));
                    }
                    else {
                        // Checked when no static key is set or the static key fails, for instance
                        // after an earlier call stored a key here through SetSavedLicenseKey.
                        string key = context.GetSavedLicenseKey(type, (System.Reflection.Assembly) null);
                        if (key != null && IsValidKey(key, type)) {
                            l = new TrialLicense(this, (key));
                        }
                    }
                }
                if (l != null) {
                    return (l);
                }
                string licenseFile = null;
                if (context != null) {
                    ITypeResolutionService TypeService = (ITypeResolutionService) context.GetService(typeof(ITypeResolutionService));
                    if (TypeService != null) {
                        licenseFile = TypeService.GetPathOfAssembly(type.Assembly.GetName());
                    }
                }
                if (licenseFile == null) {
                    licenseFile = type.Module.FullyQualifiedName;
                }
                string key1 = Path.GetDirectoryName(licenseFile) + TextCodec.DecodeBase64("XAA=") + type.FullName + ".lic";
                if (!File.Exists(key1)) {
                    key1 = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) + TextCodec.DecodeBase64("XABBAHEAaQBTAHQAYQByAFwATABpAGMAZQBuAHMAZQBGAGkAbABlAHMAXABBAHEAaQBTAHQAYQByAC4AVABlAHgAdABCAG8AeAAuAHYAMQBcAA==") + type.FullName + ".lic";
                }
                if (File.Exists(key1)) {
                    Stream stream = new FileStream(key1, FileMode.Open, FileAccess.Read, FileShare.Read);
                    StreamReader reader = new StreamReader(stream);
                    string key = reader.ReadLine();
                    reader.Close();
                    if (key != null && IsValidKey(key, type)) {
                        // GetValidatedKey returns the key IsValidKey has just stored, so the
                        // license holds the stripped key rather than the raw line.
                        l = new TrialLicense(this, GetValidatedKey(type));
                    }
                }
                if (l != null) {
                    context.SetSavedLicenseKey(type, (l.LicenseKey));
                }
            }
            if (l == null) {
                try {
                    using (var store = System.IO.IsolatedStorage.IsolatedStorageFile.GetMachineStoreForAssembly()) {
                        bool b = false;
                        try {
                            using (IsolatedStorageFileStream st = new IsolatedStorageFileStream(TextCodec.DecodeBase64("ewBCAEQANQAyAEQANQBBADUALQA3ADEAQgBBAC0ANAAyADMAZgAtAEEAMQA3AEYALQA1ADYAQwAyADcARQBBAEQAQQAzADkAMAB9AA=="), FileMode.Open)) {
                                using (BinaryReader sr = new BinaryReader(st)) {
                                    // The record holds an OLE Automation date followed by an
                                    // Int32, in the order the Create branch below writes them.
                                    DateTime lastrun = DateTime.FromOADate(sr.ReadDouble());
                                    int days = sr.ReadInt32();
                                    // A stored integer below 4328 throws, and the inner catch then
                                    // handles the record like a missing one and rewrites it.
                                    if (days < 4328) {
                                        throw new ApplicationException(TextCodec.DecodeBase64("TABpAGMAZQBuAHMAZQAgAEUAeABjAGUAcAB0AGkAbwBuAA=="));
                                    }
                                    DateTime now = DateTime.Now;
                                    // Both ends count: a start exactly 21 days ago still
                                    // qualifies, while a start later than now gives no license.
                                    if (now >= lastrun && now <= lastrun.AddDays(21.00)) {
                                        // Days are numbered from 1: 3.5 days after the start, (now
                                        // - lastrun).Days is 3 and day 4 is printed.
                                        Console.WriteLine(string.Format(TextCodec.DecodeBase64("QQBxAGkAUwB0AGEAcgAuAFQAZQB4AHQAQgBvAHgAIABlAHYAYQBsAHUAYQB0AGkAbwBuACAAcABlAHIAaQBvAGQAIABkAGEAeQAgAHsAMAB9ACAAbwBmACAAMgAxAA=="), (now - lastrun).Days + 1));
                                        l = new TrialLicense(this, TextCodec.DecodeBase64("QQBRAEkAUwBUAEEAUgAtAFQARQBYAFQAQgBPAFgALQBFAFYAQQBMAC0ASwBFAFkA"));
                                    }
                                }
                            }
                        }
                        catch (Exception) {
                            // Any failure here, such as a missing record, a short read or the
                            // exception thrown above, marks the record for recreation.
                            b = true;
                        }
                        if (b == true) {
                            // FileMode.Create replaces any existing record, so the trial restarts
                            // from this call's current time.
                            using (IsolatedStorageFileStream st = new IsolatedStorageFileStream(TextCodec.DecodeBase64("ewBCAEQANQAyAEQANQBBADUALQA3ADEAQgBBAC0ANAAyADMAZgAtAEEAMQA3AEYALQA1ADYAQwAyADcARQBBAEQAQQAzADkAMAB9AA=="), FileMode.Create)) {
                                using (BinaryWriter sw = new BinaryWriter(st)) {
                                    DateTime now = DateTime.Now;
                                    sw.Write(now.ToOADate());
                                    sw.Write(4328);
                                    l = new TrialLicense(this, TextCodec.DecodeBase64("QQBRAEkAUwBUAEEAUgAtAFQARQBYAFQAQgBPAFgALQBFAFYAQQBMAC0ASwBFAFkA"));
                                }
                            }
                        }
                    }
                }
                catch (Exception) {
                    if (allowExceptions) {
                        throw new LicenseException(type, instance, TextCodec.DecodeBase64("VQBuAGEESfIrRQJJMIU3UA6UPVAsVZGFgCAzAZVEGVK7IRWToRMrFCXVFPFjTAiVAvZlCU7CzyOdEHLXQqUcDNYYSMOKYLLNfKOECFOVOBWvJI3ZSCCnOKeOgJDEIC1AkGBfTRLFtzFyIIGFglPdYHxKThJ="));
                    }
                    l = null;
                }
            }
            return l;
        }
        private class TrialLicense : License {
            private string key;
            private TrialLicenseProvider owner;
            public TrialLicense(TrialLicenseProvider owner, string key) {
                this.key = key;
                this.owner = owner;
            }
            public override void Dispose() {
                // Nothing to do in this simple case
            }
            public override string LicenseKey {
                get {
                    return key;
                }
            }
        }
    }
}
