using System;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Threading;
using System.Net;
using Newtonsoft.Json;
using System.Data.OleDb;
using System.Text.RegularExpressions;
using MySql.Data;


using MySql.Data.MySqlClient;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CefSharp;
using CefSharp.WinForms;
using System.IO;
using Npgsql;

namespace BI_data
{
    public partial class Form1 : Form
    {
        private void SynhronBitrixSelected_Console(object x, string TypeIB = "")
        {
            string selec = x.ToString();

            int IndexSel = -1;
            // Rows are scanned up to the first empty domain cell, and if a domain appears twice
            // the last match wins. Length divided by maxColumnDtBTX is the row count for a table
            // with that many columns.
            for (int i = 0; i < dtBTX.Length / maxColumnDtBTX; i++)
            {
                if (dtBTX[i, 0] == null)
                {
                    break;
                }
                if (dtBTX[i, 0].ToString() == selec)
                {
                    IndexSel = i;
                }
            }
            if (TypeIB == "") return;
            // Blocks the calling thread, checking once a second, until the portal's token is
            // stored in the row; there is no time limit.
            while (dtBTX[IndexSel, 2] == null)
            {
                System.Threading.Thread.Sleep(1000);
            }
            // The token and type are put into the query string as they are, without URL encoding.
            string Link = "https://" + selec + "/rest/lists.get?auth=" + dtBTX[IndexSel, 2] + "&IBLOCK_TYPE_ID="+ TypeIB;
            // The placeholder at index 0 keeps combo item indexes aligned with the mass indexes
            // filled below.
            comboBox4.Items.Clear();
            comboBox4.Items.Add("Выберите список");
            comboBox4.SelectedIndex = 0;


            // Create a request for the URL.   
            WebRequest request = WebRequest.Create(Link);
            HttpWebResponse response = null;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException we)
            {
                // On an HTTP error status the error response is kept so its JSON error body can be
                // shown. Without any response the error itself is shown.
                response = (HttpWebResponse)we.Response;
                if (response == null) { MessageBox.Show("Ошибка: " + we.Message); return; }
            }
            Stream dataStream = response.GetResponseStream();
            StreamReader reader;
            try
            {
                reader = new StreamReader(dataStream, encodingBitrix24(response));
            }
            catch (Exception e)
            {
                // An unknown charset makes GetEncoding throw; the combo is then left
                // holding only the placeholder.
                response.Close();
                return;
            }
            // Read the content.  
            string responseFromServer = reader.ReadToEnd();
            response.Close();
            // Escaped quotes stay escaped, so unescaping cannot break the JSON string.
            responseFromServer = responseFromServer.Replace(@"\u0022", @"\""");
            responseFromServer = System.Text.RegularExpressions.Regex.Replace(responseFromServer, @"\\u([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());



            dynamic ar = JsonConvert.DeserializeObject(responseFromServer);

            // Bitrix24 reports failures in an error field. When that field is absent, calling
            // ToString on the missing value throws, the exception is swallowed, and filling the
            // list goes on.
            try
            {
                MessageBox.Show("Ошибка: " + ar.error.ToString());
                return;
            }
            catch (Exception e1)
            {
            }
            // h starts at 1, so the first list lands at combo item 1 and in mass[1], after the
            // placeholder at 0. A selected combo index can then be looked up in mass directly.
            int h = 1;
            foreach (var ar2 in ar.result)
            {
                comboBox4.Items.Add(ar2.NAME);
                mass[h] = ar2.ID;
                h++;
            }
        }
        private void SynhronBitrixSelected(object x, string TypeIB = "")
        {
            string selec = x.ToString();

            int IndexSel = -1;
            for (int i = 0; i < dtBTX.Length / maxColumnDtBTX; i++)
            {
                if (dtBTX[i, 0] == null)
                {
                    break;
                }
                if (dtBTX[i, 0].ToString() == selec)
                {
                    IndexSel = i;
                }
            }
            // With no type passed in, comboBox3 picks it: item 1 maps to lists, 2 to
            // bitrix_processes and 3 to lists_socnet. Any other selection leaves the type empty,
            // and the method returns.
            if (TypeIB == "")
            {
                if (comboBox3.SelectedIndex == 1) TypeIB = "lists";
                if (comboBox3.SelectedIndex == 2) TypeIB = "bitrix_processes";
                if (comboBox3.SelectedIndex == 3) TypeIB = "lists_socnet";
            }
            if (TypeIB=="")return;
            // Without the portal's token (not come yet, or refused) the form shows the domain's
            // status instead of waiting for it.
            if (dtBTX[IndexSel, 2] == null)
            {
                MessageBox.Show("Токен доступа не получен: " + dtBTX[IndexSel, 9]);
                return;
            }
            string Link = "https://" + selec + "/rest/lists.get?auth=" +dtBTX[IndexSel, 2] + "&IBLOCK_TYPE_ID=" + TypeIB;
            comboBox4.Items.Clear();
            comboBox4.Items.Add("Выберите список");
            comboBox4.SelectedIndex = 0;


            // Create a request for the URL.   
            WebRequest request = WebRequest.Create(Link);
            HttpWebResponse response=null;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException we)
            {
                response = (HttpWebResponse)we.Response;
                if (response == null) { MessageBox.Show("Ошибка: " + we.Message); return; }
            }
            Stream dataStream = response.GetResponseStream();
            StreamReader reader;
            try
            {
                reader = new StreamReader(dataStream, encodingBitrix24(response));
            }
            catch (Exception e)
            {
                response.Close();
                return;
            }
            // Read the content.  
            string responseFromServer = reader.ReadToEnd();
            response.Close();
            responseFromServer = responseFromServer.Replace(@"\u0022", @"\""");
            responseFromServer = System.Text.RegularExpressions.Regex.Replace(responseFromServer, @"\\u([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
            


            dynamic ar = JsonConvert.DeserializeObject(responseFromServer);

            // Same error check as the console variant: a missing error field throws, and the
            // method goes on to fill the combo.
            try
            {
                MessageBox.Show("Ошибка: " +ar.error.ToString());
                return;
            }
            catch (Exception e1)
            {
            }
            int h = 1;
            foreach (var ar2 in ar.result)
            {
                comboBox4.Items.Add(ar2.NAME);
                mass[h] = ar2.ID;
                h++;
            }
        }
    }
}
