using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace KVDT.Services
{
    /// <summary>
    /// Replaces the patients' personal data in a KVDT file with pseudonyms. Records are
    /// LLLFFFFcontent lines ending in CR LF, in ISO-8859-15; a replaced record gets its length
    /// recomputed, every other byte of the file is copied unchanged.
    /// </summary>
    internal sealed class PseudonymizationService
    {
        private const string RecordTypeField = "8000";
        private const string NameField = "3101";
        private const string FirstNameField = "3102";
        private const string BirthDateField = "3103";

        private static readonly Encoding Latin9 = Encoding.GetEncoding("iso-8859-15");

        private readonly byte[] _key;

        /// <summary>
        /// Pseudonyms are derived from the key, so the same key gives the same pseudonyms. With
        /// no key a random one is made, and the originals cannot be recomputed from the output.
        /// </summary>
        public PseudonymizationService(string key)
        {
            if (key != null)
            {
                _key = Encoding.UTF8.GetBytes(key);
            }
            else
            {
                _key = new byte[32];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                    rng.GetBytes(_key);
            }
        }

        /// <summary>
        /// Writes the pseudonymized copy of inPath into outDir (created when missing) as
        /// &lt;name&gt;_pseudo.con; the input file is only read.
        /// </summary>
        public PseudonymizationResult Pseudonymize(string inPath, string outDir)
        {
            try
            {
                byte[] data = File.ReadAllBytes(inPath);
                MemoryStream output = new MemoryStream(data.Length + 1024);
                HashSet<string> patients = new HashSet<string>();
                int fieldsReplaced = 0;
                // Original name, first name and birth date of the current Satz identify its patient.
                string[] patient = null;

                using (HMACSHA256 hmac = new HMACSHA256(_key))
                {
                    int start = 0;
                    while (start < data.Length)
                    {
                        int end = IndexOfCrLf(data, start);
                        int next = end < 0 ? data.Length : end + 2;
                        int length = (end < 0 ? data.Length : end) - start;
                        string field = length >= 7 ? Latin9.GetString(data, start + 3, 4) : "";

                        if (field == RecordTypeField)
                        {
                            if (patient != null) patients.Add(string.Join("\n", patient));
                            patient = null;
                        }

                        string value = length > 7 ? Latin9.GetString(data, start + 7, length - 7) : "";
                        string pseudonym = value.Length > 0 ? Pseudonym(hmac, field, value) : null;
                        if (pseudonym == null)
                        {
                            output.Write(data, start, next - start);
                        }
                        else
                        {
                            fieldsReplaced++;
                            if (patient == null) patient = new string[3];
                            if (field == NameField) patient[0] = value;
                            else if (field == FirstNameField) patient[1] = value;
                            else if (field == BirthDateField) patient[2] = value;

                            // The length counts the whole record: 3 + 4 + content + CR LF.
                            byte[] content = Latin9.GetBytes(pseudonym);
                            byte[] head = Latin9.GetBytes((7 + content.Length + 2).ToString("000") + field);
                            output.Write(head, 0, head.Length);
                            output.Write(content, 0, content.Length);
                            output.Write(data, start + length, next - start - length);
                        }
                        start = next;
                    }
                }
                if (patient != null) patients.Add(string.Join("\n", patient));

                Directory.CreateDirectory(outDir);
                string outPath = Path.Combine(Path.GetFullPath(outDir),
                    Path.GetFileNameWithoutExtension(inPath) + "_pseudo.con");
                File.WriteAllBytes(outPath, output.ToArray());

                return new PseudonymizationResult
                {
                    Success = true,
                    OutputPath = outPath,
                    PatientsReplaced = patients.Count,
                    FieldsReplaced = fieldsReplaced
                };
            }
            catch (Exception ex)
            {
                return new PseudonymizationResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// The pseudonym for a field's value, or null for a field that is kept. The same value of
        /// the same field always gets the same pseudonym.
        /// </summary>
        private static string Pseudonym(HMACSHA256 hmac, string field, string value)
        {
            switch (field)
            {
                case NameField: return Tagged(hmac, PseudoKind.Nachname, value);
                case FirstNameField: return Tagged(hmac, PseudoKind.Vorname, value);
                case "3107": return Tagged(hmac, PseudoKind.Strasse, value);
                case "3109":
                    // House numbers stay short numbers, 1 to 199.
                    return (1 + BitConverter.ToUInt32(Hash(hmac, PseudoKind.Hausnummer.ToString(), value), 0) % 199).ToString();
                case "3626": // the patient's phone number
                    return SameShape(hmac, PseudoKind.Telefon.ToString(), value);
                case "3105": // Versichertennummer
                case "3119": // Versicherten-ID
                    return SameShape(hmac, "Versichertennummer", value);
                case BirthDateField:
                    // TTMMJJJJ: day and month are replaced by a valid pair, the year stays.
                    if (value.Length != 8) return SameShape(hmac, "Geburtsdatum", value);
                    byte[] h = Hash(hmac, "Geburtsdatum", value);
                    return (1 + h[0] % 28).ToString("00") + (1 + h[1] % 12).ToString("00") + value.Substring(4);
                default:
                    return null;
            }
        }

        private static string Tagged(HMACSHA256 hmac, PseudoKind kind, string value)
        {
            byte[] h = Hash(hmac, kind.ToString(), value);
            return kind + "-" + BitConverter.ToString(h, 0, 4).Replace("-", "");
        }

        /// <summary>
        /// Replaces each digit with a digit and each letter with a letter, so the value keeps its
        /// form; other characters stay.
        /// </summary>
        private static string SameShape(HMACSHA256 hmac, string domain, string value)
        {
            StringBuilder sb = new StringBuilder(value.Length);
            byte[] h = null;
            for (int i = 0; i < value.Length; i++)
            {
                if (i % 32 == 0) h = Hash(hmac, domain + "#" + i / 32, value);
                char c = value[i];
                int r = h[i % 32];
                if (c >= '0' && c <= '9') c = (char)('0' + r % 10);
                else if (c >= 'A' && c <= 'Z') c = (char)('A' + r % 26);
                else if (c >= 'a' && c <= 'z') c = (char)('a' + r % 26);
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static byte[] Hash(HMACSHA256 hmac, string domain, string value)
        {
            return hmac.ComputeHash(Encoding.UTF8.GetBytes(domain + "\0" + value));
        }

        private static int IndexOfCrLf(byte[] data, int start)
        {
            for (int i = start; i + 1 < data.Length; i++)
                if (data[i] == '\r' && data[i + 1] == '\n') return i;
            return -1;
        }
    }
}
