/*
 * Pushes the rows of dataGridView2 into a list on a Bitrix24 portal through the REST methods
 * lists.element.add, lists.element.get and lists.element.update. Each call is a plain WebRequest
 * with its parameters in the query string. The portal is the selected node of treeView1, and its
 * row in dtBTX supplies the auth value and a time; once that time has passed, SleepToken is called
 * before any request. In add mode every grid row becomes a new element; otherwise each row is
 * looked up by the key column chosen in comboBox5, every element found is updated, and a new
 * element is added when none is found. Grid columns, massField entries and the per-element value
 * buffers share one index, and each request gets up to 21 failed attempts before it is given up,
 * with outcomes appended to textBox4.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml.Serialization;
using System.Data.Common;
using System.Data.OleDb;
using Npgsql;
using MySql.Data.MySqlClient;
using System.Data.Sql;
using System.Text.RegularExpressions;
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;

namespace BI_data
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Runs on the UI thread and blocks it for every request and for the half-second pauses
        /// between update retries, so the log and the closing message appear only as the loop
        /// allows.
        /// </summary>
        private void button14_Click(object sender, EventArgs e)
        {
            // Clears the log so that it shows only the lines of this run.
            textBox4.Text = "";

            string Domen = treeView1.SelectedNode.Text;

            // Index of the dtBTX row for the selected portal, set by the scan below.
            int znDomen = -1;

            // Length of a two-dimensional array counts all of its cells, so it is divided by
            // maxColumnDtBTX to bound the row index. The scan stops at the first row with a null
            // name and does not stop on a match, so when names repeat, the last matching row wins.
            for (int i = 0; i < dtBTX.Length / maxColumnDtBTX; i++)
            {
                if (dtBTX[i, 0] == null)
                {
                    break;
                }
                if (dtBTX[i, 0].ToString() == treeView1.SelectedNode.Text)
                {
                    znDomen = i;
                }
            }

            // Column 10 is cast to DateTime and compared with the local time. Column 2, the auth
            // value, is read again into every URL below, so anything this call leaves in that
            // column is used.
            if ((DateTime)dtBTX[znDomen, 10] < DateTime.Now) SleepToken(treeView1.SelectedNode.Text, true);

            string sposobiby = "";

            // Maps the combo box position to IBLOCK_TYPE_ID. For example, index 2 gives
            // bitrix_processes, and index 0 or an empty selection of -1 leaves the string empty.
            if (comboBox3.SelectedIndex == 1) sposobiby = "lists";
            if (comboBox3.SelectedIndex == 2) sposobiby = "bitrix_processes";
            if (comboBox3.SelectedIndex == 3) sposobiby = "lists_socnet";

            // An unmapped list type ends the handler before any request and without the closing
            // message box, after the log has already been cleared.
            if (sposobiby == "")
            {
                return;
            }

            // radioButton3 selects add-only mode: rows are never looked up, so running it twice
            // adds every row twice.
            if (radioButton3.Checked)
            {
                for (int i = 0; i < dataGridView2.RowCount; i++)
                {
                    // colSuc counts failed attempts for this row; errSuc keeps the last error
                    // message for the skip line.
                    int colSuc = 0;
                    string errSuc = "";

                    // A 32-character hex code, a GUID without dashes, is made once for the row.
                    // Every attempt sends the same ELEMENT_CODE, so the portal refuses a retry
                    // of an add it already made.
                    string elementCode = Guid.NewGuid().ToString().Replace("-", "");
                    do
                    {
                        // IBLOCK_ID comes from mass at the comboBox4 position. The URL is rebuilt
                        // on every attempt, with the same content each time, because the row
                        // values and elementCode do not change.
                        string url = "https://" + Domen + "/rest/lists.element.add?auth=" + dtBTX[znDomen, 2] + "&IBLOCK_TYPE_ID=" + sposobiby + "&IBLOCK_ID=" + mass[comboBox4.SelectedIndex] + "&ELEMENT_CODE=" + elementCode;
                        for (int j = 0; j < dataGridView2.ColumnCount; j++)
                        {
                            // A column is sent only when its caption in listBox3, taken by column
                            // position, is not listed in listBox2. For example, with captions A,
                            // B, C and B in listBox2, only fields for A and C are added.
                            if (listBox2.Items.IndexOf(listBox3.Items[j].ToString()) == -1)
                            {
                                // Each value is trimmed and percent-encoded, while the field name
                                // from massField[j] goes into the fields[...] key as it stands.
                                url = url + "&fields[" + massField[j] + "]=" + Uri.EscapeDataString(dataGridView2.Rows[i].Cells[j].Value.ToString().Trim());
                            }
                        }

                        // The test runs before each attempt, so attempts are made while colSuc is
                        // 0 through 20, 21 in all, and the 22nd pass logs the skip with the last
                        // error.
                        if (colSuc > 20)
                        {
                            textBox4.Text = textBox4.Text + "Ошибка выполнения запроса добавления. Пропускается: Строка " + (i + 1) + Environment.NewLine + errSuc + Environment.NewLine;
                            break;
                        }

                        // No pause separates attempts in this loop; a failure is retried at once.
                        WebRequest request = WebRequest.Create(url);
                        HttpWebResponse response = null;
                        try
                        {
                            response = (HttpWebResponse)request.GetResponse();
                        }
                        catch (WebException ex)
                        {
                            // A response attached to the exception, such as one for an HTTP error
                            // status, is only closed here; its body is not read, unlike in the
                            // lookup step below.
                            response = (HttpWebResponse)ex.Response;
                            if (response != null) response.Close();
                            errSuc = ex.Message;
                            colSuc++;
                            continue;
                        }

                        Stream dataStream = response.GetResponseStream();
                        StreamReader reader;
                        try
                        {
                            // GetEncoding throws when the response's CharacterSet is unknown.
                            // That counts as a failed attempt, and the request is sent again.
                            reader = new StreamReader(dataStream, encodingBitrix24(response));
                        }
                        catch (Exception ex)
                        {
                            response.Close();
                            errSuc = ex.Message;
                            colSuc++;
                            continue;
                        }

                        // Once a body can be read, the loop always ends after one parse, whether
                        // the server reported a result or an error.
                        string responseFromServer = reader.ReadToEnd();
                        // The response is closed only after the whole body has been read into the
                        // string.
                        response.Close();
                        responseFromServer = responseFromServer.Replace(@"\u0022", @"\""");
                        responseFromServer = Regex.Replace(responseFromServer,
                        @"\\u([0-9A-Fa-f]{4})",
                        m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());

                        string otv = "";

                        // The parsed body is a dynamic object: result holds the payload on
                        // success, and error_description holds the message otherwise.
                        dynamic result = JsonConvert.DeserializeObject(responseFromServer);

                        // Any non-null result counts as an added element; the payload itself is
                        // not shown in the log.
                        if (result.result != null)
                        {
                            otv = result.result;
                            otv = "Строка " + (i + 1) + ": Добавлен новый элемент";
                            textBox4.Text = textBox4.Text + otv + Environment.NewLine;
                        }
                        else
                        {
                            // A server error is logged and not retried, because the loop breaks
                            // below in both cases.
                            otv = "Строка " + (i + 1) + ": Сервер вернул ошибку при добавлении объекта -> " + result.error_description;
                            textBox4.Text = textBox4.Text + otv + Environment.NewLine;
                        }

                        break;

                    } while (true);
                }
            }
            else
            {
                // massField is cut at its first null entry, so IndexOf on a returned field name
                // gives the grid column index for that field, or -1 for fields the grid does not
                // have.
                List<string> myMassField = new List<string>();
                foreach (var i2 in massField)
                {
                    if (i2 == null)
                    {
                        break;
                    }
                    myMassField.Add(i2);
                }

                // Each row takes two steps: a lookup by the key column, then either an update of
                // every found element or one add.
                for (int i = 0; i < dataGridView2.RowCount; i++)
                {
                    // This holds one row per grid column, indexed like myMassField: [k,0] is the
                    // field name and [k,1] is the current value read from the server. It is
                    // rebuilt for every found element.
                    string[,] massElementsSch = new string[1000, 2];
                    // One such buffer for each found element, in the order of idObn
                    List<string[,]> massElementsIds = new List<string[,]>();
                    // Fail counts failed lookup attempts. add stays true unless the lookup returns
                    // elements, and idObn collects their IDs in the order they arrive.
                    int Fail = 0;
                    bool add = true;
                    List<string> idObn = new List<string>();

                    // Success set to true marks the row as finished by a skip or a server error,
                    // so neither an update nor an add follows.
                    bool Success = false;

                    do
                    {
                        // As in the add loop, this allows 21 attempts, then logs the skip and ends
                        // the row.
                        if (Fail > 20)
                        {
                            textBox4.Text = textBox4.Text + "Ошибка выполнения запроса получения объекта. Пропускается: Строка " + (i + 1) + Environment.NewLine;
                            Success = true;
                            break;
                        }

                        // One comboBox5 index picks both the filter field name and the grid cell.
                        // For example, index 1 filters on massField[1] with the trimmed value of
                        // column 1 in this row.
                        string url = "https://" + Domen + "/rest/lists.element.get?auth=" + dtBTX[znDomen, 2] + "&IBLOCK_TYPE_ID=" + sposobiby + "&IBLOCK_ID=" + mass[comboBox4.SelectedIndex] + "&FILTER[" + massField[comboBox5.SelectedIndex] + "]=" + Uri.EscapeDataString(dataGridView2.Rows[i].Cells[comboBox5.SelectedIndex].Value.ToString().Trim());
                        WebRequest request = WebRequest.Create(url);
                        HttpWebResponse response = null;
                        try
                        {
                            response = (HttpWebResponse)request.GetResponse();
                        }
                        catch (WebException ex)
                        {
                            // An HTTP error status still returns a response whose body is read and
                            // parsed below. A missing response or a body that is not JSON counts
                            // toward Fail.
                            response = (HttpWebResponse)ex.Response;
                        }
                        // No response at all, such as a timeout or a name that does not resolve,
                        // is retried at once without a pause.
                        if (response == null)
                        {
                            Fail++;
                            continue;
                        }
                        Stream dataStream = response.GetResponseStream();
                        StreamReader reader;
                        try
                        {
                            reader = new StreamReader(dataStream, encodingBitrix24(response));
                        }
                        catch (Exception ex)
                        {
                            // A charset that cannot be mapped to an encoding closes the response
                            // and counts as a failure.
                            response.Close();
                            Fail++;
                            continue;
                        }

                        string responseFromServer = reader.ReadToEnd();
                        response.Close();
                        // The same two-step unescaping as in add mode, so quotes inside values
                        // survive decoding.
                        responseFromServer = responseFromServer.Replace(@"\u0022", @"\""");
                        responseFromServer = Regex.Replace(responseFromServer,
                        @"\\u([0-9A-Fa-f]{4})",
                        m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());

                        string otv = "";

                        dynamic result;
                        // An error page that is not JSON counts as a failed attempt
                        try
                        {
                            result = JsonConvert.DeserializeObject(responseFromServer);
                        }
                        catch (JsonException)
                        {
                            Fail++;
                            continue;
                        }

                        if (result.result != null)
                        {
                            // Count on the result array decides the path: more than zero means
                            // elements matched; zero falls through to the break below with add
                            // still true, so the row is added.
                            if (result.result.Count > 0)
                            {
                                foreach (var j1 in result.result)
                                {
                                    int znIndex = 0;
                                    // Every matching element's ID is kept, with its own buffer of
                                    // the values it holds.
                                    idObn.Add(j1.ID.ToString());
                                    // A fresh buffer for each element keeps values of one element
                                    // from showing through in another.
                                    massElementsSch = new string[1000, 2];
                                    massElementsIds.Add(massElementsSch);
                                    // Each property of the element is visited by name; only names
                                    // that are in myMassField are kept.
                                    foreach (var j in j1)
                                    {
                                        znIndex = myMassField.IndexOf(j.Name);//Нашли имя текущего столбца в событии
                                        if (znIndex == -1)
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            // Column 0 of the buffer records the field name, but
                                            // only column 1, the value, is read later when the
                                            // update URL is built.
                                            massElementsSch[znIndex, 0] = j.Name;

                                            // PROPERTY_ fields arrive as nested objects keyed by
                                            // value id. A value that itself contains braces is
                                            // searched for its TEXT entry. When several values
                                            // exist, the last one read overwrites the slot.
                                            if (j.Name.ToString().Contains("PROPERTY_"))
                                            {
                                                // i2 is the property's value object, and i3 runs
                                                // over its entries, one per stored value.
                                                foreach (var i2 in j)//Если пришли свойства
                                                {
                                                    foreach (var i3 in i2)
                                                    {
                                                        string valueProperty = i3.Value.ToString();
                                                        if (valueProperty == "")
                                                        {
                                                            // An empty value only changes the local string, so
                                                            // the slot in massElementsSch stays null. It is
                                                            // later sent as an empty field value.
                                                            valueProperty = "NULL";
                                                        }
                                                        else
                                                        {
                                                            // A brace in the text means the value is itself an
                                                            // object, which is searched for TEXT instead of
                                                            // being stored as is.
                                                            if (valueProperty.Contains("{"))
                                                            {
                                                                foreach (var i4 in i3)
                                                                {
                                                                    foreach (var i5 in i4)
                                                                    {
                                                                        //Если пришло значение типа List
                                                                        if (i5.Name == "TEXT")
                                                                        {
                                                                            string valueText = i5.Value.ToString();
                                                                            if (valueText == "")
                                                                            {
                                                                                valueText = "NULL";
                                                                            }
                                                                            else
                                                                            {
                                                                                massElementsSch[znIndex, 1] = valueText;
                                                                            }
                                                                        }
                                                                    }
                                                                }

                                                            }
                                                            else
                                                            {
                                                                // A scalar property value is stored as its text
                                                                // form.
                                                                massElementsSch[znIndex, 1] = valueProperty;
                                                            }
                                                        }

                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Ordinary fields are stored as their text form, and
                                                // an empty text leaves the slot null.
                                                string valueField = j.Value.ToString();
                                                if (valueField == "")
                                                {
                                                    valueField = "NULL";
                                                }
                                                else
                                                {
                                                    massElementsSch[znIndex, 1] = valueField;
                                                }
                                            }
                                        }
                                    }
                                }

                                // Elements were found, so the row takes the update path instead of
                                // the add.
                                add = false;
                                break;
                            }

                            // A successful lookup with no match also ends the loop, leaving add
                            // true.
                            break;
                        }
                        else
                        {
                            // A lookup error from the server is logged, and the row is neither
                            // updated nor added.
                            otv = "Строка " + (i + 1) + ": Сервер вернул ошибку при получении объекта -> " + result.error_description;
                            textBox4.Text = textBox4.Text + otv + Environment.NewLine;
                            Success = true;
                            break;
                        }
                    } while (true);

                    // Reached only after a successful lookup, whether or not it matched anything.
                    if (!Success)
                    {
                        //Если нахождения события в битриксе не произошло, все равно помечаем, что событие нужно добавить
                        int retryUpdate = 0;
                        int fails = 0;
                        string otv = "";

                        if (add == false)
                        {
                            // Each ID gets its own budget of 21 failed attempts and the values
                            // read for that element.
                            foreach (string elementId in idObn)
                            {
                                retryUpdate = 0;
                                // The buffer is taken from the position of the ID in idObn, which
                                // matches the order of massElementsIds.
                                massElementsSch = massElementsIds[idObn.IndexOf(elementId)];
                                string url = "https://" + Domen + "/rest/lists.element.update?auth=" + dtBTX[znDomen, 2] + "&IBLOCK_TYPE_ID=" + sposobiby + "&IBLOCK_ID=" + mass[comboBox4.SelectedIndex] + "&ELEMENT_ID=" + elementId;

                                // Columns not listed in listBox2 send the grid value; listed
                                // columns send the value just read from this element, or an empty
                                // string when none was read. For example, with columns A and B, B
                                // listed and the element holding B=x, the URL carries
                                // fields[A]=grid value and fields[B]=x.
                                for (int j = 0; j < dataGridView2.ColumnCount; j++)
                                {
                                    if (listBox2.Items.IndexOf(listBox3.Items[j].ToString()) == -1)
                                    {
                                        url = url + "&fields[" + massField[j] + "]=" + Uri.EscapeDataString(dataGridView2.Rows[i].Cells[j].Value.ToString().Trim());
                                        continue;
                                    }
                                    url = url + "&fields[" + massField[j] + "]=" + Uri.EscapeDataString(massElementsSch[j, 1] ?? "");
                                }

                                do
                                {
                                    // After 21 failed attempts this element is logged as skipped,
                                    // and the loop moves on to the next ID of the same row.
                                    if (retryUpdate > 20)
                                    {
                                        textBox4.Text = textBox4.Text + "Ошибка выполнения запроса обновления. Пропускается: Строка " + (i + 1) + "(" + otv + ")" + Environment.NewLine;
                                        Success = true;
                                        break;
                                    }

                                    WebRequest request = WebRequest.Create(url);
                                    HttpWebResponse response = null;
                                    try
                                    {
                                        response = (HttpWebResponse)request.GetResponse();
                                    }
                                    catch (WebException ex)
                                    {
                                        // Here each failure waits 500 ms before the next attempt,
                                        // unlike the add and lookup loops. An error status body is
                                        // closed unread.
                                        response = (HttpWebResponse)ex.Response;
                                        if (response != null) response.Close();
                                        otv = ex.Message;
                                        Thread.Sleep(500);
                                        retryUpdate++;
                                        continue;
                                    }

                                    Stream dataStream = response.GetResponseStream();
                                    StreamReader reader;
                                    try
                                    {
                                        reader = new StreamReader(dataStream, encodingBitrix24(response));
                                    }
                                    catch (Exception ex)
                                    {
                                        // An unreadable charset is also retried after the same
                                        // pause.
                                        response.Close();
                                        retryUpdate++;
                                        Thread.Sleep(500);
                                        otv = ex.Message;
                                        continue;
                                    }

                                    string responseFromServer = reader.ReadToEnd();
                                    response.Close();
                                    responseFromServer = responseFromServer.Replace(@"\u0022", @"\""");
                                    responseFromServer = Regex.Replace(responseFromServer,
                                    @"\\u([0-9A-Fa-f]{4})",
                                    m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());

                                    // otv is cleared so that a server error in this attempt does
                                    // not mix with the message from an earlier failure.
                                    otv = "";
                                    dynamic result = JsonConvert.DeserializeObject(responseFromServer);

                                    // The log line carries the element ID, so a row that matched
                                    // several elements yields one line for each.
                                    if (result.result != null)
                                    {
                                        otv = result.result;
                                        otv = "Строка " + (i + 1) + ": Обновлен элемент (" + elementId + ")";
                                        textBox4.Text = textBox4.Text + otv + Environment.NewLine;
                                    }
                                    else
                                    {
                                        // A server error on update is logged once and not retried.
                                        otv = "Строка " + (i + 1) + ": Сервер вернул ошибку при обновлении объекта -> " + result.error_description;
                                        textBox4.Text = textBox4.Text + otv + Environment.NewLine;
                                    }

                                    break;
                                } while (true);
                            }
                        }
                        else
                        {
                            //Добавляем элемент в битрикс
                            string elementCode = Guid.NewGuid().ToString().Replace("-", "");
                            // Unlike the update URL, columns listed in listBox2 are left out
                            // entirely, since there is no server value to keep for a new element.
                            string url = "https://" + Domen + "/rest/lists.element.add?auth=" + dtBTX[znDomen, 2] + "&IBLOCK_TYPE_ID=" + sposobiby + "&IBLOCK_ID=" + mass[comboBox4.SelectedIndex] + "&ELEMENT_CODE=" + elementCode;
                            for (int j = 0; j < dataGridView2.ColumnCount; j++)
                            {
                                if (listBox2.Items.IndexOf(listBox3.Items[j].ToString()) == -1)
                                {
                                    url = url + "&fields[" + massField[j] + "]=" + Uri.EscapeDataString(dataGridView2.Rows[i].Cells[j].Value.ToString().Trim());
                                }
                            }

                            // The URL is built once before the loop, so every attempt resends the
                            // same ELEMENT_CODE.
                            do
                            {
                                // The same 21-attempt limit as the other loops, with no pause
                                // between attempts.
                                if (fails > 20)
                                {
                                    textBox4.Text = textBox4.Text + "Ошибка выполнения запроса добавления. Пропускается: Строка " + (i + 1) + "(" + otv + ") " + Environment.NewLine;
                                    break;
                                }

                                WebRequest request = WebRequest.Create(url);
                                HttpWebResponse response = null;
                                try
                                {
                                    response = (HttpWebResponse)request.GetResponse();
                                }
                                catch (WebException ex)
                                {
                                    // An error status response is closed unread, and its message
                                    // is kept for the skip line.
                                    response = (HttpWebResponse)ex.Response;
                                    if (response != null) response.Close();
                                    otv = ex.Message;
                                    fails++;
                                    continue;
                                }

                                Stream dataStream = response.GetResponseStream();
                                StreamReader reader;
                                try
                                {
                                    reader = new StreamReader(dataStream, encodingBitrix24(response));
                                }
                                catch (Exception ex)
                                {
                                    response.Close();
                                    fails++;
                                    otv = ex.Message;
                                    continue;
                                }

                                string responseFromServer = reader.ReadToEnd();
                                response.Close();
                                responseFromServer = responseFromServer.Replace(@"\u0022", @"\""");
                                responseFromServer = Regex.Replace(responseFromServer,
                                @"\\u([0-9A-Fa-f]{4})",
                                m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());

                                otv = "";
                                dynamic result = JsonConvert.DeserializeObject(responseFromServer);

                                // Any non-null result counts as an added element.
                                if (result.result != null)
                                {
                                    otv = result.result;
                                    otv = "Строка " + (i + 1) + ": Добавлен новый элемент";
                                    textBox4.Text = textBox4.Text + otv + Environment.NewLine;
                                }
                                else
                                {
                                    // A server error on add is logged and ends the attempts for
                                    // this row.
                                    otv = "Строка " + (i + 1) + ": Сервер вернул ошибку при добавлении объекта -> " + result.error_description;
                                    textBox4.Text = textBox4.Text + otv + Environment.NewLine;
                                }

                                break;
                            } while (true);
                        }
                    }
                }
            }

            // Shown once after every row has been processed, in both modes.
            MessageBox.Show("Загрузка окончена");
            return;
        }
    }
}
