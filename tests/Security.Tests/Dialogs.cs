using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Security.Tests
{
    /// <summary>
    /// Answers the modal dialogs that code under test shows, from a Windows Forms timer that runs in
    /// the dialogs' own message loop, and records each as "caption: text".
    /// </summary>
    internal static class Dialogs
    {
        internal static List<string> Answer(Action action, Func<Form, DialogResult> answer)
        {
            List<string> shown = new List<string>();
            HashSet<Form> answered = new HashSet<Form>();
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !answered.Contains(f));
                    if (form == null)
                    {
                        return;
                    }
                    answered.Add(form);
                    // Mono's message box keeps its text in this field.
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    shown.Add(form.Text + ": " + (text == null ? "" : text.GetValue(form)));
                    form.DialogResult = answer(form);
                };
                timer.Start();
                action();
            }
            return shown;
        }
    }
}
