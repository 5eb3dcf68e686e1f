/*
 * Loads the field structure of a list template from a portal's REST method lists.field.get and
 * shows it on the form. It also handles the buttons that move between tab pages, export the field
 * names to Excel and hide the field selector. dtBTX holds one row per portal domain: column 0 is
 * the domain, column 2 the token and column 9 a status text. After a load, the arrays massField,
 * typeField and spisochnyePolya run parallel to listBox3 and comboBox5, so index n in each refers
 * to the same field.
 */
namespace BI_data
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using Npgsql;
    using MySql.Data.MySqlClient;
    using Newtonsoft.Json;
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class Form1 : Form
    {
        /// <summary>
        /// Takes the domain in x. An empty TypeIB is taken from comboBox3, and an empty IBLOCK_ID
        /// is looked up in mass by the index selected in comboBox4. Every earlier field list is
        /// replaced only after a response with a result has been parsed.
        /// </summary>
        private void SynhronBitrixSelectedElem(object x, string TypeIB = "", string IBLOCK_ID = "")
        {
            string domain = x.ToString();
            int strok = -1;
            // Length divided by maxColumnDtBTX gives the row count, so 30 cells with 10 columns
            // gives rows 0 to 2. The scan stops at the first row with no domain, and if a domain
            // appears twice the later row wins.
            for (int i = 0; i < (dtBTX.Length / maxColumnDtBTX); i++)
            {
                if (dtBTX[i, 0] == null) break;
                if (dtBTX[i, 0].ToString() == domain)
                {
                    strok = i;   // т.е. определили выбранную строку.
                }
            }

            // Index 0 of comboBox3 maps to no type, so the method returns just below.
            if (TypeIB == "")
            {
                if (comboBox3.SelectedIndex == 1) TypeIB = "lists";           // универсальные списки
                if (comboBox3.SelectedIndex == 2) TypeIB = "bitrix_processes";  // бизнес-процессы
                if (comboBox3.SelectedIndex == 3) TypeIB = "lists_socnet";    // списки группы
            }

            if (TypeIB == "") return;

            // Without the portal's token (not come yet, or refused) the form shows the domain's
            // status instead of waiting for it.
            if (dtBTX[strok, 2] == null)
            {
                MessageBox.Show("Токен доступа не получен: " + dtBTX[strok, 9]);
                return;
            }

            if (IBLOCK_ID == "")
                IBLOCK_ID = mass[comboBox4.SelectedIndex];
            // The token goes in the query string as the auth parameter, together with the list
            // type and the block id.
            string uri = "https://" + domain + "/rest/lists.field.get?" + "auth="
                         + dtBTX[strok, 2] + "&IBLOCK_TYPE_ID=" + TypeIB
                         + "&IBLOCK_ID=" + IBLOCK_ID;
            WebRequest req = WebRequest.Create(uri);
            HttpWebResponse resp = null;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (System.Net.WebException e)
            {
                // On HTTP error statuses the error body is still read and parsed. When there is no
                // response at all, the error itself is shown.
                resp = (HttpWebResponse)e.Response;
                if (resp == null) { MessageBox.Show("Ошибка: " + e.Message); return; }
            }

            Stream stream = resp.GetResponseStream();
            StreamReader sr = null;
            try
            {
                // GetEncoding throws when the response has an unknown charset, so the method
                // returns and leaves the lists untouched.
                sr = new StreamReader(stream, encodingBitrix24(resp));
            }
            catch (Exception)
            {
                resp.Close();
                return;
            }

            string answer = sr.ReadToEnd();
            resp.Close();
            // Escaped quotes stay escaped through the unescape below. Decoding them would put raw
            // quotes inside JSON strings and break the parse.
            answer = answer.Replace(@"\u0022", @"\""");

            answer = Regex.Replace(answer, @"\\u([0-9A-Fa-f]{4})",
                m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());

            dynamic jsonDT = JsonConvert.DeserializeObject(answer);
            // An error body, such as an expired token, has no result.
            if (jsonDT.result == null) { MessageBox.Show("Ошибка: " + jsonDT.error_description); return; }

            listBox3.Items.Clear();
            comboBox5.Items.Clear();
            int nstr = 0;

            // The arrays are fresh on every load and sized for 1000 fields. nstr is the shared
            // index into them and into both list controls.
            massField = new string[1000];
            typeField = new string[1000];
            spisochnyePolya = new string[1000];

            // result is walked in two levels, and each inner item is one field object carrying
            // NAME, FIELD_ID, TYPE and, for list-type fields, DISPLAY_VALUES_FORM.
            foreach (var result in jsonDT.result)
            {
                foreach (var field in result)
                {
                    string combi = "";
                    listBox3.Items.Add(field.NAME);
                    comboBox5.Items.Add(field.NAME);
                    massField[nstr] = field.FIELD_ID;  // код поля
                    typeField[nstr] = field.TYPE;
                    // Enumerating a field that has no DISPLAY_VALUES_FORM throws. The empty catch
                    // then leaves combi as "", so that field's entry in spisochnyePolya is an
                    // empty string.
                    try
                    {
                        foreach (var displayValue in field.DISPLAY_VALUES_FORM)
                        {
                            // Each option becomes its own line; a value "Yes" under key "1" gives
                            // "ID: 1    Значение: Yes".
                            combi += "ID: " + displayValue.Name + "    Значение: " + (displayValue.Value).ToString() + Environment.NewLine;
                        }
                    }
                    catch (System.Exception)
                    {
                    }

                    spisochnyePolya[nstr] = (combi);
                    nstr++;
                }
            }

            // A template with no fields leaves the combo box empty.
            if (comboBox5.Items.Count > 0) comboBox5.SelectedIndex = 0;
            label30.Text = "Структура шаблона списка " + comboBox4.SelectedItem.ToString();
        }

        private void checkedListBox1_EnabledChanged(object sender, EventArgs e)
        {
        }

        // после выбора шаблона библиотеки даагрузка всех полей выбранного шаблона.
        private void comboBox4_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Choosing the first entry disables export and the move to tabPage9. Any other entry
            // loads fields only when the selected tree node is at level 1, and that node's text is
            // used as the domain.
            if (comboBox4.SelectedIndex == 0)
            {
                button8.Enabled = false;
                button12.Enabled = false;
            }
            else
            {
                if ((treeView1.SelectedNode != null) && (treeView1.SelectedNode.Level == 1))
                {
                    button8.Enabled = true;
                    button12.Enabled = true;
                    SynhronBitrixSelectedElem(treeView1.SelectedNode.Text);
                }
            }

        }

        private void button8_Click(object sender, EventArgs e)
        {
            try
            {
                // Creates Excel via COM by class id, so Excel must be installed. Any failure is
                // shown to the user.
                Excel.Application excel = (Excel.Application)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046")));
                // Excel is made visible before the cells are filled, so the user watches the
                // header row appear.
                Excel.Workbook book = excel.Workbooks.Add(1);
                excel.Visible = true;
                Excel.Worksheet sh = (Excel.Worksheet)book.Sheets[1];
                for (int i = 0; i < listBox3.Items.Count; i++)
                {
                    // Each field name goes into row 1, one column per name; Excel cells are
                    // 1-based, hence i + 1.
                    sh.Cells[1, i + 1] = (listBox3.Items[i]).ToString();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка: " + ex.Message);
            }
        }

        private void button15_Click(object sender, EventArgs e)
        {
            // Page switching works by reparenting: the target page is put into the current page's
            // TabControl first, and then the current page is removed. Swapping the order would
            // read a null parent.
            tabPage7.Parent = tabPage10.Parent;
            tabPage10.Parent = null;
        }

        private void button10_Click(object sender, EventArgs e)
        {
            tabPage10.Parent = tabPage7.Parent;
            tabPage7.Parent = null;
        }

        private void button9_Click(object sender, EventArgs e)
        {
            // The label shows the domain from the selected tree node before tabPage8 replaces
            // tabPage7.
            label29.Text = "Домен: " + treeView1.SelectedNode.Text;

            tabPage8.Parent = tabPage7.Parent;
            tabPage7.Parent = null;
        }

        private void button11_Click(object sender, EventArgs e)
        {
            tabPage7.Parent = tabPage8.Parent;
            tabPage8.Parent = null;
        }

        private void button12_Click(object sender, EventArgs e)
        {
            tabPage9.Parent = tabPage8.Parent;
            tabPage8.Parent = null;
        }

        private void button13_Click(object sender, EventArgs e)
        {
            // Leaving tabPage9 empties the grid and disables button14 before tabPage8 comes back.
            dataGridView2.DataSource = new DataTable();
            button14.Enabled = false;
            tabPage8.Parent = tabPage9.Parent;
            tabPage9.Parent = null;
        }

        private void comboBox5_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        private void radioButton3_CheckedChanged(object sender, EventArgs e)
        {
            // While radioButton3 is checked, the field selector and its label are hidden; any
            // other state shows them.
            if (radioButton3.Checked)
            {
                label31.Visible = false;
                comboBox5.Visible = false;
            }
            else
            {
                label31.Visible = true;
                comboBox5.Visible = true;
            }
        }
    }
}
