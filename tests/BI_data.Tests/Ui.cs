using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using CefSharp.WinForms;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using BI_data.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BI_data.Tests
{
    /// <summary>Reaches the form's private controls and handlers, as a user's clicks would.</summary>
    static class Ui
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static T Get<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, All).GetValue(form);
        }

        public static object Call(object form, string name, params object[] args)
        {
            try
            {
                return form.GetType().GetMethod(name, All).Invoke(form, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>A form started on default settings.</summary>
        public static Form1 Fresh()
        {
            Settings s = Settings.Default;
            s.TypeSUBD = -1;
            s.Server = s.Port = s.UserName = s.PSW = s.LoginPortal = s.KeyPortal = "";
            s.BitrixDomainAddresses = new StringCollection();
            s.Databases = new StringCollection();
            s.Save();
            return new Form1();
        }

        /// <summary>Runs act, closing each message box it shows; returns their texts.</summary>
        public static List<string> Dialogs(Action act)
        {
            var seen = new List<string>();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // A window with a browser closes once the browser has loaded, as a user would
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !f.Controls.OfType<ChromiumWebBrowser>().Any(b => b.IsLoading)).ToList())
                {
                    FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    seen.Add(text == null ? f.Text : (string)text.GetValue(f));
                    f.Close();
                }
            };
            timer.Start();
            try { act(); }
            finally { timer.Stop(); timer.Dispose(); }
            return seen;
        }

        /// <summary>Lets the form's messages run until cond holds.</summary>
        public static void WaitFor(Func<bool> cond, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!cond())
            {
                if (DateTime.Now > end) throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        /// <summary>Adds a domain in the tree as a user does, and selects it; returns its row.</summary>
        public static int AddDomain(Form1 form, string domain)
        {
            TreeView tree = Get<TreeView>(form, "treeView1");
            Call(form, "linkLabel1_LinkClicked", null, null);
            TreeNode node = tree.Nodes[0].Nodes[tree.Nodes[0].Nodes.Count - 1];
            node.EndEdit(true);
            node.Text = domain;
            Call(form, "treeView1_AfterLabelEdit", tree, new NodeLabelEditEventArgs(node, domain));
            tree.SelectedNode = node;
            return node.Index;
        }

        /// <summary>A shown form on default settings with the stand-in's application, and a domain added.</summary>
        public static Form1 Portal(string secret = Tests.Portal.Secret)
        {
            Form1 form = Fresh();
            form.Show();
            Get<TextBox>(form, "textBox7").Text = Tests.Portal.ClientId;
            Get<TextBox>(form, "textBox6").Text = secret;
            Call(form, "button20_Click", null, null);
            AddDomain(form, "localhost");
            WaitFor(() => Rows(form)[0, 11] == null);
            return form;
        }

        /// <summary>Signs in from button7's window unless the domain is signed in already; waits for the token.</summary>
        public static void SignIn(Form1 form)
        {
            if (!(bool)Rows(form)[0, 1]) Dialogs(() => Call(form, "button7_Click", null, null));
            WaitFor(() => Rows(form)[0, 2] != null);
        }

        /// <summary>Calls the portal stand-in's REST method with the domain's token.</summary>
        public static JObject Rest(Form1 form, string call)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
                return JObject.Parse(web.DownloadString("https://localhost/rest/" + call + "&auth=" + Rows(form)[0, 2]));
        }

        /// <summary>The list page of the signed-in domain with list 21 ("Клиенты") of the universal lists chosen.</summary>
        public static Form1 ListPage()
        {
            Form1 form = Portal();
            SignIn(form);
            Call(form, "button9_Click", null, null);
            Get<ComboBox>(form, "comboBox3").SelectedIndex = 1;
            ComboBox lists = Get<ComboBox>(form, "comboBox4");
            lists.SelectedIndex = lists.Items.Cast<object>().Select(i => i.ToString()).ToList().IndexOf("Клиенты");
            Call(form, "button12_Click", null, null);
            return form;
        }

        public static object[,] Rows(Form1 form)
        {
            return Get<object[,]>(form, "dtBTX");
        }
    }
}
