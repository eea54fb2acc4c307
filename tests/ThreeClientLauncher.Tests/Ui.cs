/*
 * Test helpers: poll a lookup while pumping messages, search a control tree, read a launcher's
 * private overlay field, and hand a window message straight to a form's WndProc with the cursor
 * placed on the target point.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TalroLio.ThreeClientLauncher.Tests
{
    /// <summary>
    /// Drives forms under Xvfb: pumps their messages and hands them window messages as Windows would.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Win32 message IDs for hit testing, left-button press and left-button double-click.
        /// </summary>
        internal const int WmNcHitTest = 0x0084;
        internal const int WmLButtonDown = 0x0201;
        internal const int WmLButtonDblClk = 0x0203;

        internal static T PumpUntil<T>(Func<T> find) where T : class
        {
            // Five-second limit; find runs before any pumping, so something already present
            // returns at once.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            T found;
            while ((found = find()) == null && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // A timeout fails the test here instead of returning null.
            Assert.NotNull(found);
            return found;
        }

        internal static T Find<T>(Control parent) where T : Control
        {
            // Direct children are checked before any subtree is searched.
            return parent.Controls.OfType<T>().FirstOrDefault() ??
                   parent.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(found => found != null);
        }

        internal static SkinOverlayForm Overlay(MainForm form)
        {
            return (SkinOverlayForm)typeof(MainForm)
                .GetField("skinOverlay", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(form);
        }

        /// <summary>
        /// Puts the cursor on the form's client point and hands the message to its WndProc.
        /// </summary>
        internal static IntPtr Send(Form target, int message, Point clientPoint)
        {
            // The message carries a zero lParam, so the cursor position is the only place the
            // point reaches the form.
            Cursor.Position = target.PointToScreen(clientPoint);
            var arguments = new object[] { Message.Create(target.Handle, message, IntPtr.Zero, IntPtr.Zero) };
            target.GetType().GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, arguments);
            // Message is a struct; reflection writes the updated by-ref argument back into the
            // array, so the result is read from there.
            return ((Message)arguments[0]).Result;
        }
    }
}
