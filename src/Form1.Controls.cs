/*
 * Handles the main form's button, list and link events and runs console mode when the form is
 * first shown. Two tab pages are switched by handing one page's parent to the other and then
 * detaching the first. listBox3 selections fill textBox5 from spisochnyePolya and can be copied
 * into listBox2 without duplicates. A label value tied to the selected tree node is edited in
 * place, then stored in both the dtBTX row and the Databases setting as "name#value".
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO.Compression;
using System.Threading;
using MySql.Data.MySqlClient;
using Npgsql;
using Newtonsoft.Json.Linq;
using CefSharp.WinForms;
using CefSharp;
using CefSharp.Handler;
using CefSharp.Internals;
using Microsoft.Win32;
using BI_data.Properties;

namespace BI_data
{
    public partial class Form1 : Form
    {
        public bool Console_rej = false;
        public string c_FileLoad = "";
        private string[] spisochnyePolya;
        private object[,] dtBTX = null;
        private IContainer components;
        private TabPage tabPage1;
        private TextBox statusBox_Console;
        private TreeView treeView1;
        private ListBox listBox3;
        private TabPage tabPage7;
        private TextBox textBox5;
        private ListBox listBox2;
        private TextBox textBox6;
        private TextBox textBox7;
        private TextBox textBox8;
        private LinkLabel linkLabel5;
        private Label label38;
        private Label label40;

private void button17_Click(object sender, EventArgs e)
        {
            startBitrix24_synhron("", true, false);
        }

        private void button16_Click(object sender, EventArgs e)
        {
            // The parent is copied before tabPage7 is detached, because once tabPage7.Parent is
            // null its tab control can no longer be reached.
            tabPage1.Parent = tabPage7.Parent;
            tabPage7.Parent = null;
            // Carries the current label38 value, as saved through linkLabel5, over to the page
            // being shown.
            label40.Text = label38.Text;
        }

        private void listBox3_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listBox3.SelectedIndex != -1)
            {
                // spisochnyePolya is indexed by listBox3 position, so it needs at least as many
                // entries as listBox3 has items; an empty entry hides textBox5.
                textBox5.Text = spisochnyePolya[listBox3.SelectedIndex];
                if (spisochnyePolya[listBox3.SelectedIndex] == "")
                    textBox5.Visible = false;
                else
                    textBox5.Visible = true;
            }
        }

        private void button18_Click(object sender, EventArgs e)
        {
            // Items are compared by text, so selecting an entry already in listBox2 adds nothing.
            if (listBox3.SelectedIndex != -1 && listBox2.Items.IndexOf(listBox3.SelectedItem.ToString()) == -1)
            {
                listBox2.Items.Add(listBox3.SelectedItem.ToString());
            }
        }

        private void button19_Click(object sender, EventArgs e)
        {
            if (listBox2.SelectedIndex != -1)
            {
                listBox2.Items.RemoveAt(listBox2.SelectedIndex);
            }
        }

        private void Form1_Shown(object sender, EventArgs e)
        {
            // When Console_rej is set, the form runs the load from c_FileLoad, logs the console
            // box text, waits ten seconds on the UI thread and then exits.
            if (Console_rej)
            {
                StartConsole(c_FileLoad);
                WriteLog(statusBox_Console.Text, false);
                Thread.Sleep(10000);
                Application.Exit();
            }
        }

        private void button20_Click(object sender, EventArgs e)
        {
            Settings.Default["LoginPortal"] = textBox7.Text;
            Settings.Default["KeyPortal"] = textBox6.Text;
            // Without Save the new values would last only for the current run.
            Settings.Default.Save();
        }

        private void button21_Click(object sender, EventArgs e)
        {
            tabPage7.Parent = tabPage1.Parent;
            tabPage1.Parent = null;
        }

        private void linkLabel5_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The link caption doubles as the edit state: the first caption opens a prefilled
            // textBox8, and the second commits it.
            if (linkLabel5.Text == "Изменить")
            {
                label38.Visible = false;
                textBox8.Visible = true;
                textBox8.Text = label38.Text;
                linkLabel5.Text = "Сохранить";
            }
            else
              if (linkLabel5.Text == "Сохранить")
            {
                label38.Visible = true;
                textBox8.Visible = false;
                // Lower-cases the text and strips spaces and '#'; for example "My Portal#1"
                // becomes "myportal1". Removing '#' keeps the value from splitting the name#value
                // entries stored below.
                label38.Text = textBox8.Text.ToLower().Replace(" ", "").Replace("#", "");
                linkLabel5.Text = "Изменить";

                int nodeIndex = -1;
                // Requires a selected tree node, whose text is matched against column 0 of dtBTX.
                string nodeName = treeView1.SelectedNode.Text;
                for (int n = 0; n < Settings.Default.BitrixDomainAddresses.Count; n++)
                {
                    // The loop does not stop at a match, so with duplicate names the last matching
                    // row is updated.
                    if (nodeName == dtBTX[n, 0].ToString())
                    {
                        nodeIndex = n;
                    }
                }
                // The dtBTX rows run parallel to BitrixDomainAddresses, with the name in column 0.
                // The row takes the same normalized label text as the saved setting.
                if (nodeIndex != -1) dtBTX[nodeIndex, 12] = label38.Text;

                // поиск существующей строки для обновления
                bool isUpdated = false;
                for (int n = 0; n < Settings.Default.Databases.Count; n++)
                {
                    // Each entry is split on '#', and its first field is compared with the node
                    // name; every matching entry is rewritten and saved.
                    string[] par = Settings.Default.Databases[n].Split('#');
                    if (par[0] == nodeName)
                    {
                        isUpdated = true;
                        Settings.Default.Databases[n] = nodeName.Trim() + "#" + label38.Text;
                        Settings.Default.Save();
                    }
                }
                // если нет, то добавляем
                if (!isUpdated)
                {
                    // Adds a new entry only when no existing entry matched the node name.
                    Settings.Default.Databases.Add(nodeName.Trim() + "#" + label38.Text);
                    Settings.Default.Save();
                }
            }
        }

        private void button22_Click(object sender, EventArgs e)
        {
            tabPage1.Parent = tabPage7.Parent;
            tabPage7.Parent = null;
            label40.Text = label38.Text;
        }

        protected override void Dispose(bool disposing)
        {
            // components is released only on an explicit Dispose call, never during finalization.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
