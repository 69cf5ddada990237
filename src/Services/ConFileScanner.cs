using System;
using System.IO;
using System.Text;

namespace KVDT.Services
{
    /// <summary>
    /// Reads the header of a KVDT file. Each record is LLLFFFFcontent: a 3-digit record length, a
    /// 4-digit field id and the content, one record per line, in ISO-8859-15.
    /// </summary>
    internal static class ConFileScanner
    {
        private const string QuarterField = "9204";

        /// <summary>
        /// Builds the item for one .con file. Throws InvalidDataException when a line before the
        /// billing quarter (field 9204, QJJJJ) is no KVDT record, or the file has no valid quarter.
        /// </summary>
        public static ConFileItem FromFile(string path)
        {
            FileInfo info = new FileInfo(path);
            return new ConFileItem
            {
                FullPath = info.FullName,
                FileName = info.Name,
                DirectoryPath = info.DirectoryName,
                QuarterText = ReadQuarter(path),
                LastWriteTime = info.LastWriteTime
            };
        }

        private static string ReadQuarter(string path)
        {
            using (StreamReader reader = new StreamReader(path, Encoding.GetEncoding("iso-8859-15")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length < 7 || !IsDigits(line.Substring(0, 7)))
                        throw new InvalidDataException("Keine KVDT-Datei: " + path);
                    if (line.Substring(3, 4) != QuarterField) continue;

                    // QJJJJ: quarter digit, then the four-digit year; "42023" becomes "23/4".
                    string value = line.Substring(7).Trim();
                    if (value.Length != 5 || !IsDigits(value) || value[0] < '1' || value[0] > '4')
                        throw new InvalidDataException("Ungültiges Abrechnungsquartal: " + value);
                    return value.Substring(3, 2) + "/" + value[0];
                }
            }
            throw new InvalidDataException("Kein Abrechnungsquartal (9204) in " + path);
        }

        private static bool IsDigits(string s)
        {
            foreach (char c in s)
                if (c < '0' || c > '9') return false;
            return true;
        }
    }
}
