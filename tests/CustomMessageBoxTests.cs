/*
 * Tests CustomMessageBox.Show and ResourceConfig. Each dialog test hands Ui.Run two lambdas: one
 * that calls Show, and one that receives the opened form. The second lambda reads what the form
 * offers, then ends the dialog by clicking a button or calling Close, and returns true. Show's
 * result and the form's values are copied into locals and asserted only after Ui.Run returns. The
 * last test needs no window: it checks how UseWebView2Raw is split into two flags.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BTSOU_Plus.Tests
{
    public class CustomMessageBoxTests
    {
        // The last button is clicked; Button3 with two buttons falls back to the first.
        [Theory]
        [InlineData(MessageBoxButtons.OK, MessageBoxDefaultButton.Button1, MessageBoxIcon.Information, "确定", "确定", null, DialogResult.OK)]
        [InlineData(MessageBoxButtons.OKCancel, MessageBoxDefaultButton.Button2, MessageBoxIcon.Warning, "确定 取消", "取消", "取消", DialogResult.Cancel)]
        [InlineData(MessageBoxButtons.YesNo, MessageBoxDefaultButton.Button3, MessageBoxIcon.Question, "是 否", "是", null, DialogResult.No)]
        [InlineData(MessageBoxButtons.YesNoCancel, MessageBoxDefaultButton.Button3, MessageBoxIcon.Error, "是 否 取消", "取消", "取消", DialogResult.Cancel)]
        public void ShowOffersTheButtonsAndReturnsTheOneClicked(MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton,
            MessageBoxIcon icon, string texts, string accept, string cancel, DialogResult clicked)
        {
            // These locals are filled inside the form callback and compared only after the dialog
            // has closed.
            string seenTexts = null, seenAccept = null, seenCancel = null;
            Icon seenIcon = null;
            var result = DialogResult.None;
            Ui.Run(() => result = CustomMessageBox.Show("内容", "标题", buttons, icon, defaultButton), form =>
            {
                var all = Ui.Buttons(form);
                seenTexts = string.Join(" ", all.Select(b => b.Text));
                // AcceptButton follows the default button. OKCancel with Button2 gives 取消, while
                // YesNo with Button3 has no third button and gives 是.
                seenAccept = (form.AcceptButton as Button)?.Text;
                // A CancelButton is expected only where a 取消 button exists, so the OK and YesNo
                // rows expect null.
                seenCancel = (form.CancelButton as Button)?.Text;
                seenIcon = form.Icon;
                all.Last().PerformClick();
                return true;
            });
            Assert.Equal(texts, seenTexts);
            Assert.Equal(accept, seenAccept);
            Assert.Equal(cancel, seenCancel);
            // Assert.Same checks identity, so the form's Icon must be the very SystemIcons
            // instance for that MessageBoxIcon, not an equal copy.
            var icons = new Dictionary<MessageBoxIcon, Icon>
            {
                [MessageBoxIcon.Information] = SystemIcons.Information, [MessageBoxIcon.Warning] = SystemIcons.Warning,
                [MessageBoxIcon.Question] = SystemIcons.Question, [MessageBoxIcon.Error] = SystemIcons.Error
            };
            Assert.Same(icons[icon], seenIcon);
            Assert.Equal(clicked, result);
        }

        // The height makes room for long text wrapped at 560 pixels. (Mono's Label itself draws one line.)
        [Fact]
        public void WindowFitsItsTextBetween300And600()
        {
            // Opens the one-argument Show overload, records the client size while the form is up,
            // then closes it.
            Size Measure(string text)
            {
                var size = Size.Empty;
                Ui.Run(() => CustomMessageBox.Show(text), form =>
                {
                    size = form.ClientSize;
                    form.Close();
                    return true;
                });
                return size;
            }
            var small = Measure("短");
            // Thirty repeats of a ten-character phrase give 300 characters, enough to reach the
            // width cap and force wrapping.
            var large = Measure(string.Concat(Enumerable.Repeat("很长的一段提示文字，", 30)));
            // The short text stays at the 300 minimum width and the long text stops at the 600
            // maximum.
            Assert.Equal(300, small.Width);
            Assert.Equal(600, large.Width);
            Assert.True(large.Height > small.Height + 60, $"{small} {large}");
        }

        [Theory]
        [InlineData("True/false", true, false)]
        [InlineData("False/True", false, true)]
        [InlineData("true", true, false)]
        [InlineData(null, false, false)]
        public void UseWebView2RawHoldsBothFlags(string raw, bool webView2, bool direct)
        {
            // "True/false" sets both flags, the first part for UseWebView2Enabled and the second
            // for DirectNavigate, with case ignored. A single value leaves DirectNavigate false,
            // and null leaves both false.
            var config = new BTSOU_Plus.ResourceConfig { UseWebView2Raw = raw };
            Assert.Equal(webView2, config.UseWebView2Enabled);
            Assert.Equal(direct, config.DirectNavigate);
        }
    }
}
