using System;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using MySql.Data.MySqlClient;
using Npgsql;
using System.Text;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.Threading;

namespace BI_data
{
    public partial class Form1 : Form
	{
        private void SynhronBitrixSelectedElem_Console(Object x, string TypeIB = "", string IBLOCK_ID = "")
        {
            string domen = x.ToString();
            int i = -1;
            // The row count is the array length divided by the column count; the scan stops at the
            // first empty row, and i keeps the last row matching the domain.
            for (int w = 0; w < (dtBTX.Length / maxColumnDtBTX); w++)
            {
                if (dtBTX[w, 0] == null) break;
                if (dtBTX[w, 0].ToString() == domen) i = w;
            }

            // A comboBox3 index other than 1, 2 or 3 leaves TypeIB empty, so the method returns
            // without a request.
            if (TypeIB == "")
            {
                if (comboBox3.SelectedIndex == 1) TypeIB = "lists";
                if (comboBox3.SelectedIndex == 2) TypeIB = "bitrix_processes";
                if (comboBox3.SelectedIndex == 3) TypeIB = "lists_socnet";
            }

            if (TypeIB == "")
                return;

            // Blocks the calling thread, polling once a second until column 2, used below as the
            // auth token, is filled.
            while (dtBTX[i, 2] == null)
            {
                System.Threading.Thread.Sleep(1000);
            }

            #region          Общий вывод в консоль


            if (IBLOCK_ID == "") IBLOCK_ID = mass[comboBox4.SelectedIndex];
            var httpRequest = WebRequest.Create("https://" + domen + "/rest/lists.field.get?auth=" + dtBTX[i, 2] + "&IBLOCK_TYPE_ID=" + TypeIB + "&IBLOCK_ID=" + IBLOCK_ID);
            System.Net.HttpWebResponse httpResponse = null;
            try
            {
                httpResponse = (System.Net.HttpWebResponse)httpRequest.GetResponse();
            }
            catch (WebException ex)
            {
                // An HTTP error that still carries a response body goes on to be parsed, so the
                // portal's error_description can reach the check below.
                httpResponse = (System.Net.HttpWebResponse)ex.Response;
                if (httpResponse == null) { MessageBox.Show("Ошибка: " + ex.Message); return; }
            }
            Stream streamResponse = httpResponse.GetResponseStream();

            StreamReader streamReader;
            try
            {
                streamReader = new StreamReader(streamResponse, encodingBitrix24(httpResponse));
            }
            catch (Exception) { httpResponse.Close(); return; }



            var responseString = streamReader.ReadToEnd();
            httpResponse.Close();



            // Escaped double quotes stay escaped, so that decoding the other escapes cannot
            // break the JSON string literals.
            responseString = responseString.Replace("\\u0022", "\\\"");

            responseString = Regex.Replace(responseString, @"\\u([0-9A-Fa-f]{4})", m =>
                Convert.ToChar(Convert.ToInt32(m.Groups[1].Value, 16)) + "");


            dynamic anw = JsonConvert.DeserializeObject(responseString);
            if (anw.result == null) { MessageBox.Show("Ошибка: " + anw.error_description); return; }


            listBox3.Items.Clear();
            comboBox5.Items.Clear();
            int j = 0;
            // The arrays hold at most 1000 fields and are indexed by j, in step with the list box
            // items.
            massField = new string[1000];
            typeField = new string[1000];
            spisochnyePolya = new string[1000];
            foreach (var anw2 in anw.result)
            {
                // Iterating a property of result yields its value, here the field object.
                foreach (var anw3 in anw2)
                {
                    string FieldsName = "";
                    listBox3.Items.Add(anw3.NAME);
                    comboBox5.Items.Add(anw3.NAME);
                    massField[j] = anw3.FIELD_ID;
                    typeField[j] = anw3.TYPE;




                    //Перечень полей
                    try
                    {
                        // A field without DISPLAY_VALUES_FORM throws here; the exception is
                        // swallowed, so that field's entry stays empty.
                        foreach (var anw4 in anw3.DISPLAY_VALUES_FORM)
                        {
                            FieldsName += "ID: " + anw4.Name + "    Значение: "+anw4.Value.ToString()+Environment.NewLine;
                        }
                    }
                    catch (Exception) { }


                    spisochnyePolya[j] = FieldsName;

                 

                    j++;
                }
            }
            #endregion

            // A template with no fields leaves the combo box empty.
            if (comboBox5.Items.Count > 0) comboBox5.SelectedIndex = 0;
            label30.Text = "Структура шаблона списка " + comboBox4.SelectedItem.ToString();
        }
    }
}
