/*
 * Imports the rows of a DataTable into a list on the portal through its REST API, and reports each
 * row's outcome in textBox4 and statusBox_Console. LoadImport_Console first finds the dtBTX row
 * for c_DOMAIN. Column 2 of that row supplies the auth token for every request, and column 10
 * holds the expiry time that is checked before the import starts. With v_useCodeElement true, each
 * row's c_ID_UPDATE value is sent as a filter to lists.element.get; every element found is then
 * updated through lists.element.update, and if none is found a new element is created through
 * lists.element.add. Table column i is paired with massField[i] as the field name and
 * listBox3.Items[i] as the column label, so these three must stay in the same order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.Net;
using System.Net.WebSockets;
using BI_data.Properties;
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using System.Security.Cryptography;
using MySql.Data.MySqlClient;
using Npgsql;
using System.Data.OleDb;

namespace BI_data
{
    public partial class Form1 : Form
    {

        /// <summary>
        /// Runs synchronously on the UI thread and takes one portal element from each row of dr.
        /// The table may not have more columns than massField and listBox3 have entries, because
        /// both are indexed by the same column number.
        /// </summary>
        private void LoadImport_Console(DataTable dr)
        {
            // Both consoles are cleared so they show only this run's messages; every later step
            // appends to them with +=.
            statusBox_Console.Text = "";
            textBox4.Text = "";
            // СВЯЗИ доменов с токенами
            string v_currentDomain = c_DOMAIN;
            // Позиция в массиве
            int v_indexDomain = -1;
            // The loop bound is dtBTX.Length divided by maxColumnDtBTX; for example, 60 cells with
            // maxColumnDtBTX of 12 scan rows 0 to 4. The scan stops at the first row that has no
            // domain.
            for (int v_indexBTX = 0; v_indexBTX < dtBTX.Length / maxColumnDtBTX; v_indexBTX++)
            {
                if (dtBTX[v_indexBTX, 0] == null)
                {
                    break;
                }
                // A match does not stop the scan, so if several rows hold the domain, the last one
                // before the first empty row wins. c_DOMAIN must be present, because the token and
                // the expiry are read at v_indexDomain.
                if (dtBTX[v_indexBTX, 0].ToString() == v_currentDomain)
                {
                    v_indexDomain = v_indexBTX;
                }
            }
            // проверка если токен просрочен, ставим на паузу
            if ((DateTime)dtBTX[v_indexDomain, 10] < DateTime.Now) SleepToken(v_currentDomain, true);
            // тип информационного блока-инфоблок
            string v_IBLOCK_TYPE_ID = c_IBLOCK_TYPE_ID;
            // Chooses how rows are sent. True looks each row up by c_ID_UPDATE and then updates or
            // adds it; false adds every row as a new element.
            bool v_useCodeElement = true;
            // проход по всей таблице
            int v_rowIndex;
            if (v_useCodeElement == false)
            {
                for (v_rowIndex = 0; v_rowIndex < dr.Rows.Count; v_rowIndex++)
                {
                    int v_retryLoadData = 0;
                    string v_errorMessage = "";
                    // The element code is made once for the row, so a retried add sends the code
                    // of the earlier try and the portal refuses a second element. Example: a
                    // 36-character GUID minus its 4 hyphens gives 32 hex characters.
                    string v_elementCode = Guid.NewGuid().ToString().Replace("-", "");
                    while (true)
                    {
                        // будем перебирать все значения. формируем адрес запроса
                        string v_request = "https://" + v_currentDomain + "/rest/lists.element.add?auth=" + dtBTX[v_indexDomain, 2] + "&IBLOCK_TYPE_ID=" + v_IBLOCK_TYPE_ID + "&IBLOCK_ID=" + c_IBLOCK_ID + "&ELEMENT_CODE=" + v_elementCode;

                        if (v_retryLoadData > 20)
                        {
                            int v_rowNumber = v_rowIndex + 1;
                            textBox4.Text += "Ошибка выполнения запроса добавления. Пропускается: Строка " + v_rowNumber + Environment.NewLine + v_errorMessage + Environment.NewLine;
                            statusBox_Console.Text += DateTime.Now.ToString() + " -> Ошибка выполнения запроса добавления. Пропускается: Строка " + v_rowNumber + Environment.NewLine + v_errorMessage + Environment.NewLine;
                            break;
                        }

                        for (int v_columnIndex = 0; v_columnIndex < dr.Columns.Count; v_columnIndex++)
                        {
                            if (listBox2.Items.IndexOf(listBox3.Items[v_columnIndex].ToString()) == -1)
                            {
                                v_request += "&fields[" + Uri.EscapeDataString(massField[v_columnIndex]) + "]=" + Uri.EscapeDataString(dr.Rows[v_rowIndex].ItemArray[v_columnIndex].ToString().Trim());
                            }
                        }
                        WebRequest webrequest = WebRequest.Create(v_request);
                        // Получаем ответ от сервера
                        HttpWebResponse v_resp = null;
                        try
                        {
                            // если токен устарел, то здесь получим ошибку 401 и такое может быть что токен устарел во время выполнения цикла
                            v_resp = (HttpWebResponse)webrequest.GetResponse();
                        }
                        catch (WebException err)
                        {
                            // получаем ответ об ошибке
                            v_resp = (HttpWebResponse)err.Response;
                            if (v_resp != null) v_resp.Close();
                            // если токен устарел то получим ошибку 401
                            v_errorMessage = err.Message;

                            // делаем +1 попыток и пытаемся запросить данные заново
                            v_retryLoadData++;
                            // Restarting the loop rebuilds the whole URL with the same element
                            // code.
                            continue;
                        }

                        Stream v_responseStream = v_resp.GetResponseStream();
                        StreamReader v_reader;
                        try
                        {
                            v_reader = new StreamReader(v_responseStream, encodingBitrix24(v_resp));
                        }
                        catch (Exception err)
                        {
                            v_resp.Close();
                            // делаем +1 попыток и пытаемся запросить данные заново
                            v_errorMessage = err.Message;
                            v_retryLoadData++;
                            continue;
                        }

                        string v_response = v_reader.ReadToEnd();
                        v_resp.Close();
                        // Escaped double quotes stay escaped while the other escapes are decoded.
                        // Otherwise decoding would put raw quotes inside JSON strings and break
                        // the parse.
                        v_response = v_response.Replace("\\u0022", "\\\"");
                        // Convert muliple \u0022,1 character on line
                        v_response = System.Text.RegularExpressions.Regex.Replace(v_response, @"\\u([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
                        string v_message = "";
                        // Конвертируем строку в JSON для дальнейшего парсинга
                        dynamic v_dataJson = JsonConvert.DeserializeObject(v_response);
                        // если ответ не равен нуль, то в ответе объект создан
                        if (v_dataJson.result != null)
                        {
                            v_message = v_dataJson.result;
                            // строка добавлена
                            v_message = DateTime.Now.ToString() + " -> Строка " + (v_rowIndex + 1) + ": Добавлен новый элемент";
                            // отображем информацию в консоль
                            textBox4.Text += v_message + Environment.NewLine;
                            statusBox_Console.Text += v_message + Environment.NewLine;
                            Application.DoEvents();
                        }
                        else
                        {
                            v_message = DateTime.Now.ToString() + " -> Строка " + (v_rowIndex + 1) + ": Сервер вернул ошибку при добавлении объекта -> " + v_dataJson.error_description;
                            textBox4.Text += v_message + Environment.NewLine;
                            statusBox_Console.Text += v_message + Environment.NewLine;
                        }

                        break;
                    }
                }
            }
            else
            {
                // проверка по коду
                // формируем список заголовков которые не возможно использовать при проверке через код
                List<string> v_massWrongField = new List<string>();
                // v_massWrongField is massField up to its first null entry. IndexOf on a field
                // name therefore returns the same position as that field's table column, and the
                // lookup relies on this to store each portal value at the index of its own column.
                foreach (string v_str in massField)
                {
                    if (v_str == null)
                    {
                        break;
                    }
                    v_massWrongField.Add(v_str);
                }
                // проверка по кода XML_ID из массива заголовок. предварительно собираем информацию из существующих элементов
                v_rowIndex = 0;
                // v_rowIndex advances in two places: at the skip after a failed lookup, and at the
                // end after the update or add. This way each row is visited once.
                while (v_rowIndex < dr.Rows.Count)
                {
                    // количество элементов в таблице 1000
                    string[,] v_requestElementJson = new string[1000, 2];
                    // такой массив для каждого найденного элемента, в порядке v_ListElementId
                    List<string[,]> v_ListElementJson = new List<string[,]>();
                    // Setting v_success to true does not mean success. It marks a row whose lookup
                    // failed or was refused, so the update and add steps are bypassed and the loop
                    // moves on to the next row. v_goAdd stays true unless the lookup returns at
                    // least one element.
                    bool v_success = false;
                    int v_retryGetData = 0;
                    bool v_goAdd = true;
                    List<string> v_ListElementId = new List<string>();
                    string v_request;
                    while (true)
                    {
                        // The counter starts at 0 and rises once per failed attempt, so the
                        // request is tried 21 times; the 22nd pass finds the counter at 21 and
                        // gives up on the row.
                        if (v_retryGetData > 20)
                        {
                            int v_rowNumber = v_rowIndex + 1;
                            textBox4.Text += "Ошибка выполнения запроса получения объекта. Пропускается: Строка " + v_rowNumber + Environment.NewLine;
                            statusBox_Console.Text += DateTime.Now.ToString() + " -> Ошибка выполнения запроса получения объекта. Пропускается: Строка " + v_rowNumber + Environment.NewLine;
                            v_success = true;
                            break;
                        }
                        // c_ID_UPDATE must be one of the header names, because its position is
                        // used as the column index for the filter value. The cell is trimmed and
                        // URL-escaped, so a cell holding " 42 " is sent as 42.
                        int v_indexIdUpdate = v_massWrongField.IndexOf(c_ID_UPDATE);

                        v_request = "https://" + v_currentDomain + "/rest/lists.element.get?auth=" + dtBTX[v_indexDomain, 2] + "&IBLOCK_TYPE_ID=" + v_IBLOCK_TYPE_ID + "&IBLOCK_ID=" + c_IBLOCK_ID + "&FILTER[" + c_ID_UPDATE + "]=" + Uri.EscapeDataString(dr.Rows[v_rowIndex].ItemArray[v_indexIdUpdate].ToString().Trim());

                        WebRequest webrequest = WebRequest.Create(v_request);
                        HttpWebResponse v_resp = null;
                        try
                        {
                            v_resp = (HttpWebResponse)webrequest.GetResponse();
                        }
                        catch (WebException err)
                        {
                            // Unlike in the update and add loops, an HTTP error response is kept
                            // open here and its body is read and parsed below. A portal error that
                            // carries a JSON body therefore reaches the error_description branch
                            // and skips the row instead of being retried.
                            v_resp = (HttpWebResponse)err.Response;
                        }
                        // нет ответа (сеть): делаем +1 попыток и пытаемся запросить данные заново
                        if (v_resp == null)
                        {
                            // A null response means nothing came back at all, such as a failed
                            // connection. Only this case, an unreadable stream, or a non-JSON body
                            // counts as a failed attempt in the lookup.
                            v_retryGetData++;
                            continue;
                        }

                        Stream v_responseStream = v_resp.GetResponseStream();
                        StreamReader v_reader;
                        try
                        {
                            v_reader = new StreamReader(v_responseStream, encodingBitrix24(v_resp));
                        }
                        catch (Exception)
                        {
                            v_resp.Close();
                            // делаем +1 попыток и пытаемся запросить данные заново
                            v_retryGetData++;
                            continue;
                        }

                        string v_response = v_reader.ReadToEnd();
                        v_resp.Close();
                        v_response = v_response.Replace("\\u0022", "\\\"");
                        // Convert muliple \u0022,1 character on line
                        v_response = System.Text.RegularExpressions.Regex.Replace(v_response, @"\\u([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
                        // Конвертируем строку в JSON для дальнейшего парсинга
                        dynamic v_dataJson;
                        try
                        {
                            // This is the only parse in the method wrapped in a try. A body that
                            // is not JSON, such as an HTML error page, counts as a failed attempt
                            // and is requested again.
                            v_dataJson = JsonConvert.DeserializeObject(v_response);
                        }
                        catch (JsonException)
                        {
                            // ответ не JSON (страница ошибки): делаем +1 попыток
                            v_retryGetData++;
                            continue;
                        }
                        // если ответ не равен нуль, то запрос выполнен
                        if (v_dataJson.result != null)
                        {
                            // если элемент найден то будем обновлять его поля
                            if (v_dataJson.result.Count > 0)
                            {
                                // если в JSON ответе содержится больше одного экземпляра (отобрались одинаковые данные по разным элементам, то будем обновлять поля у всех элементов)
                                foreach (var valueDataResult in v_dataJson.result)
                                {
                                    // будем перебирать поля на совпадения по массиву в котором содержаться значений
                                    int v_indexRequestElementJson = 0;
                                    // Each found element adds its ID to v_ListElementId and a
                                    // fresh 1000-slot array to v_ListElementJson at the same
                                    // position. The two lists stay parallel, so the update step
                                    // can pair them. Example: matches with IDs 15 and 27 give [15,
                                    // 27] and [array for 15, array for 27].
                                    v_ListElementId.Add(valueDataResult.ID.ToString());
                                    v_requestElementJson = new string[1000, 2];
                                    v_ListElementJson.Add(v_requestElementJson);
                                    // Walks the element's JSON properties. A property whose name
                                    // is not a header in v_massWrongField is ignored; any other
                                    // property is stored at its header's position.
                                    foreach (var valueData in valueDataResult)
                                    {
                                        v_indexRequestElementJson = v_massWrongField.IndexOf(valueData.Name);
                                        if (v_indexRequestElementJson == -1)
                                        {
                                            continue;
                                        }
                                        v_requestElementJson[v_indexRequestElementJson, 0] = valueData.Name;
                                        // Names that contain PROPERTY_ are treated as nested
                                        // collections and read one level deeper; all other fields
                                        // are stored directly from their value.
                                        if ((valueData.Name).ToString().Contains("PROPERTY_") == true)
                                        {
                                            // parse field values
                                            foreach (var valueDataPROPERTY in valueData)
                                            {
                                                // When a property holds several values, each one
                                                // overwrites column 1 of the slot, so only the last
                                                // non-empty value is kept. Empty values are skipped
                                                // and leave the slot as it was, which is null if
                                                // nothing came before.
                                                foreach (var valueDataPROPERTY_1 in valueDataPROPERTY)
                                                {
                                                    string v_valueProperty = (valueDataPROPERTY_1.Value).ToString();
                                                    if (v_valueProperty == "")
                                                    {
                                                        v_valueProperty = "NULL";
                                                        continue;
                                                    }
                                                    // A value whose text contains a brace is treated as
                                                    // an object rather than a plain value. From such an
                                                    // object only the member named TEXT is stored, and
                                                    // its other members are ignored.
                                                    if (v_valueProperty.Contains("{") == true)
                                                    {
                                                        foreach (var valueDataPROPERTY_1_type in valueDataPROPERTY_1)
                                                        {
                                                            foreach (var valueDataPROPERTY_1_type_const in valueDataPROPERTY_1_type)
                                                            {
                                                                // If no member is named TEXT, nothing is stored for
                                                                // this value and the slot keeps any earlier value.
                                                                if (valueDataPROPERTY_1_type_const.Name == "TEXT")
                                                                {
                                                                    string v_valueText = (valueDataPROPERTY_1_type_const.Value).ToString();
                                                                    if (v_valueText == "")
                                                                    {
                                                                        v_valueText = "NULL";
                                                                        continue;
                                                                    }
                                                                    v_requestElementJson[v_indexRequestElementJson, 1] = v_valueText;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Plain property values are stored as their string
                                                        // form; for example, a number 5 becomes "5".
                                                        v_requestElementJson[v_indexRequestElementJson, 1] = v_valueProperty;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Empty field values are skipped, so the slot stays
                                            // null. If the column is one kept from the portal, the
                                            // update later sends an empty string for it through
                                            // the ?? "" fallback.
                                            string v_valueField = (valueData.Value).ToString();
                                            if (v_valueField == "")
                                            {
                                                v_valueField = "NULL";
                                                continue;
                                            }
                                            v_requestElementJson[v_indexRequestElementJson, 1] = v_valueField;
                                        }
                                    }
                                }
                                // Marks the row for update instead of add; the break below then
                                // leaves the lookup loop with all matching elements collected.
                                v_goAdd = false;
                            }
                            else
                            {
                                // если запрос выдал пустой массив значит элемент не найден и его добавляем
                                // запрос на добавление объекта
                                break;
                            }
                            // Reached only after the found elements are collected. An empty result
                            // has already left through the break above with v_goAdd still true, so
                            // that row is added instead.
                            break;
                        }
                        else
                        {
                            // A response without result is read as a refusal from the portal. Its
                            // error_description is logged and the row is skipped without another
                            // attempt.
                            string v_message = DateTime.Now.ToString() + " -> Строка " + (v_rowIndex + 1) + ": Сервер вернул ошибку при получении объекта -> " + v_dataJson.error_description;
                            textBox4.Text += v_message + Environment.NewLine;
                            statusBox_Console.Text += v_message + Environment.NewLine;
                            v_success = true;
                            break;
                        }
                    }

                    // Rows whose lookup failed or was refused move on from here, so neither an
                    // update nor an add is attempted for them.
                    if (v_success == true)
                    {
                        v_rowIndex++;
                        continue;
                    }
                    // если запрос верен
                    int v_retryUpdate = 0;
                    int v_retryAdd = 0;
                    // One lookup can match several elements with the same c_ID_UPDATE value, and
                    // each of them is updated with the same row data, one request per element.
                    if (v_goAdd == false)
                    {
                        foreach (string v_elementId in v_ListElementId)
                        {
                            // у каждого элемента свои попытки и свои значения
                            v_retryUpdate = 0;
                            // IndexOf returns the first position of this ID, which is this
                            // element's own array as long as the lookup returned each ID once.
                            v_requestElementJson = v_ListElementJson[v_ListElementId.IndexOf(v_elementId)];
                            // строим запрос
                            v_request = "https://" + v_currentDomain + "/rest/lists.element.update?auth=" + dtBTX[v_indexDomain, 2] + "&IBLOCK_TYPE_ID=" + v_IBLOCK_TYPE_ID + "&IBLOCK_ID=" + c_IBLOCK_ID + "&ELEMENT_ID=" + v_elementId;
                            // Columns whose listBox3 label is not in listBox2 send the row's
                            // trimmed cell. Columns whose label is in listBox2 resend the value
                            // read from the portal, so those fields keep their current content.
                            // Example: with "Status" in listBox2, the Status column sends the
                            // stored portal value, not the cell.
                            for (int v_columnIndex = 0; v_columnIndex < dr.Columns.Count; v_columnIndex++)
                            {
                                if (listBox2.Items.IndexOf(listBox3.Items[v_columnIndex].ToString()) == -1)
                                {
                                    v_request += "&fields[" + Uri.EscapeDataString(massField[v_columnIndex]) + "]=" + Uri.EscapeDataString(dr.Rows[v_rowIndex].ItemArray[v_columnIndex].ToString().Trim());
                                    continue;
                                }
                                // A kept column with no stored value sends an empty string. That
                                // happens when the portal value was empty, the field was absent,
                                // or it was an object without TEXT.
                                v_request += "&fields[" + Uri.EscapeDataString(massField[v_columnIndex]) + "]=" + Uri.EscapeDataString(v_requestElementJson[v_columnIndex, 1] ?? "");
                            }

                            // The URL is built once before this loop, so every attempt sends
                            // identical fields to the same ELEMENT_ID.
                            while (true)
                            {
                                // As in the lookup, an element gets 21 attempts. After that it is
                                // logged as skipped, and the loop moves on to the next matched
                                // element.
                                if (v_retryUpdate > 20)
                                {
                                    int v_rowNumber = v_rowIndex + 1;
                                    textBox4.Text += "Ошибка выполнения запроса обновления. Пропускается: Строка " + v_rowNumber + Environment.NewLine;
                                    statusBox_Console.Text += DateTime.Now.ToString() + " -> Ошибка выполнения запроса обновления. Пропускается: Строка " + v_rowNumber + Environment.NewLine;
                                    v_success = true;
                                    break;
                                }

                                WebRequest webrequest = WebRequest.Create(v_request);
                                HttpWebResponse v_resp = null;
                                try
                                {
                                    v_resp = (HttpWebResponse)webrequest.GetResponse();
                                }
                                catch (WebException err)
                                {
                                    // Any HTTP error, including a portal refusal sent with an
                                    // error status, is closed and retried here rather than parsed.
                                    // Such a request is sent 21 times before the skip message
                                    // appears.
                                    v_resp = (HttpWebResponse)err.Response;
                                    if (v_resp != null) v_resp.Close();
                                    // делаем +1 попыток и пытаемся запросить данные заново
                                    v_retryUpdate++;
                                    continue;
                                }

                                Stream v_responseStream = v_resp.GetResponseStream();
                                StreamReader v_reader;
                                try
                                {
                                    // encodingBitrix24 picks the reader's encoding from the
                                    // response. If that throws, the response is closed and the
                                    // attempt counts as failed.
                                    v_reader = new StreamReader(v_responseStream, encodingBitrix24(v_resp));
                                }
                                catch (Exception)
                                {
                                    v_resp.Close();
                                    // делаем +1 попыток и пытаемся запросить данные заново
                                    v_retryUpdate++;
                                    continue;
                                }

                                string v_response = v_reader.ReadToEnd();
                                v_resp.Close();
                                v_response = v_response.Replace("\\u0022", "\\\"");
                                // Convert muliple \u0022,1 character on line
                                v_response = System.Text.RegularExpressions.Regex.Replace(v_response, @"\\u([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
                                // The parse below has no try, so a body that is not JSON raises an
                                // exception that leaves LoadImport_Console.
                                string v_message = "";
                                // Конвертируем строку в JSON для дальнейшего парсинга
                                dynamic v_dataJson = JsonConvert.DeserializeObject(v_response);
                                // если ответ не равен нуль, то объект обновлен
                                if (v_dataJson.result != null)
                                {
                                    v_message = v_dataJson.result;
                                    v_message = DateTime.Now.ToString() + " -> Строка " + (v_rowIndex + 1) + ": Обновлен элемент (" + v_elementId + ")";
                                    textBox4.Text += v_message + Environment.NewLine;
                                    statusBox_Console.Text += v_message + Environment.NewLine;
                                    // DoEvents lets the form repaint both text boxes during the
                                    // long import. It runs only after a successful update, not
                                    // after an error message.
                                    Application.DoEvents();
                                }
                                else
                                {
                                    v_message = DateTime.Now.ToString() + " -> Строка " + (v_rowIndex + 1) + ": Сервер вернул ошибку при обновлении объекта -> " + v_dataJson.error_description;
                                    textBox4.Text += v_message + Environment.NewLine;
                                    statusBox_Console.Text += v_message + Environment.NewLine;
                                }
                                // The loop ends after one parsed response, whatever the outcome;
                                // only transport and stream failures lead to another attempt.
                                break;
                            }
                        }
                    }
                    else
                    {
                        // добавление элемента
                        string v_elementCode = Guid.NewGuid().ToString().Replace("-", "");
                        // будем перебирать все значения. формируем адрес запроса
                        v_request = "https://" + v_currentDomain + "/rest/lists.element.add?auth=" + dtBTX[v_indexDomain, 2] + "&IBLOCK_TYPE_ID=" + v_IBLOCK_TYPE_ID + "&IBLOCK_ID=" + c_IBLOCK_ID + "&ELEMENT_CODE=" + v_elementCode;

                        // The add sends only the columns whose listBox3 label is not in listBox2.
                        // The others are left out, because a new element has no stored value to
                        // resend.
                        for (int v_columnIndex = 0; v_columnIndex < dr.Columns.Count; v_columnIndex++)
                        {
                            if (listBox2.Items.IndexOf(listBox3.Items[v_columnIndex].ToString()) == -1)
                            {
                                v_request += "&fields[" + Uri.EscapeDataString(massField[v_columnIndex]) + "]=" + Uri.EscapeDataString(dr.Rows[v_rowIndex].ItemArray[v_columnIndex].ToString().Trim());
                            }
                        }
                        // The URL and its GUID code are built once before this loop, so every
                        // attempt of this add sends the same ELEMENT_CODE and the same fields.
                        while (true)
                        {
                            // v_retryAdd serves as the retry counter for the add. It allows the same
                            // 21 attempts as the other request loops.
                            if (v_retryAdd > 20)
                            {
                                int v_rowNumber = v_rowIndex + 1;
                                textBox4.Text += "Ошибка выполнения запроса добавления. Пропускается: Строка " + v_rowNumber + Environment.NewLine;
                                statusBox_Console.Text += DateTime.Now.ToString() + " -> Ошибка выполнения запроса добавления. Пропускается: Строка " + v_rowNumber + Environment.NewLine;
                                break;
                            }

                            WebRequest webrequest = WebRequest.Create(v_request);
                            // Получаем ответ от сервера
                            HttpWebResponse v_resp = null;
                            try
                            {
                                // если токен устарел, то здесь получим ошибку 401 и такое может быть что токен устарел во время выполнения цикла
                                v_resp = (HttpWebResponse)webrequest.GetResponse();
                            }
                            catch (WebException err)
                            {
                                // получаем ответ об ошибке
                                v_resp = (HttpWebResponse)err.Response;
                                // As in the update, HTTP error responses are closed and retried
                                // here instead of being parsed for error_description.
                                if (v_resp != null) v_resp.Close();
                                // если токен устарел то получим ошибку 401
                                // делаем +1 попыток и пытаемся запросить данные заново
                                v_retryAdd++;
                                continue;
                            }

                            Stream v_responseStream = v_resp.GetResponseStream();
                            StreamReader v_reader;
                            try
                            {
                                v_reader = new StreamReader(v_responseStream, encodingBitrix24(v_resp));
                            }
                            catch (Exception)
                            {
                                v_resp.Close();
                                // делаем +1 попыток и пытаемся запросить данные заново
                                v_retryAdd++;
                                continue;
                            }

                            string v_response = v_reader.ReadToEnd();
                            v_resp.Close();
                            v_response = v_response.Replace("\\u0022", "\\\"");
                            // Convert muliple \u0022,1 character on line
                            v_response = System.Text.RegularExpressions.Regex.Replace(v_response, @"\\u([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
                            // Конвертируем строку в JSON для дальнейшего парсинга
                            dynamic v_dataJson = JsonConvert.DeserializeObject(v_response);
                            // если ответ не равен нуль, то в ответе объект создан
                            string v_message = "";
                            if (v_dataJson.result != null)
                            {
                                v_message = v_dataJson.result;
                                // строка добавлена
                                v_message = DateTime.Now.ToString() + " -> Строка " + (v_rowIndex + 1) + ": Добавлен новый элемент";
                                // отображем информацию в консоль
                                textBox4.Text += v_message + Environment.NewLine;
                                statusBox_Console.Text += v_message + Environment.NewLine;
                                // Like the update, the form is refreshed only after a success;
                                // refusals are appended to the consoles without a repaint.
                                Application.DoEvents();
                            }
                            else
                            {
                                v_message = DateTime.Now.ToString() + " -> Строка " + (v_rowIndex + 1) + ": Сервер вернул ошибку при добавлении объекта -> " + v_dataJson.error_description;
                                textBox4.Text += v_message + Environment.NewLine;
                                statusBox_Console.Text += v_message + Environment.NewLine;
                            }
                            // One parsed response ends the add, whether the portal created the
                            // element or refused it.
                            break;
                        }
                    }
                    // Reached after the update or add, including one given up after 21 attempts,
                    // so the import always moves on to the next row.
                    v_rowIndex++;
                }
            }
        }
    }
}
