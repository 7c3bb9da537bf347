/*
 * Keeps a shared, lock-guarded registry of open dialog forms so they can be closed together.
 * AddActiveDialog records a form and hooks its FormClosed event, and that handler takes the form
 * out again, so the list only shrinks through the event. CloseActiveDialogs disposes every
 * registered form, then pumps the message loop until the list empties or the time limit passes.
 * Failures in each method are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Valdano.Utility;
using Valdano.Utility.Log;
using Valdano.Utility.WindowsAPI;
using System.Windows.Forms;

namespace Valdano.WusbLite
{
    public static class DialogFormHelper
    {
        static List<Form> ActiveForm = new List<Form>();

        /// <summary>
        /// Returns a copy taken under the lock, so callers can iterate it while forms are added or
        /// removed.
        /// </summary>
        public static List<Form> ActiveForms
        {
            get
            {
                List<Form> Result = new List<Form>();
                lock (ActiveForm)
                {
                    Result.AddRange(ActiveForm);
                }
                return Result;
            }
        }


        public static void AddActiveDialog(Form activeForm)
        {
            try
            {
                lock (ActiveForm)
                {
                    ActiveForm.Add(activeForm);
                    // This subscription is what later removes the form from the list; without it
                    // the form would stay registered after closing.
                    activeForm.FormClosed += activeForm_FormClosed;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        public static void CloseActiveDialogs()
        {
            AccurateTimer MyTimer = new AccurateTimer();
            try
            {
                lock (ActiveForm)
                {
                    foreach (Form MyForm in ActiveForm)
                    {
                        MyForm.Dispose();
                    }
                }
                MyTimer.StartTimer();
                // The count falls only when the FormClosed handler runs, which relies on the
                // message pumping below.
                while (ActiveForm.Count > 0)
                {
                    if (MyTimer.HasTimerElapsed(2000))
                    {
                        // Give up if we don't get done within 2 seconds
                        break;
                    }
                    // We do this conditionally to avoid delaying if no dialogs were closed
                    if (ActiveForm.Count > 0)
                    {
                        Thread.Sleep(50);
                    }
                    Application.DoEvents();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        static void activeForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            Form senderForm = sender as Form;
            try
            {
                lock (ActiveForm)
                {
                    if (ActiveForm.Contains(senderForm))
                    {
                        // Unhooking before removal means a later close of the same form does not
                        // run this handler again; a sender that is not in the list is ignored.
                        senderForm.FormClosed -= activeForm_FormClosed;
                        ActiveForm.Remove(senderForm);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
    }
}
