/*
 * Tests two UI contracts: grid length strings parse into a unit type and value and print back in a
 * normal form, and a base form raises its key event for keys pre-processed in a child text box.
 * The key test sends Enter and Delete to an editable box, then Delete again after making it
 * read-only.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Renvaren.UI;
using Xunit;

namespace MobileCrm.Tests
{
    public class DetailGridLengthTests
    {
        /// <summary>
        /// A bare star counts as one star, so "*" reads as 1 and prints as "1*".
        /// </summary>
        [Theory]
        [InlineData("auto", DetailGridUnitType.Auto, 0, "Auto")]
        [InlineData("*", DetailGridUnitType.Star, 1, "1*")]
        [InlineData("2*", DetailGridUnitType.Star, 2, "2*")]
        [InlineData("120", DetailGridUnitType.Pixel, 120, "120")]
        public void GridLengthsParseAndPrint(string text, DetailGridUnitType unit, int value, string printed)
        {
            var length = new DetailGridLength(text);
            Assert.Equal(unit, length.GridUnitType);
            Assert.Equal(value, length.Value);
            Assert.Equal(printed, length.ToString());
        }
    }

    public class FormKeyTests
    {
        // A form sees the keys pressed in it (Enter signs in on the login forms); Delete typed in an editable
        // text box only edits its text (the e-mail form's Delete runs on a read-only field).
        [Fact]
        public void TheFormSeesItsKeysButNotDeleteInAnEditableTextBox()
        {
            using (var form = new Renvaren.UI.WindowsMobile.BaseForm())
            {
                var box = new TextBox();
                form.Controls.Add(box);
                var keys = new List<int>();
                ((IFormKeyEvents)form).FormKeyDown += (s, e) => keys.Add(e.KeyData);
                foreach (var key in new[] { Keys.Enter, Keys.Delete })
                {
                    // 0x100 is the Windows WM_KEYDOWN message, with the key code as its wParam.
                    var msg = Message.Create(box.Handle, 0x100, (System.IntPtr)(int)key, System.IntPtr.Zero);
                    box.PreProcessMessage(ref msg);
                }
                box.ReadOnly = true;
                var del = Message.Create(box.Handle, 0x100, (System.IntPtr)(int)Keys.Delete, System.IntPtr.Zero);
                box.PreProcessMessage(ref del);
                // Enter (13) comes from the editable box, and Delete only from the read-only one.
                Assert.Equal(new[] { 13, (int)Keys.Delete }, keys);
            }
        }
    }
}
