/*
 * Checks the drop-down editor of UplevelFilter. A fake editor service hosts the editor's control
 * in a real form and lets a callback read which flag names start checked. The callback then clicks
 * items by sending mouse messages straight to the list's WndProc. The edited value must be exactly
 * the flags still checked when the drop-down returns, and unchecking every item must give zero.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Xunit;

namespace OSIsoft.Setup.AdPicker.Tests
{
    public class FlagsEditorTests
    {
        /// <summary>
        /// Drops the editor's control down in a form, as a PropertyGrid does, and hands its list to
        /// the person at it.
        /// </summary>
        class DropDownService : IServiceProvider, IWindowsFormsEditorService
        {
            /// <summary>
            /// Runs while the form is shown, so it sees the list after the list has a handle and a
            /// layout.
            /// </summary>
            readonly Action<CheckedListBox> person;

            public DropDownService(Action<CheckedListBox> person) => this.person = person;

            /// <summary>
            /// Returns itself for any requested type, so the editor finds
            /// IWindowsFormsEditorService here without a container.
            /// </summary>
            public object GetService(Type serviceType) => this;

            /// <summary>
            /// Left empty because DropDownControl returns by itself once the callback is done,
            /// which ends the edit.
            /// </summary>
            public void CloseDropDown() { }

            public DialogResult ShowDialog(Form dialog) => DialogResult.None;

            public void DropDownControl(Control control)
            {
                using (var form = new Form())
                {
                    form.Controls.Add(control);
                    // Showing the form and pumping messages creates the list's handle, which
                    // GetItemRectangle and the WndProc calls in Click need.
                    form.Show();
                    Application.DoEvents();
                    // Assumes the editor's control holds the CheckedListBox as its first child.
                    person((CheckedListBox)control.Controls[0]);
                }
            }
        }

        static string[] Checked(CheckedListBox list) => list.CheckedItems.Cast<string>().ToArray();

        static void Click(CheckedListBox list, string name)
        {
            var item = list.GetItemRectangle(list.Items.IndexOf(name));
            // Packs the point as lParam, with y in the high word and x in the low word. For
            // example, Top 16, Height 16 and Left 0 give (24 << 16) | 5.
            var point = (IntPtr)((item.Top + item.Height / 2) << 16 | (item.Left + 5));
            // WndProc is protected, so reflection calls it directly and no message loop has to
            // deliver the clicks.
            var wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var message in new[] { 0x201, 0x202 }) // WM_LBUTTONDOWN, WM_LBUTTONUP
            {
                // wParam 1 is MK_LBUTTON; a down then an up on the point toggles the item under
                // it.
                wndProc.Invoke(list, new object[] { Message.Create(list.Handle, message, (IntPtr)1, point) });
            }
        }

        [Fact]
        public void EditorShowsTheSetFlagsCheckedAndReturnsTheCheckedOnes()
        {
            var property = TypeDescriptor.GetProperties(typeof(ADPickerInternal))[nameof(ADPickerInternal.UplevelFilter)];
            var editor = (UITypeEditor)property.GetEditor(typeof(UITypeEditor));
            var value = adPickerUplevelFilter.DSOP_FILTER_USERS | adPickerUplevelFilter.DSOP_FILTER_COMPUTERS;
            string[] shown = null;

            var edited = editor.EditValue(null, new DropDownService(list =>
            {
                shown = Checked(list);
                Click(list, nameof(adPickerUplevelFilter.DSOP_FILTER_USERS));
                Click(list, nameof(adPickerUplevelFilter.DSOP_FILTER_INCLUDE_ADVANCED_VIEW));
            }), value);

            // Assert.Equal compares arrays element by element, so this also fixes the order in
            // which checked items are listed.
            Assert.Equal(new[] { nameof(adPickerUplevelFilter.DSOP_FILTER_USERS), nameof(adPickerUplevelFilter.DSOP_FILTER_COMPUTERS) }, shown);
            // Clicking USERS unchecks it and clicking INCLUDE_ADVANCED_VIEW checks it, so
            // 0x2|0x800 becomes 0x1|0x800.
            Assert.Equal(adPickerUplevelFilter.DSOP_FILTER_INCLUDE_ADVANCED_VIEW | adPickerUplevelFilter.DSOP_FILTER_COMPUTERS, edited);

            var cleared = editor.EditValue(null, new DropDownService(list =>
            {
                // Checked copies the names to an array first, because each click changes
                // CheckedItems while the loop runs.
                foreach (var name in Checked(list))
                {
                    Click(list, name);
                }
            }), value);

            // With nothing checked the editor returns zero rather than the value it was given.
            Assert.Equal((adPickerUplevelFilter)0, cleared);
        }
    }
}
