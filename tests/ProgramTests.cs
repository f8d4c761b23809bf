/*
 * Tests program startup by running Main through Host.RunMain, which hands each opened form to a
 * callback. A normal start opens only the main window. A .NET Framework release that is missing,
 * too old or stored as text, or a missing RoamingHelper.dll, each raise a dialog, and answering 是
 * opens a download page. Host.SetRelease, Host.Browser and the moved dll change shared state, so
 * each test restores it in finally. A reflection test checks the marshalled size of
 * RTL_OSVERSIONINFOW.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace BTSOU_Plus.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartPassesBothChecksAndOpensTheMainWindow()
        {
            string title = null, status = null;
            var dialogs = new List<string>();
            Host.RunMain(form =>
            {
                // Any form other than the main window is a startup dialog. Recording it lets the
                // test prove that none appeared.
                if (!(form is BTSOU_Plus))
                {
                    dialogs.Add(form.Text);
                    form.Close();
                    return true;
                }
                // No update info is served, so the check fails and the window stays.
                status = Ui.Status(form);
                // Returning false leaves the main window open until its status shows the config
                // failure, because it may first read 就绪.
                if (!status.StartsWith("获取配置失败: ")) return false;
                title = form.Text;
                form.Close();
                return true;
            });
            Assert.StartsWith("获取配置失败: ", status);
            Assert.Empty(dialogs);
            Assert.Equal("BTSOU_Plus", title);
        }

        [Fact]
        public void OsVersionInfoHoldsItsServicePackTextAsWideCharacters()
        {
            var type = typeof(BTSOU_Plus).GetNestedType("RTL_OSVERSIONINFOW", BindingFlags.NonPublic);
            // Five 4-byte fields plus 128 two-byte characters make 276 bytes; one-byte characters
            // would give 148.
            Assert.Equal(5 * 4 + 128 * 2, Marshal.SizeOf(type)); // OSVERSIONINFOW's size, as dwOSVersionInfoSize takes it
        }

        [Theory]
        [InlineData(null, true, "缺少 .NET Framework", "未检测到 .NET Framework 4.8 或更高版本。")]
        [InlineData(461808, true, ".NET Framework 版本过低", "检测到 .NET Framework 版本较旧 (Release: 461808)")]
        [InlineData("528040", false, "版本检测失败", "无法检测 .NET Framework 版本。")]
        public void DotNetCheckEndsStartupAndYesOffersTheDownloadPage(object release, bool browser, string caption, string text)
        {
            const string page = "http://www.updates.example/u/UpData/BTSOU_Plus/4.8.html";
            // Release is typed as object so one theory covers null, an int and a string. The
            // string "528040" fails detection even though that number passes when stored as an
            // int.
            Host.SetRelease(release);
            // A null browser makes opening the page fail, which adds a second error dialog.
            Host.Browser(browser ? page : null);
            List<string> seen;
            try
            {
                seen = RunMainAnsweringYes(caption);
            }
            finally
            {
                Host.SetRelease(528040); // as in stubs/registry
            }
            // Only the start is compared, so the message may carry more text after it.
            Assert.StartsWith(caption + ": " + text, seen[0]);
            if (browser)
            {
                Assert.Single(seen);
                Assert.Equal(page + "\n", Host.Opened());
            }
            else
            {
                Assert.Equal(2, seen.Count);
                Assert.StartsWith("错误: 无法打开浏览器: ", seen[1]);
            }
        }

        [Fact]
        public void MissingFileIsListedAndYesOffersTheDllErrorPage()
        {
            const string page = "https://www.updates.example/u/UpData/BTSOU_Plus/DllError.html";
            Host.Browser(page);
            // The dll is moved aside so it looks missing, and the finally block moves it back for
            // later tests.
            var dll = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "RoamingHelper.dll");
            List<string> seen;
            File.Move(dll, dll + ".away");
            try
            {
                seen = RunMainAnsweringYes("文件缺失");
            }
            finally
            {
                File.Move(dll + ".away", dll);
            }
            // The message lists each missing file between blank lines, and it is the only dialog
            // shown.
            Assert.Equal(new[] { "文件缺失: 程序缺少以下必需的依赖文件：\n\nRoamingHelper.dll\n\n是否前往下载页面获取完整文件？" }, seen);
            Assert.Equal(page + "\n", Host.Opened());
        }

        /// <summary>Runs the program, answers Yes to the dialog titled caption and closes every other window.</summary>
        private static List<string> RunMainAnsweringYes(string caption)
        {
            var seen = new List<string>();
            Host.RunMain(form =>
            {
                // The main window is recorded with an empty message, since only dialogs carry one.
                seen.Add(form.Text + ": " + (form is BTSOU_Plus ? "" : Ui.Message(form)));
                // The click's result becomes the callback's return value.
                if (form.Text == caption) return Ui.Click(form, "是");
                form.Close();
                return true;
            });
            return seen;
        }
    }
}
