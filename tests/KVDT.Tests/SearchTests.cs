/*
 * xUnit tests for the recursive .con search in MainForm and for ConFileScanner.FromFile. Each test
 * builds a temporary folder tree with the KvdtFile helpers. It then calls the private
 * SearchConFilesRecursive through FormAccess reflection, passing a SearchState created by
 * reflection, and inspects the private _grid and the state afterwards. The tests cover
 * newest-first ordering, skipping non-KVDT files, the scanned count and how cancellation
 * propagates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using KVDT.Services;
using Xunit;

namespace KVDT.Tests
{
    public class SearchTests
    {
        /// <summary>
        /// SearchState is a non-public nested type of MainForm, so the true argument lets Activator
        /// use a non-public constructor.
        /// </summary>
        private static object NewSearchState() =>
            Activator.CreateInstance(typeof(MainForm).GetNestedType("SearchState", System.Reflection.BindingFlags.NonPublic), true);

        [Fact]
        public void Search_ListsEveryConFileWithItsQuarter_NewestFirst()
        {
            string root = KvdtFile.TempDir();
            KvdtFile.Write(Path.Combine(root, "2023", "a.con"), KvdtFile.Header("32023"));
            KvdtFile.Write(Path.Combine(root, "2024", "neu", "tief", "b.con"), KvdtFile.Header("12024"));
            KvdtFile.Write(Path.Combine(root, "c.con"), KvdtFile.Header("42023"));
            File.WriteAllText(Path.Combine(root, "2023", "notiz.txt"), "keine con");
            File.WriteAllText(Path.Combine(root, "2023", "kaputt.con"), "das ist keine KVDT-Datei\r\n");

            using (MainForm form = FormAccess.NewForm())
            {
                var results = new List<ConFileItem>();
                object state = NewSearchState();
                FormAccess.Call(form, "SearchConFilesRecursive", root, results, state, CancellationToken.None);

                DataGridView grid = FormAccess.Get<DataGridView>(form, "_grid");
                // The headers 12024, 42023 and 32023 appear as 24/1, 23/4 and 23/3, sorted newest
                // first whatever their folder depth.
                Assert.Equal(new[] { "24/1", "23/4", "23/3" },
                    grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value));
                ConFileItem newest = (ConFileItem)grid.Rows[0].Tag;
                Assert.Equal(Path.Combine(root, "2024", "neu", "tief", "b.con"), newest.FullPath);
                Assert.Equal("b.con", newest.FileName);
                Assert.Equal(3, results.Count);
                Assert.Equal(5, (int)state.GetType().GetProperty("ScannedCount").GetValue(state));
            }
        }

        [Fact]
        public void Search_CancelledInASubfolder_ThrowsUpThroughEveryLevel()
        {
            string root = KvdtFile.TempDir();
            KvdtFile.Write(Path.Combine(root, "a", "b", "1.con"), KvdtFile.Header("12024"));
            KvdtFile.Write(Path.Combine(root, "a", "b", "2.con"), KvdtFile.Header("22024"));
            KvdtFile.Write(Path.Combine(root, "z", "3.con"), KvdtFile.Header("32024"));

            using (MainForm form = FormAccess.NewForm())
            using (var cancel = new CancellationTokenSource())
            {
                // The user presses Abbrechen as soon as the first file shows up in the grid.
                FormAccess.Get<DataGridView>(form, "_grid").RowsAdded += (_, __) => cancel.Cancel();
                var results = new List<ConFileItem>();

                // The throw must come from inside a/b and surface through every recursion level,
                // leaving exactly the one result added before cancelling.
                Assert.ThrowsAny<OperationCanceledException>(() =>
                    FormAccess.Call(form, "SearchConFilesRecursive", root, results, NewSearchState(), cancel.Token));
                Assert.Single(results);
            }
        }

        [Theory]
        [InlineData("0138000con0\r\n0138000adt0\r\n")]       // no 9204
        [InlineData("das ist keine KVDT-Datei\r\n")]           // no record
        [InlineData("0138000adt0\r\n014920452023\r\n")]      // quarter 5
        public void FromFile_FileWithoutValidQuarter_Throws(string content)
        {
            string path = KvdtFile.Write(Path.Combine(KvdtFile.TempDir(), "x.con"), content);
            // A missing record, a missing 9204 field and an out-of-range quarter must each raise
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => ConFileScanner.FromFile(path));
        }
    }
}
