using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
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
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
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

        public static object[,] Rows(Form1 form)
        {
            return Get<object[,]>(form, "dtBTX");
        }
    }
}
