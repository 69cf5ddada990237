using System;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace KVDT.Tests
{
    /// <summary>Reaches MainForm's private members, so tests run the jobs as the form does.</summary>
    internal static class FormAccess
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>A main window with its handle made, as when shown, so Invoke reaches it.</summary>
        public static MainForm NewForm()
        {
            MainForm form = new MainForm();
            GC.KeepAlive(form.Handle);
            return form;
        }

        public static object Call(object target, string method, params object[] args)
        {
            try
            {
                return typeof(MainForm).GetMethod(method, Any).Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        public static T Get<T>(object target, string field) => (T)typeof(MainForm).GetField(field, Any).GetValue(target);

        public static void Set(object target, string field, object value) => typeof(MainForm).GetField(field, Any).SetValue(target, value);
    }
}
