/*
 * Exercises desktop controls from the Renvaren UI library inside WinForms forms, with the platform
 * set up by a PlatformFaultTests instance that lives as long as the test. Most tests add a control
 * to a shown Form, then drive it through public calls or through non-public members reached by
 * reflection. These include key and mouse handlers, WndProc and private fields. The tests then
 * check focus, selection, values or pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using MobileCrm.Data;
using Renvaren.UI;
using Renvaren.UI.WindowsMobile;
using Renvaren.UI.WindowsMobile.UIElements;
using Renvaren.UIElements;
using Xunit;

namespace MobileCrm.Tests
{
    /// <summary>
    /// Date fields, drop-down lists and the sign-in page on the desktop platform, set up as PlatformFaultTests
    /// sets it up: the day picker draws its header, a month chosen in it with the keys shows its days from the
    /// first, a calendar week shows only the business days and the next view skips views that are not allowed,
    /// a typed date is kept when the editor is left, a field
    /// clicked once from another takes the keys, drop-down rows have a text colour, a label placed below its
    /// text box is drawn, and the question before a sign-in that replaces the local data has its texts.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class DatePickerTests : IDisposable
    {
        /// <summary>
        /// Dispose passes on to it, so the platform setup lasts exactly as long as this test
        /// instance.
        /// </summary>
        readonly PlatformFaultTests m_platform = new PlatformFaultTests();

        public void Dispose()
        {
            m_platform.Dispose();
        }

        [Fact]
        public void TheDayPickerDrawsItsHeaderButtons()
        {
            // No assertion: the test passes when drawing the nullable picker to a bitmap does not
            // throw.
            using (var picker = new DayPicker { IsNullable = true, Size = new Size(320, 320), Date = new DateTime(2026, 12, 15) })
            using (var bitmap = new Bitmap(320, 320))
                picker.DrawToBitmap(bitmap, new Rectangle(0, 0, 320, 320));
        }

        [Fact]
        public void AMonthChosenWithTheKeysShowsItsDaysFromTheFirst()
        {
            using (var form = new Form())
            using (var picker = new DayPicker { Date = new DateTime(2026, 12, 15) })
            {
                form.Controls.Add(picker);
                // The form is shown so the picker has a window before Popup.
                form.Show();
                DateTime? picked = null;
                // The callback stores the chosen date in picked.
                picker.Popup(d => picked = d, new Rectangle(0, 0, picker.Width, picker.Height));
                // ProcessCmdKey is non-public, so the keys are delivered through reflection with
                // an empty Message.
                var key = typeof(DayPicker).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance);
                key.Invoke(picker, new object[] { new Message(), Keys.Space });
                key.Invoke(picker, new object[] { new Message(), Keys.Enter });

                // The first cell of the day grid lies before the 1st of the month that was chosen.
                var at = new MouseEventArgs(MouseButtons.Left, 1, 4, BaseForm.ScaleCoord(32 + 24) + 4, 0);
                // The same event args go to OnMouseMove and then OnMouseDown, so the press lands
                // on the cell the move pointed at.
                typeof(DayPicker).GetMethod("OnMouseMove", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(picker, new object[] { at });
                typeof(DayPicker).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(picker, new object[] { at });
                // If no date was chosen, picked stays null; a lifted < with null is false, so that
                // case fails too.
                Assert.True(picked < new DateTime(2026, 12, 1), "picked " + picked);
            }
        }

        [Fact]
        public void ACalendarWeekShowsOnlyTheBusinessDaysAndTheNextViewSkipsViewsNotAllowed()
        {
            using (var form = new Form())
            using (var calendar = new AppointmentView { Dock = DockStyle.Fill, WeekStartDay = DayOfWeek.Monday })
            {
                form.Controls.Add(calendar);
                form.Show();
                // Monday to Friday, and only the agenda and week views, as a calendar setup gives them.
                calendar.SetBusinessDays(0x3E);
                // << binds tighter than |, so this is the union of the two single-bit masks.
                calendar.SetAllowedViews(1 << (int)AppointmentViewMode.Agenda | 1 << (int)AppointmentViewMode.Week);

                // From the starting mode, the next view must be Week, skipping every view not in
                // the mask.
                calendar.ToggleNextMode();
                Assert.Equal(AppointmentViewMode.Week, calendar.Mode);
                // weekCalendar is a private field, read through reflection.
                var week = (Renvaren.Controls.OutlookControls.OutlookWeekCalendar)typeof(AppointmentView)
                    .GetField("weekCalendar", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(calendar);
                Assert.Equal(5, week.DaysToShow);
                Assert.Equal(DayOfWeek.Monday, week.StartDate.DayOfWeek);
            }
        }

        [Fact]
        public void ATypedDateIsKeptWhenTheEditorIsLeftForTheSaveButton()
        {
            using (var form = new Form())
            using (var view = new DetailViewEx { Dock = DockStyle.Fill })
            using (var save = new Button { Dock = DockStyle.Top })
            {
                form.Controls.Add(view);
                form.Controls.Add(save);
                form.Show();
                // The item starts at 14:00 and is selected, which puts the focus in the view's
                // shared text box editor.
                var start = view.CreateItem(typeof(IDetailItemDateTime));
                start.Value = new DateTime(2026, 12, 14, 14, 0, 0);
                view.InsertItem(-1, start, null);
                view.SelectedItem = (Renvaren.Controls.DetailView.Item)start;
                var editor = ((Renvaren.Controls.DetailView.DVTextBox)view.GetControl(typeof(Renvaren.Controls.DetailView.DVTextBox))).TextBox;
                Assert.True(editor.Focused);

                // The new date is written in the current culture's short date pattern, so it
                // parses back whatever culture runs the test.
                editor.Text = new DateTime(2026, 12, 18).ToString(DateTimeFormatInfo.CurrentInfo.ShortDatePattern);
                // Moving focus to the button leaves the editor. The assert requires the date part
                // to change while 14:00 is kept.
                save.Focus();
                Assert.Equal(new DateTime(2026, 12, 18, 14, 0, 0), start.Value);
            }
        }

        [Fact]
        public void AFieldClickedOnceFromAnotherTakesTheKeys()
        {
            using (var form = new Form())
            using (var view = new DetailViewEx { Dock = DockStyle.Fill })
            {
                form.Controls.Add(view);
                form.Show();
                // Both text items are edited through the view's one DVTextBox editor; the numeric
                // item uses the view's NumericUpDown control.
                var name = view.CreateItem(typeof(IDetailItemTextBox));
                var city = view.CreateItem(typeof(IDetailItemTextBox));
                var quantity = view.CreateItem(typeof(IDetailItemNumeric));
                view.InsertItem(-1, name, null);
                view.InsertItem(-1, city, null);
                view.InsertItem(-1, quantity, null);
                var editor = ((Renvaren.Controls.DetailView.DVTextBox)view.GetControl(typeof(Renvaren.Controls.DetailView.DVTextBox))).TextBox;
                var box = view.GetControl(typeof(Renvaren.Controls.NumericUpDown.NumericUpDown));

                // A press and a release on the item, through the view's window procedure as the mouse sends them.
                var wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
                Action<IDetailItem> click = item =>
                {
                    var r = view.GetItemBounds((Renvaren.Controls.DetailView.Item)item);
                    // lParam packs y into the high 16 bits and x into the low 16, at the item's
                    // centre. For example, bounds at X 0, Y 20, 200 by 20 give x 100 and y 30, and
                    // 30 << 16 | 100 = 1966180.
                    var at = (IntPtr)((r.Y + r.Height / 2) << 16 | (r.X + r.Width / 2));
                    // wParam 1 on the press marks the left button as down; the release carries 0.
                    wndProc.Invoke(view, new object[] { Message.Create(view.Handle, Renvaren.Controls.AccessibleControls.WinApi.WM_LBUTTONDOWN, (IntPtr)1, at) });
                    wndProc.Invoke(view, new object[] { Message.Create(view.Handle, Renvaren.Controls.AccessibleControls.WinApi.WM_LBUTTONUP, IntPtr.Zero, at) });
                };
                // name is clicked first, so city's click comes from another field.
                click(name);
                click(city);
                Assert.Same(city, view.SelectedItem);
                Assert.True(editor.Focused);
                click(quantity);
                Assert.Same(quantity, view.SelectedItem);
                Assert.True(box.ContainsFocus && box.Visible);
            }
        }

        /// <summary>
        /// A minimal IPopupListHost: two rows, shown by Key and valued by Value, with fixed heights
        /// and an UpdateAndFocus that does nothing.
        /// </summary>
        class Host : IPopupListHost
        {
            public object DataSource { get; } = new List<KeyValuePair<string, int>> { new KeyValuePair<string, int>("High", 1), new KeyValuePair<string, int>("Low", 3) };
            public string DisplayMember => "Key";
            public string ValueMember => "Value";
            public bool IsDroppedDown { get; set; }
            public int SelectedIndex { get; set; }
            public void UpdateAndFocus() { }
            public int Height => 40;
            public int UnscaledHeight => 40;
        }

        [Fact]
        public void DropDownRowsThatAreNotHighlightedHaveATextColour()
        {
            using (var form = new Form())
            using (var list = new UIPopupList(form))
            {
                list.Popup(new Host(), new Rectangle(0, 0, 200, 40));
                // m_uiList is a private field declared on ListView, read here from the popup list.
                var rows = (UIAdvancedList)typeof(Renvaren.UI.WindowsMobile.ListView).GetField("m_uiList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(list);
                var row = rows.Templates[0];
                // An alpha of 0 on the first child of the row template would make the row's text
                // fully transparent.
                Assert.NotEqual(0, row.Children[0].ForeColor.A);
            }
        }

        [Fact]
        public void ALabelBelowItsTextBoxIsDrawn()
        {
            using (var view = new DetailViewEx { Size = new Size(400, 100), BackColor = Color.White })
            using (var bitmap = new Bitmap(400, 100))
            {
                var help = view.CreateItem(typeof(IDetailItemSeparator));
                help.Label = "If your account uses multi-factor authentication, enter an app password.";
                // A long label placed below its text box, drawn in black on the view's white
                // background.
                view.InsertItem(-1, help, new DetailViewItemStyle { LabelPosition = LabelPosition.BelowTextBox, LabelForegroundColor = Color.Black.ToArgb() });
                view.DrawToBitmap(bitmap, new Rectangle(0, 0, 400, 100));
                // Scans column by column and stops at the first pixel whose red is below 128. The
                // white background has red 255, so only drawn label pixels can end the scan.
                bool drawn = false;
                for (int x = 0; x < 400 && !drawn; x++)
                    for (int y = 0; y < 100 && !drawn; y++)
                        drawn = bitmap.GetPixel(x, y).R < 128;
                Assert.True(drawn);
            }
        }

        [Fact]
        public void TheQuestionBeforeASignInThatReplacesTheDataHasItsTexts()
        {
            // Localization.Get is taken to return the id when it has no text, so each result must
            // differ from its id.
            Localization.Initialize(Configuration.Instance);
            Assert.NotEqual("Login.AskDeleteData", Localization.Get("Login.AskDeleteData"));
            Assert.NotEqual("Setup.DeleteData", Localization.Get("Setup.DeleteData"));
        }
    }
}
