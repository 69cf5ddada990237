using System.IO;
using System.Linq;
using KVDT.Services;
using Xunit;

namespace KVDT.Tests
{
    public class PseudonymizationTests
    {
        private static readonly string[] Replaced = { "3101", "3102", "3103", "3105", "3107", "3109", "3119", "3626" };

        // Three patients; Schäfer comes on two Scheine.
        private static string SampleFile(string dir) => KvdtFile.Write(Path.Combine(dir, "in", "Z0512_42023.con"),
            KvdtFile.Header("42023") +
            KvdtFile.Schein("Schäfer", "Jürgen", "03041961", "A123456789", "Hauptstraße", "12a") + KvdtFile.Record("3626", "0221/123456") +
            KvdtFile.Schein("Özdemir", "Ayse", "24121985", "B987654321", "Ringstraße", "7") +
            KvdtFile.Schein("Becker", "Hans", "11111950", "C111222333", "Am Markt", "3") + KvdtFile.Record("3105", "1234567") +
            KvdtFile.Schein("Schäfer", "Jürgen", "03041961", "A123456789", "Hauptstraße", "12a") +
            KvdtFile.Record("8000", "con9"));

        [Fact]
        public void Pseudonymize_AsMainFormCallsIt_ReplacesPersonalDataAndCounts()
        {
            string dir = KvdtFile.TempDir();
            string input = SampleFile(dir);
            byte[] before = File.ReadAllBytes(input);
            string outDir = Path.Combine(dir, "Ausgabe");

            PseudonymizationResult res = new PseudonymizationService(null).Pseudonymize(input, outDir);

            Assert.True(res.Success, res.ErrorMessage);
            Assert.Equal(3, res.PatientsReplaced);
            Assert.Equal(6 * 4 + 2, res.FieldsReplaced);
            Assert.Equal(outDir, Path.GetDirectoryName(res.OutputPath));
            Assert.Equal(".con", Path.GetExtension(res.OutputPath));
            Assert.Equal(before, File.ReadAllBytes(input));
            string output = KvdtFile.Latin9.GetString(File.ReadAllBytes(res.OutputPath));
            foreach (string original in new[] { "Schäfer", "Jürgen", "03041961", "A123456789", "Hauptstraße", "12a", "0221/123456", "Özdemir", "Ringstraße", "1234567" })
                Assert.DoesNotContain(original, output);
        }

        [Fact]
        public void Pseudonymize_ChangesOnlyPersonalFields_WithLengthsRecomputedAndOnePseudonymPerValue()
        {
            string dir = KvdtFile.TempDir();
            string input = SampleFile(dir);
            var before = KvdtFile.Records(input);
            var after = KvdtFile.Records(new PseudonymizationService("geheim").Pseudonymize(input, dir).OutputPath);

            Assert.Equal(before.Select(r => r.Field), after.Select(r => r.Field));
            for (int i = 0; i < before.Count; i++)
            {
                Assert.Equal(after[i].Raw.Length + 2, int.Parse(KvdtFile.Latin9.GetString(after[i].Raw, 0, 3)));
                if (Replaced.Contains(before[i].Field))
                    Assert.NotEqual(before[i].Content, after[i].Content);
                else
                    Assert.Equal(before[i].Raw, after[i].Raw);
            }

            // Birth dates keep their year and get a valid day and month.
            foreach (var birth in after.Where(r => r.Field == "3103"))
            {
                Assert.Matches("^(0[1-9]|1[0-9]|2[0-8])(0[1-9]|1[0-2])(1961|1985|1950)$", birth.Content);
            }
            // Schäfer's two Scheine carry the same pseudonyms.
            var scheine = after.Select((r, i) => (r, i)).Where(x => x.r.Field == "3101").Select(x => x.i).ToList();
            Assert.Equal(after.Skip(scheine[0]).Take(6).Select(r => r.Content), after.Skip(scheine[3]).Take(6).Select(r => r.Content));
            Assert.NotEqual(after[scheine[0]].Content, after[scheine[1]].Content);
        }

        [Fact]
        public void Pseudonymize_PseudonymsFollowTheKey_AndARandomKeyWithoutOne()
        {
            string dir = KvdtFile.TempDir();
            string input = SampleFile(dir);
            string Name(PseudonymizationService svc, string sub) =>
                KvdtFile.Records(svc.Pseudonymize(input, Path.Combine(dir, sub)).OutputPath).First(r => r.Field == "3101").Content;

            Assert.Equal(Name(new PseudonymizationService("geheim"), "a"), Name(new PseudonymizationService("geheim"), "b"));
            Assert.NotEqual(Name(new PseudonymizationService("geheim"), "c"), Name(new PseudonymizationService("anders"), "d"));
            Assert.NotEqual(Name(new PseudonymizationService(null), "e"), Name(new PseudonymizationService(null), "f"));
        }

        [Fact]
        public void Pseudonymize_MissingFile_FailsWithReason()
        {
            string dir = KvdtFile.TempDir();
            PseudonymizationResult res = new PseudonymizationService(null).Pseudonymize(Path.Combine(dir, "weg.con"), dir);

            Assert.False(res.Success);
            Assert.Contains("weg.con", res.ErrorMessage);
        }
    }
}
