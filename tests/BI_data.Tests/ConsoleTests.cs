using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BI_data.Tests
{
    /// <summary>
    /// Being in the "portal" collection shares one Portal fixture with the other portal tests, and
    /// xUnit runs tests of one collection one at a time, so they never sign in or write the log
    /// concurrently.
    /// </summary>
    [Collection("portal")]
    public class ConsoleTests
    {
        /// <summary>Runs the command line's import with localhost saved and signed in; returns what it added to Full_log.txt.</summary>
        static string Import(string file, out JObject element)
        {
            // Signs localhost in on a separate window first, so the command-line form created next
            // starts already signed in.
            using (Form1 signedIn = Ui.Portal())
                Ui.SignIn(signedIn);
            using (Form1 form = Program.CreateForm(new[] { file, "localhost", "lists", "21", "PROPERTY_101" }))
            {
                string log = (string)Ui.Call(form, "pathLog", "\\Full_log.txt");
                // This is the log length before the run. Reading from this offset returns only
                // what this import appended; with no log yet it starts at 0 and reads everything.
                long before = File.Exists(log) ? new FileInfo(log).Length : 0;
                form.Show();
                // The command-line form closes or hides itself when the import ends; the wait is
                // capped at 120.
                Ui.WaitFor(() => form.IsDisposed || !form.Visible, 120);
                element = Ui.Rest(form, "lists.element.get?IBLOCK_TYPE_ID=lists&IBLOCK_ID=21&FILTER[NAME]=ЗАО Консоль");
                using (var reader = new StreamReader(log))
                {
                    reader.BaseStream.Seek(before, SeekOrigin.Begin);
                    return reader.ReadToEnd();
                }
            }
        }

        [Fact]
        public void ImportsUpdatingByTheKeyFieldAndAdding()
        {
            // The tick count minus its first six digits changes from run to run, so the ИНН added
            // here matches no element left by earlier runs.
            string inn = DateTime.Now.Ticks.ToString().Substring(6);
            JObject found;
            string log = Import(Xlsx.Write(
                new[] { "Название", "ИНН", "Менеджер" },
                new[] { "ООО Ромашка", "7701000001", "Сидоров" },
                new[] { "ЗАО Консоль", inn, "Орлов" }), out found);

            Assert.Contains("Строка 1: Обновлен элемент (1)", log);
            Assert.Contains("Строка 2: Добавлен новый элемент", log);
            // Each property comes back as an object holding one value. Single also fails if the
            // new ИНН ended up in more than one element.
            JToken added = found["result"].Single(e => ((JObject)e["PROPERTY_101"]).Properties().Single().Value.ToString() == inn);
            Assert.Equal("Орлов", ((JObject)added["PROPERTY_104"]).Properties().Single().Value.ToString());
        }

        [Fact]
        public void KeepsTheProtectedValuesOfEachFoundElement()
        {
            string inn;
            using (Form1 signedIn = Ui.Portal())
            {
                Ui.SignIn(signedIn);
                inn = ImportTests.TwoElementsOfOneInn(signedIn);
            }
            JObject found;
            string log = Import(Xlsx.Write(new[] { "ИНН", "Название" }, new[] { inn, "ЗАО Консоль" }), out found);

            // Each element sharing the ИНН logs its own update line for row 1, so one sheet row
            // gives two lines.
            Assert.Equal(2, log.Split('\n').Count(l => l.Contains("Строка 1: Обновлен элемент")));
            Assert.Equal(ImportTests.Managers, found["result"].Where(e => ((JObject)e["PROPERTY_101"]).Properties().Single().Value.ToString() == inn)
                .Select(e => ((JObject)e["PROPERTY_104"]).Properties().Single().Value.ToString()));
        }

        [Fact]
        public void UnreadableFileStopsTheImport()
        {
            JObject found;
            string log = Import(Path.Combine(Path.GetTempPath(), "missing.xlsx"), out found);
            Assert.Contains("Нет доступа к файлу загрузки", log);
            // The abort line followed by a blank line must be the very end of the log, so no row
            // was processed after the file failed.
            Assert.EndsWith("Загрузка прервана" + Environment.NewLine + Environment.NewLine, log);
        }
    }
}
