using System.Reflection;
using System.Windows.Forms;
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

        public static object[,] Rows(Form1 form)
        {
            return Get<object[,]>(form, "dtBTX");
        }
    }
}
