/*
 * Exports one portal domain into an SQL database through a single DbCommand that every statement
 * reuses. Each provider entry point first calls CreateTables for its provider, then passes a
 * DialectSQL with column types, schema expression and identifier quotes to exportBitrix24. The
 * export waits for an access token and replaces the domain's universal-list rows in four fixed
 * tables. It then walks the struct_Bitrx_Fields_Based rows: FULL rows are deleted and reloaded,
 * product rows are fetched per owner id read back from the database, and other rows fetch only
 * records changed after the stored maximum. REST helpers refresh an expired token and follow
 * paging. SQL helpers bind @p0, @p1… parameters and log failures instead of throwing, so one bad
 * statement does not end the run.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Npgsql;

namespace BI_data
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Отличия СУБД при выгрузке: типы текста и целого, текущая схема, кавычки имен
        /// </summary>
        class DialectSQL
        {
            /// <summary>
            /// Text and Int are column types for created tables, Schema is an SQL expression
            /// compared with information_schema.tables.table_schema, and Open and Close wrap each
            /// identifier.
            /// </summary>
            public string Text, Int, Schema, Open, Close;
        }

        private void SynhronBitrixExportMSSQL(string domain, SqlCommand command)
        {
            // Tables are created for the domain's row before any data is written.
            CreateTablesMSSQL(command, indexBitrix24(domain));
            exportBitrix24(domain, command, new DialectSQL { Text = "nvarchar(max)", Int = "int", Schema = "schema_name()", Open = "[", Close = "]" });
        }

        private void SynhronBitrixExportMySQL(string domain, MySqlCommand command)
        {
            CreateTablesMySQL(command, indexBitrix24(domain));
            // For MySQL the current database is the schema, and names are quoted with backticks.
            exportBitrix24(domain, command, new DialectSQL { Text = "longtext", Int = "int", Schema = "database()", Open = "`", Close = "`" });
        }

        private void SynhronBitrixExportPostgres(string domain, NpgsqlCommand command)
        {
            CreateTablesPostgres(command, indexBitrix24(domain));
            // Double-quoted PostgreSQL names keep their case exactly as the portal returns it.
            exportBitrix24(domain, command, new DialectSQL { Text = "text", Int = "integer", Schema = "current_schema()", Open = "\"", Close = "\"" });
        }

        /// <summary>
        /// Выгрузка домена: универсальные списки в четыре таблицы УниверсальныеСписки_, затем
        /// каждая строка struct_Bitrx_Fields_Based (FULL - заменой, CHANGED - по ключу изменений)
        /// </summary>
        void exportBitrix24(string domain, DbCommand command, DialectSQL sql)
        {
            int idx = indexBitrix24(domain);
            // Column 2 is set by tokenBitrix24 once the browser authorization succeeds; the loop
            // polls every second with no time limit, so an unauthorized domain keeps this thread
            // waiting.
            while (dtBTX[idx, 2] == null)
            {
                Thread.Sleep(1000);
            }

            // Универсальные списки
            if (stopBitrix24(idx, domain)) return;
            progressBitrix24(idx, domain, "Выгрузка: универсальные списки");
            // Rows are deleted only for this domain, so other domains exported to the same tables
            // keep their data.
            foreach (string table in new[] { "УниверсальныеСписки_Списки", "УниверсальныеСписки_Поля", "УниверсальныеСписки_Элементы", "УниверсальныеСписки_ЗначенияЭлементов" })
                executeSQL(command, "delete from " + table + " where NAME_ENTITY_GLOB = @p0", domain);
            foreach (string typeIB in new[] { "lists", "bitrix_processes", "lists_socnet" })
            {
                foreach (IDictionary<string, object> list in restBitrix24Pages(idx, domain, "lists.get", "&IBLOCK_TYPE_ID=" + typeIB))
                {
                    if (stopBitrix24(idx, domain)) return;
                    // The portal may send ID as a string, so it is converted for the integer
                    // column and for the follow-up queries.
                    int listId = Convert.ToInt32(list["ID"]);
                    executeSQL(command, "insert into УниверсальныеСписки_Списки (NAME_ENTITY_GLOB, ID, NAME, IBLOCK_TYPE_ID, TIMESTAMP_X, ACTIVE) values (@p0, @p1, @p2, @p3, @p4, @p5)",
                        domain, listId, fieldBitrix24(list, "NAME"), typeIB, fieldBitrix24(list, "TIMESTAMP_X"), fieldBitrix24(list, "ACTIVE"));
                    string query = "&IBLOCK_TYPE_ID=" + typeIB + "&IBLOCK_ID=" + listId;
                    IDictionary<string, object> fields = restBitrix24(idx, domain, "lists.field.get", query);
                    // Field definitions are expected as an object keyed by field; a failed call
                    // (null) or any other shape inserts no fields.
                    if (fields != null && fields["result"] is IDictionary<string, object>)
                    {
                        foreach (IDictionary<string, object> field in ((IDictionary<string, object>)fields["result"]).Values)
                            executeSQL(command, "insert into УниверсальныеСписки_Поля (NAME_ENTITY_GLOB, FIELD_ID, NAME, ID_LISTS, MULTIPLE, TYPE) values (@p0, @p1, @p2, @p3, @p4, @p5)",
                                domain, fieldBitrix24(field, "FIELD_ID"), fieldBitrix24(field, "NAME"), listId, fieldBitrix24(field, "MULTIPLE"), fieldBitrix24(field, "TYPE"));
                    }
                    foreach (IDictionary<string, object> element in restBitrix24Pages(idx, domain, "lists.element.get", query))
                    {
                        executeSQL(command, "insert into УниверсальныеСписки_Элементы (NAME_ENTITY_GLOB, ID, NAME, ID_LISTS) values (@p0, @p1, @p2, @p3)",
                            domain, textBitrix24(element["ID"]), fieldBitrix24(element, "NAME"), listId);
                        // Only PROPERTY_ keys whose value is an object are stored, one row per
                        // inner value with the inner keys dropped; PROPERTY_12 = {"1":"a","2":"b"}
                        // gives two rows with FIELD_ID PROPERTY_12 and VALUE a and b.
                        foreach (KeyValuePair<string, object> property in element.Where(p => p.Key.StartsWith("PROPERTY_") && p.Value is IDictionary<string, object>))
                            foreach (object value in ((IDictionary<string, object>)property.Value).Values)
                                executeSQL(command, "insert into УниверсальныеСписки_ЗначенияЭлементов (NAME_ENTITY_GLOB, ID_LISTS, ELEMENT_ID, FIELD_ID, VALUE) values (@p0, @p1, @p2, @p3, @p4)",
                                    domain, listId, Convert.ToInt32(element["ID"]), property.Key, textBitrix24(value));
                    }
                }
            }
            // Refreshes the displayed tables once the universal lists are written.
            invokeBitrix24(TableDataReceived);

            // Справочники (FULL) и документы (CHANGED), порядок строк struct_Bitrx_Fields_Based
            int lastFull = -1, lastChanged = -1;
            // Records the last FULL row and the last other row, so TableDataReceived_SPR and
            // TableDataReceived_DOC each run once, after the last table of their kind. Columns
            // used: 0 method prefix, 1 table, 2 change keys, 3 mode, 4 key column, 5 key type, 6
            // method suffix.
            for (int i = 0; i < struct_Bitrx_Fields_Based.GetLength(0); i++)
            {
                if (struct_Bitrx_Fields_Based[i, 3] == "FULL") lastFull = i;
                else lastChanged = i;
            }
            for (int i = 0; i < struct_Bitrx_Fields_Based.GetLength(0); i++)
            {
                if (stopBitrix24(idx, domain)) return;
                // A row with column 0 "crm.deal.productrows" and column 6 "get" gives the method
                // "crm.deal.productrows.get".
                string method = struct_Bitrx_Fields_Based[i, 0] + "." + struct_Bitrx_Fields_Based[i, 6];
                string table = sql.Open + struct_Bitrx_Fields_Based[i, 1] + sql.Close;
                string key = struct_Bitrx_Fields_Based[i, 4];
                // Only the first of the comma-separated change keys is used, so "A,B" gives "A".
                string changeKey = struct_Bitrx_Fields_Based[i, 2].Split(',')[0];
                bool full = struct_Bitrx_Fields_Based[i, 3] == "FULL";
                progressBitrix24(idx, domain, "Выгрузка: " + struct_Bitrx_Fields_Based[i, 1]);
                // The table name is compared unquoted in the current schema; if the query fails,
                // scalarSQL returns null, Convert gives 0, and the table is treated as missing.
                bool exists = Convert.ToInt32(scalarSQL(command, "select count(*) from information_schema.tables where table_name = @p0 and table_schema = " + sql.Schema, struct_Bitrx_Fields_Based[i, 1])) > 0;

                List<object> records = new List<object>();
                // The owner is the method prefix without ".productrows", so "crm.deal.productrows"
                // gives owner "crm.deal". Owner ids come from the key column of the owner's table
                // for this domain, so the owner's row must be exported earlier. If that table is
                // absent, columnSQL returns an empty list and no product rows are fetched.
                if (method.EndsWith(".productrows.get"))
                {
                    // Товарные строки по каждому владельцу: сделкам или лидам из базы
                    string owner = struct_Bitrx_Fields_Based[i, 0].Replace(".productrows", "");
                    for (int o = 0; o < struct_Bitrx_Fields_Based.GetLength(0); o++)
                    {
                        if (struct_Bitrx_Fields_Based[o, 0] != owner) continue;
                        foreach (object ownerId in columnSQL(command, "select " + sql.Open + struct_Bitrx_Fields_Based[o, 4] + sql.Close + " from " + sql.Open + struct_Bitrx_Fields_Based[o, 1] + sql.Close + " where " + sql.Open + "NAME_ENTITY_GLOB" + sql.Close + " = @p0", domain))
                        {
                            IDictionary<string, object> rows = restBitrix24(idx, domain, method, "&id=" + ownerId);
                            if (rows != null && rows["result"] is List<object>) records.AddRange((List<object>)rows["result"]);
                        }
                    }
                }
                else if (!full)
                {
                    // Документы: только измененные позже последнего сохраненного
                    object newest = exists ? scalarSQL(command, "select max(" + sql.Open + changeKey + sql.Close + ") from " + table + " where " + sql.Open + "NAME_ENTITY_GLOB" + sql.Close + " = @p0", domain) : null;
                    // An empty table (DBNull) or a missing one gives no filter and a full load; a
                    // newest value X gives "&filter[>KEY]=X" with X URL-escaped.
                    string filter = newest == null || newest is DBNull ? "" : "&filter[>" + changeKey + "]=" + Uri.EscapeDataString(newest.ToString());
                    records = restBitrix24Pages(idx, domain, method, "&order[" + changeKey + "]=ASC" + filter);
                }
                else
                {
                    // FULL rows always fetch every page without a filter.
                    records = restBitrix24Pages(idx, domain, method, "");
                }

                // A table is created only when records arrived. Its columns are every key seen
                // across all records, in first-seen order and without duplicates, minus the key
                // and NAME_ENTITY_GLOB. With no records there is no table, so the next run of a
                // changed-only row loads without a filter again.
                if (!exists && records.Count > 0)
                {
                    // Новая таблица: ключ (колонка 4) типа колонки 5, NAME_ENTITY_GLOB, остальные поля текстом
                    List<string> columns = new List<string>();
                    foreach (IDictionary<string, object> record in records)
                        foreach (string name in record.Keys)
                            if (!name.Equals(key, StringComparison.OrdinalIgnoreCase) && name != "NAME_ENTITY_GLOB" && !columns.Contains(name)) columns.Add(name);
                    executeSQL(command, "create table " + table + " (" + sql.Open + "NAME_ENTITY_GLOB" + sql.Close + " " + sql.Text + ", " + sql.Open + key + sql.Close + " " + (struct_Bitrx_Fields_Based[i, 5] == "integer" ? sql.Int : sql.Text)
                        + string.Concat(columns.Select(c => ", " + sql.Open + c + sql.Close + " " + sql.Text)) + ")");
                }
                // FULL replaces all of the domain's rows, once before the inserts.
                if (full) executeSQL(command, "delete from " + table + " where " + sql.Open + "NAME_ENTITY_GLOB" + sql.Close + " = @p0", domain);
                foreach (IDictionary<string, object> record in records)
                {
                    object keyValue = fieldBitrix24(record, key);
                    // The key is bound as an integer when column 5 is "integer", otherwise as
                    // text, matching the type chosen when the table was created.
                    keyValue = struct_Bitrx_Fields_Based[i, 5] == "integer" ? (object)Convert.ToInt32(keyValue) : textBitrix24(keyValue);
                    // Deleting by key before the insert makes a changed record replace its stored
                    // version instead of duplicating it.
                    if (!full) executeSQL(command, "delete from " + table + " where " + sql.Open + "NAME_ENTITY_GLOB" + sql.Close + " = @p0 and " + sql.Open + key + sql.Close + " = @p1", domain, keyValue);
                    // Parameters keep the column order: @p0 domain, @p1 key, then one per
                    // remaining field. For example, {ID:5, TITLE:"x", OPENED:"Y"} with key ID
                    // inserts NAME_ENTITY_GLOB, ID, TITLE, OPENED from @p0…@p3.
                    List<KeyValuePair<string, object>> values = record.Where(f => !f.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && f.Key != "NAME_ENTITY_GLOB").ToList();
                    List<object> parameters = new List<object> { domain, keyValue };
                    parameters.AddRange(values.Select(f => textBitrix24(f.Value)));
                    executeSQL(command, "insert into " + table + " (" + sql.Open + "NAME_ENTITY_GLOB" + sql.Close + ", " + sql.Open + key + sql.Close + string.Concat(values.Select(f => ", " + sql.Open + f.Key + sql.Close))
                        + ") values (" + string.Join(", ", parameters.Select((p, n) => "@p" + n)) + ")", parameters.ToArray());
                }
                if (i == lastFull) invokeBitrix24(TableDataReceived_SPR);
                if (i == lastChanged) invokeBitrix24(TableDataReceived_DOC);
            }
            // Clearing column 6 removes the "Синхронизация" state that startBitrix24_synhron set.
            dtBTX[idx, 6] = null;
            progressBitrix24(idx, domain, "Синхронизация завершена " + DateTime.Now.ToString());
        }

        /// <summary>
        /// Остановка выгрузки кнопкой button4 (колонка 4 = "true") между шагами
        /// </summary>
        bool stopBitrix24(int idx, string domain)
        {
            // Column 4 holds text, set to "false" when an export starts. Any value other than
            // "true" lets the export continue; on a stop the caller returns at once, and rows
            // already written stay.
            if ((string)dtBTX[idx, 4] != "true") return false;
            dtBTX[idx, 6] = null;
            progressBitrix24(idx, domain, "Синхронизация остановлена");
            invokeBitrix24(TableDataReceived);
            return true;
        }

        /// <summary>
        /// The message goes to status column 9, to Full_log.txt with the domain prefix, and to the
        /// panel if this domain is selected in the tree.
        /// </summary>
        void progressBitrix24(int idx, string domain, string text)
        {
            dtBTX[idx, 9] = text;
            WriteLog(domain + ": " + text, false);
            refreshBitrix24(domain);
        }

        /// <summary>
        /// Поле записи портала без учета регистра имени, null если его нет
        /// </summary>
        object fieldBitrix24(IDictionary<string, object> record, string name)
        {
            // Takes the first key that matches without case sensitivity; a missing field yields
            // null, the default for object.
            return record.Where(f => f.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(f => f.Value).FirstOrDefault();
        }

        /// <summary>
        /// Значение поля текстом: дата в ISO 8601, вложенные объекты и массивы в JSON
        /// </summary>
        object textBitrix24(object value)
        {
            // DateTime must be tested before IFormattable, which it also implements. Numbers use
            // the invariant culture, so 3.5 becomes "3.5" in any locale, and dictionaries and
            // lists become JSON text.
            if (value == null) return null;
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
            if (value is string) return value;
            if (value is IFormattable) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Метод REST портала; null при ошибке (она пишется в журнал)
        /// </summary>
        IDictionary<string, object> restBitrix24(int idx, string domain, string method, string query)
        {
            // Column 10 holds the token expiry that tokenBitrix24 computed from expires_in; once
            // it has passed, the refresh token in column 3 is used before the request.
            if ((DateTime)dtBTX[idx, 10] < DateTime.Now) SleepToken(domain, true);
            HttpWebResponse response;
            try
            {
                // The access token from column 2 goes in the auth parameter; query strings passed
                // in start with '&'.
                response = (HttpWebResponse)WebRequest.Create("https://" + domain + "/rest/" + method + "?auth=" + dtBTX[idx, 2] + query).GetResponse();
            }
            catch (WebException we)
            {
                // An HTTP error status still carries the portal's JSON body, so it is read below;
                // only a request with no response at all is logged here and returns null.
                response = (HttpWebResponse)we.Response;
                if (response == null)
                {
                    WriteLog(method + ": " + we.Message, true);
                    return null;
                }
            }
            string answer;
            using (response)
                answer = new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
            IDictionary<string, object> json = deserializationJsonToDynamic(answer);
            // A portal error is logged with its code and description, and the caller receives
            // null.
            if (json.ContainsKey("error"))
            {
                WriteLog(method + ": " + json["error"] + " " + fieldBitrix24(json, "error_description"), true);
                return null;
            }
            return json;
        }

        /// <summary>
        /// Все страницы списка портала (start, next)
        /// </summary>
        List<object> restBitrix24Pages(int idx, string domain, string method, string query)
        {
            // Paging starts at 0 and follows "next" (for example next 50 makes start=50) until it
            // is absent. A failed call or a non-list result stops the loop and keeps the pages
            // already collected.
            List<object> all = new List<object>();
            int start = 0;
            while (true)
            {
                IDictionary<string, object> answer = restBitrix24(idx, domain, method, query + "&start=" + start);
                if (answer == null || !(answer["result"] is List<object>)) break;
                all.AddRange((List<object>)answer["result"]);
                if (!answer.ContainsKey("next")) break;
                start = Convert.ToInt32(answer["next"]);
            }
            return all;
        }

        DbCommand commandSQL(DbCommand command, string text, object[] values)
        {
            // The command is shared by every statement, so earlier parameters are cleared; values
            // bind in order as @p0, @p1…, and null is sent as DBNull.
            command.CommandText = text;
            command.Parameters.Clear();
            for (int n = 0; n < values.Length; n++)
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + n;
                parameter.Value = values[n] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        /// <summary>
        /// Выполняет запрос; ошибка пишется в журнал с текстом запроса, выгрузка продолжается
        /// </summary>
        void executeSQL(DbCommand command, string text, params object[] values)
        {
            try
            {
                // Errors are logged together with the statement text, and the export carries on
                // with the next statement.
                commandSQL(command, text, values).ExecuteNonQuery();
            }
            catch (Exception err)
            {
                WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
            }
        }

        object scalarSQL(DbCommand command, string text, params object[] values)
        {
            try
            {
                // Returns null on failure, which callers handle as a missing value or as 0.
                return commandSQL(command, text, values).ExecuteScalar();
            }
            catch (Exception err)
            {
                WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
                return null;
            }
        }

        List<object> columnSQL(DbCommand command, string text, params object[] values)
        {
            List<object> column = new List<object>();
            try
            {
                // Only the first column is read; the reader is disposed before the shared command
                // runs again, and after an error the values read so far are still returned.
                using (DbDataReader reader = commandSQL(command, text, values).ExecuteReader())
                    while (reader.Read()) column.Add(reader.GetValue(0));
            }
            catch (Exception err)
            {
                WriteLog(err.Message + Environment.NewLine + command.CommandText, true);
            }
            return column;
        }
    }
}
