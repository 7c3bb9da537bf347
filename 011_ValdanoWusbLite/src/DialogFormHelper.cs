using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Valdano.Utility.Log;

namespace Valdano.WusbLite
{
    public static class DialogFormHelper
    {
        /// <summary>
        /// The window messages of a key pressed and released, for the message filters of the
        /// dialogs.
        /// </summary>
        public const int WM_KEYDOWN = 0x0100;
        public const int WM_KEYUP = 0x0101;

        /// <summary>
        /// Every access to this list is guarded by locking on the list itself.
        /// </summary>
        private static List<Form> ActiveForm = new List<Form>();

        /// <summary>
        /// Gets the active forms.
        /// </summary>
        /// <value>The active forms.</value>
        public static List<Form> ActiveForms
        {
            get
            {
                // Callers get a copy, so they can enumerate it while forms close and leave the
                // list.
                List<Form> dialogForms = new List<Form>();

                lock (ActiveForm)
                {
                    dialogForms.AddRange(ActiveForm);
                }

                return dialogForms;
            }
        }

        /// <summary>
        /// Adds the active dialog.
        /// </summary>
        /// <param name="activeForm">The active form.</param>
        public static void AddActiveDialog(Form activeForm)
        {
            try
            {
                lock (ActiveForm)
                {
                    ActiveForm.Add(activeForm);
                    // The FormClosed handler takes the form back out of the list.
                    activeForm.FormClosed += new FormClosedEventHandler(activeForm_FormClosed);
                }
            }
            catch (Exception oops)
            {
                Logging.Add(oops);
            }
        }

        /// <summary>
        /// Closes the active dialogs.
        /// </summary>
        public static void CloseActiveDialogs()
        {
            try
            {
                lock (ActiveForm)
                {
                    foreach (Form dialogForm in ActiveForm)
                    {
                        dialogForm.FormClosed -= new FormClosedEventHandler(activeForm_FormClosed);
                        dialogForm.Dispose();
                    }

                    ActiveForm.Clear();
                }
            }
            catch (Exception oops)
            {
                Logging.Add(oops);
            }
        }

        /// <summary>
        /// Handles the FormClosed event of the activeForm control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Forms.FormClosedEventArgs"/> instance containing the event data.</param>
        static void activeForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            Form activeForm = sender as Form;

            try
            {
                lock (ActiveForm)
                {
                    // A form not in the list is ignored. Removing the handler drops this helper's
                    // hold on the form.
                    if (ActiveForm.Contains(activeForm))
                    {
                        activeForm.FormClosed -= new FormClosedEventHandler(activeForm_FormClosed);
                        ActiveForm.Remove(activeForm);
                    }
                }
            }
            catch (Exception oops)
            {
                Logging.Add(oops);
            }
        }
    }
}
