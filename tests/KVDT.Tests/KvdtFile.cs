using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace KVDT.Tests
{
    /// <summary>Writes KVDT test files: records LLLFFFFcontent CR LF in ISO-8859-15.</summary>
    internal static class KvdtFile
    {
        public static readonly Encoding Latin9 = Encoding.GetEncoding("iso-8859-15");

        public static string Record(string field, string content) =>
            (7 + Latin9.GetByteCount(content) + 2).ToString("000") + field + content + "\r\n";

        public static string Header(string quarter) =>
            Record("8000", "con0") + Record("9103", "15012024") +
            Record("8000", "adt0") + Record("9204", quarter) + Record("0201", "721234500");

        public static string Schein(string name, string firstName, string birth, string id, string street, string number) =>
            Record("8000", "0101") + Record("3101", name) + Record("3102", firstName) + Record("3103", birth) +
            Record("3119", id) + Record("3107", street) + Record("3109", number) + Record("3112", "50667") +
            Record("3113", "Köln") + Record("3110", "W") + Record("5001", "03000") + Record("6001", "J06.9");

        public static string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Latin9.GetBytes(text));
            return path;
        }

        /// <summary>The file's records as (field, content, raw bytes of the line without CR LF).</summary>
        public static List<(string Field, string Content, byte[] Raw)> Records(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            string text = Latin9.GetString(data);
            return text.Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries)
                       .Select(l => (l.Substring(3, 4), l.Substring(7), Latin9.GetBytes(l)))
                       .ToList();
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "kvdt-tests-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
