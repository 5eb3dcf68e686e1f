/*
 * Tests the list import on Form1's list page. Each test writes a sheet with Xlsx, loads it through
 * LoadImportFile, sends it with button14_Click, and checks the per-row log in textBox4 against
 * what the portal's REST API returns for list 21. Inn makes a value that earlier runs are unlikely
 * to have used, so each test finds only its own elements through the PROPERTY_101 filter. The
 * tests cover add-only mode, key mode that updates matches and adds the rest, protected values
 * kept per found element, and error dialogs from the loaders.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BI_data.Tests
{
    [Collection("portal")]
    public class ImportTests
    {
        static string Inn()
        {
            // Drops the first six digits of the tick count: an 18-digit tick value leaves 12
            // fast-changing digits, giving a fresh filter value for each test.
            return DateTime.Now.Ticks.ToString().Substring(6);
        }

        static JToken Element(Form1 form, string inn)
        {
            // Assert.Single fails unless exactly one element carries the value, so an element
            // added twice would show up here.
            return Assert.Single(Ui.Rest(form, "lists.element.get?IBLOCK_TYPE_ID=lists&IBLOCK_ID=21&FILTER[PROPERTY_101]=" + inn)["result"]);
        }

        static string Value(JToken element, string field)
        {
            // A property value comes back as an object with one entry whose value is the field's
            // value; Single fails if that object has more or fewer entries.
            return (string)((JObject)element[field]).Properties().Single().Value;
        }

        static string[] Upload(Form1 form, string path)
        {
            // The file must be loaded before button14_Click runs, and the completion message must
            // be the only dialog; any other dialog fails the assert.
            Ui.Call(form, "LoadImportFile", path, null);
            Assert.Equal(new[] { "Загрузка окончена" }, Ui.Dialogs(() => Ui.Call(form, "button14_Click", null, null)));
            // Blank lines are dropped so that log[i] lines up with sheet row i + 1.
            return Ui.Get<TextBox>(form, "textBox4").Lines.Where(l => l != "").ToArray();
        }

        [Fact]
        public void AddOnlyAddsEachRowAndLogsTheServerError()
        {
            using (Form1 form = Ui.ListPage())
            {
                // radioButton3 is checked here; the test then expects each row to be added and
                // none updated.
                Ui.Get<RadioButton>(form, "radioButton3").Checked = true;
                string inn = Inn();
                // The second row has an empty name and an ИНН with 9 appended, so it can't match
                // the first row, and the portal rejects it.
                string[] log = Upload(form, Xlsx.Write(
                    new[] { "Название", "ИНН", "Категория" },
                    new[] { "ООО Новая", inn, "2" },
                    new[] { "", inn + "9", "1" }));

                Assert.Equal("Строка 1: Добавлен новый элемент", log[0]);
                Assert.StartsWith("Строка 2: Сервер вернул ошибку при добавлении объекта -> Поле", log[1]);
                Assert.Contains("обязательно для заполнения", log[1]);
                JToken added = Element(form, inn);
                Assert.Equal("ООО Новая", (string)added["NAME"]);
                Assert.Equal("2", Value(added, "PROPERTY_103"));
                // The rejected row must have left no element behind.
                Assert.Empty(Ui.Rest(form, "lists.element.get?IBLOCK_TYPE_ID=lists&IBLOCK_ID=21&FILTER[PROPERTY_101]=" + inn + "9")["result"]);
            }
        }

        [Fact]
        public void KeyModeUpdatesTheFoundRowAndAddsTheOther()
        {
            using (Form1 form = Ui.ListPage())
            {
                ComboBox key = Ui.Get<ComboBox>(form, "comboBox5");
                // Selects ИНН in comboBox5 by matching item text.
                key.SelectedIndex = key.Items.Cast<object>().Select(i => i.ToString()).ToList().IndexOf("ИНН");
                string inn = Inn();
                // The first row's ИНН 7701000002 must match an existing element, which the log
                // reports as updated (2); the fresh value in the second row matches nothing and is
                // added.
                string[] log = Upload(form, Xlsx.Write(
                    new[] { "ИНН", "Название", "Дата договора" },
                    new[] { "7701000002", "ИП Лютик и партнеры", "2024-03-01" },
                    new[] { inn, "АО Василек", "" }));

                // Менеджер is not in the sheet: it is protected and keeps the portal's value
                Assert.Equal(new[] { "Категория", "Менеджер" }, Ui.Get<ListBox>(form, "listBox2").Items.Cast<object>().Select(i => i.ToString()));
                DataTable grid = (DataTable)Ui.Get<DataGridView>(form, "dataGridView2").DataSource;
                // The date column, written as text "2024-03-01", must be typed DateTime in the
                // grid.
                Assert.Equal(typeof(DateTime), grid.Columns["Дата договора"].DataType);
                Assert.Equal(new DateTime(2024, 3, 1), grid.Rows[0]["Дата договора"]);

                Assert.Equal(new[] { "Строка 1: Обновлен элемент (2)", "Строка 2: Добавлен новый элемент" }, log);
                JToken updated = Element(form, "7701000002");
                Assert.Equal("ИП Лютик и партнеры", (string)updated["NAME"]);
                // PROPERTY_104 holds the manager and PROPERTY_103 the category; neither is in the
                // sheet, so both keep their portal values.
                Assert.Equal("Петров", Value(updated, "PROPERTY_104"));
                Assert.Equal("2", Value(updated, "PROPERTY_103"));
                // The portal returns the date as a string, so it is parsed before comparing.
                Assert.Equal(new DateTime(2024, 3, 1), DateTime.Parse(Value(updated, "PROPERTY_102")));
                Assert.Equal("АО Василек", (string)Element(form, inn)["NAME"]);
            }
        }

        /// <summary>
        /// The names contain a single quote, double quotes and an ampersand, so escaping on the way
        /// to the portal and back must leave them unchanged.
        /// </summary>
        public static readonly string[] Managers = { "О'Нил \"старший\"", "Смит & сын" };

        /// <summary>Adds an element for each of Managers, all with the same ИНН; returns it.</summary>
        public static string TwoElementsOfOneInn(Form1 form)
        {
            string inn = Inn();
            foreach (string manager in Managers)
                Ui.Rest(form, "lists.element.add?IBLOCK_TYPE_ID=lists&IBLOCK_ID=21&fields[NAME]=x&fields[PROPERTY_101]=" + inn + "&fields[PROPERTY_104]=" + Uri.EscapeDataString(manager));
            return inn;
        }

        [Fact]
        public void KeyModeKeepsTheProtectedValuesOfEachFoundElement()
        {
            using (Form1 form = Ui.ListPage())
            {
                string inn = TwoElementsOfOneInn(form);
                ComboBox key = Ui.Get<ComboBox>(form, "comboBox5");
                key.SelectedIndex = key.Items.Cast<object>().Select(i => i.ToString()).ToList().IndexOf("ИНН");
                string[] log = Upload(form, Xlsx.Write(new[] { "ИНН", "Название" }, new[] { inn, "Рога & Копыта" }));

                // One sheet row matched two elements, so the update line for row 1 must appear
                // twice.
                Assert.Equal(2, log.Count(l => l.StartsWith("Строка 1: Обновлен элемент")));
                JToken[] found = Ui.Rest(form, "lists.element.get?IBLOCK_TYPE_ID=lists&IBLOCK_ID=21&FILTER[PROPERTY_101]=" + inn)["result"].ToArray();
                Assert.Equal(new[] { "Рога & Копыта", "Рога & Копыта" }, found.Select(e => (string)e["NAME"]));
                // Each element must keep its own manager, compared in the order the elements were
                // added.
                Assert.Equal(Managers, found.Select(e => Value(e, "PROPERTY_104")));
            }
        }

        [Fact]
        public void LoadersShowThePortalsErrors()
        {
            using (Form1 form = Ui.Portal())
            {
                Ui.SignIn(form);
                // Overwrites the token in column 2 so the portal answers with invalid_token.
                Ui.Rows(form)[0, 2] = "expired";
                // Two dialogs are expected: the error code, then its description.
                Assert.Equal(new[] { "Ошибка: invalid_token", "Ошибка: The access token provided is invalid." }, Ui.Dialogs(() =>
                {
                    Ui.Get<ComboBox>(form, "comboBox3").SelectedIndex = 1;
                    Ui.Call(form, "SynhronBitrixSelectedElem", "localhost", "lists", "21");
                }));
            }
            // A portal that can't be reached
            using (Form1 form = Ui.Fresh())
            {
                form.Show();
                // The name sits in the reserved .invalid zone and can't be resolved; a token is
                // set so the loaders go as far as the request.
                Ui.Rows(form)[Ui.AddDomain(form, "portal.invalid"), 2] = "token";
                List<string> seen = Ui.Dialogs(() =>
                {
                    Ui.Get<ComboBox>(form, "comboBox3").SelectedIndex = 1;
                    Ui.Call(form, "SynhronBitrixSelectedElem", "portal.invalid", "lists", "21");
                    Ui.Call(form, "SynhronBitrixSelected_Console", "portal.invalid", "lists");
                    Ui.Call(form, "SynhronBitrixSelectedElem_Console", "portal.invalid", "lists", "21");
                });
                // Four dialogs starting with "Ошибка: " are required across the combo change and
                // the three loader calls; any other dialogs are ignored.
                Assert.Equal(4, seen.Count(m => m.StartsWith("Ошибка: ")));
            }
        }
    }
}
