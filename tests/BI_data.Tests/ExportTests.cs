/*
 * Runs Form1's export page end to end against local Postgres and MariaDB databases. Export fills
 * in the server settings, signs in to the localhost portal, starts the export, then pumps messages
 * until the domain's row shows the run has ended. Counts reads how many rows tagged with the
 * localhost domain each target table holds. ExportTwice compares those counts across two runs to
 * show that a second export replaces rows rather than duplicating them. Further tests cover
 * stopping mid-run and a refused database login.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Windows.Forms;
using BI_data.Properties;
using MySql.Data.MySqlClient;
using Npgsql;
using Xunit;

namespace BI_data.Tests
{
    [Collection("portal")]
    public class ExportTests
    {
        /// <summary>
        /// Takes the second column of each row of Form1.struct_Bitrx_Fields_Based, so there is one
        /// table name per row; Counts queries these names quoted.
        /// </summary>
        static readonly string[] Tables = Enumerable.Range(0, Form1.struct_Bitrx_Fields_Based.GetLength(0)).Select(i => Form1.struct_Bitrx_Fields_Based[i, 1]).ToArray();

        /// <summary>Saves the server kind as the window does, then exports localhost from the export page.</summary>
        static Form1 Export(string kind, string database, string password = "bi_pass", bool stop = false)
        {
            Form1 form = Ui.Portal();
            Ui.SignIn(form);
            Ui.Get<ComboBox>(form, "comboBox1").SelectedItem = kind;
            Ui.Get<TextBox>(form, "serverName").Text = "localhost";
            Ui.Get<TextBox>(form, "userName").Text = "bi";
            Ui.Get<TextBox>(form, "psw").Text = password;
            // The order matters: button2_Click saves the server settings first, then the database
            // name goes into column 12 of the domain's row before button16_Click and
            // button17_Click start the export.
            Ui.Call(form, "button2_Click", null, null);
            Ui.Rows(form)[0, 12] = database;
            Ui.Call(form, "button16_Click", null, null);
            Ui.Call(form, "button17_Click", null, null);
            // button17 goes disabled as soon as the export starts, and the wait below needs it
            // enabled again, so the helper returns only after the run ends or throws
            // TimeoutException after 120 seconds.
            Assert.False(Ui.Get<Button>(form, "button17").Enabled);
            // With stop set, button4_Click runs right after the start, so the export sees the stop
            // request early in the run.
            if (stop) Ui.Call(form, "button4_Click", null, null);
            Ui.WaitFor(() => Ui.Rows(form)[0, 6] == null && Ui.Get<Button>(form, "button17").Enabled, 120);
            return form;
        }

        /// <summary>
        /// These list tables are counted only when lists is true, and they are queried with
        /// unquoted table and column names.
        /// </summary>
        static readonly string[] Lists = { "УниверсальныеСписки_Списки", "УниверсальныеСписки_Поля", "УниверсальныеСписки_Элементы", "УниверсальныеСписки_ЗначенияЭлементов" };

        /// <summary>The domain's rows in each table: the struct tables quoted, the list tables as CreateTables names them.</summary>
        static Dictionary<string, long> Counts(DbConnection connection, string open, string close, bool lists)
        {
            var counts = new Dictionary<string, long>();
            connection.Open();
            foreach (string table in Tables.Concat(lists ? Lists : new string[0]))
            {
                DbCommand command = connection.CreateCommand();
                // Postgres folds unquoted names to lower case, so the struct tables keep their
                // case only inside the engine's quote characters: double quotes for Postgres,
                // backticks for MySQL.
                string column = Tables.Contains(table) ? open + "NAME_ENTITY_GLOB" + close : "NAME_ENTITY_GLOB";
                command.CommandText = "select count(*) from " + (Tables.Contains(table) ? open + table + close : table) + " where " + column + " = 'localhost'";
                // Each provider returns count(*) as its own integer type; Convert.ToInt64 gives
                // one type, so the two dictionaries can compare equal.
                counts[table] = Convert.ToInt64(command.ExecuteScalar());
            }
            connection.Close();
            return counts;
        }

        static void ExportTwice(string kind, Func<DbConnection> connect, string open, string close, bool lists)
        {
            Dictionary<string, long> first, second;
            using (Form1 form = Export(kind, "bi_test"))
            {
                // The first run must report completion in column 9 before its counts are taken.
                Assert.StartsWith("Синхронизация завершена", (string)Ui.Rows(form)[0, 9]);
                first = Counts(connect(), open, close, lists);
            }
            // The second export goes into the same database and the same domain, and its counts
            // are read afterwards.
            using (Form1 form = Export(kind, "bi_test"))
                second = Counts(connect(), open, close, lists);

            // Six tables must hold exact counts from the portal's fixed data; every other table
            // only needs at least one row.
            Assert.Equal(55, first["Пользователи"]);
            Assert.Equal(4, first["enum_ТипДела"]);
            Assert.Equal(2, first["Сделки"]);
            Assert.Equal(2, first["ТоварыСделок"]);
            Assert.Equal(1, first["ТоварыЛидов"]);
            Assert.Equal(2, first["Дела"]);
            Assert.All(Tables, t => Assert.True(first[t] > 0, t));
            if (lists) Assert.All(Lists, t => Assert.True(first[t] > 0, t));
            // Equal counts after the second run show that the export replaced the domain's rows
            // instead of adding to them.
            Assert.Equal(first, second);
        }

        [Fact]
        public void ExportsIntoPostgresAndAgainWithoutDoubles()
        {
            // Postgres run, with the list tables included.
            ExportTwice("Postgres SQL", () => new NpgsqlConnection("Server=localhost;User ID=bi;Password=bi_pass;Database=bi_test"), "\"", "\"", true);
            var connection = new NpgsqlConnection("Server=localhost;User ID=bi;Password=bi_pass;Database=bi_test");
            connection.Open();
            // Joins three columns with '|' so that one scalar comparison checks all of them.
            var command = new NpgsqlCommand("select name || '|' || iblock_type_id || '|' || active from УниверсальныеСписки_Списки where name_entity_glob = 'localhost' and id = 22", connection);
            Assert.Equal("Заявки на оплату|bitrix_processes|Y", command.ExecuteScalar());
            command.CommandText = "select \"TITLE\" from \"Сделки\" where \"NAME_ENTITY_GLOB\" = 'localhost' and \"ID\" = 2";
            Assert.Equal("Аудит для Лютика", command.ExecuteScalar());
            connection.Close();
        }

        [Fact]
        public void ExportsIntoMariaDbAndAgainWithoutDoubles()
        {
            ExportTwice("MySQL", () => new MySqlConnection("Server=localhost;User Id=bi;Password=bi_pass;Database=bi_test;charset=utf8"), "`", "`", true);
        }

        [Fact]
        public void StopFlagEndsTheExport()
        {
            // Uses the database "bi" rather than bi_test, so a leftover table from the other tests
            // can't hide an export that went too far.
            using (Form1 form = Export("Postgres SQL", "bi", stop: true))
            {
                Assert.Equal("Синхронизация остановлена", Ui.Rows(form)[0, 9]);
                using (var connection = new NpgsqlConnection("Server=localhost;User ID=bi;Password=bi_pass;Database=bi"))
                {
                    connection.Open();
                    // A count of 0 in information_schema means the stop took effect before the
                    // Пользователи table was created.
                    Assert.Equal(0L, new NpgsqlCommand("select count(*) from information_schema.tables where table_name = 'Пользователи'", connection).ExecuteScalar());
                }
            }
        }

        [Fact]
        public void FailingConnectionIsShownAndButtonComesBack()
        {
            // A wrong database password must end the run with the failure text for bi_test in
            // column 9.
            using (Form1 form = Export("MySQL", "bi_test", password: "wrong"))
            {
                Assert.Equal("Нет подключения к базе данных bi_test", Ui.Rows(form)[0, 9]);
                // label12 is polled with WaitFor rather than asserted once, so its text may arrive
                // after the row's.
                Ui.WaitFor(() => Ui.Get<Label>(form, "label12").Text == "Нет подключения к базе данных bi_test");
            }
        }
    }
}
