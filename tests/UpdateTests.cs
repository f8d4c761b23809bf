using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BTSOU_Plus.Tests
{
    // No test may let ApplyUpdateAsync reach a newer version: under Mono it would replace the runtime.
    public class UpdateTests
    {
        private const string UpdateInfo = "版本号={0}\r\n链接=http://updates.example/u/Updata/BTSOU_Plus/BTSOU_Plus.exe\r\n";

        [Fact]
        public void MainWindowShowsTheFetchedVersionAndAsksOnce()
        {
            // Served once: a Yes would find no update info and move nothing.
            Host.UpdateInfo.Enqueue(string.Format(UpdateInfo, "9.9.9"));
            var questions = new List<string>();
            string status = null;
            Host.RunMain(form =>
            {
                if (!(form is BTSOU_Plus))
                {
                    questions.Add(form.Text + ": " + Ui.Message(form));
                    return Ui.Click(form, "否");
                }
                status = Ui.Status(form);
                if (questions.Count == 0) return false;
                form.Close();
                return true;
            });
            Assert.Equal(new[] { "更新: 发现新版本 9.9.9，是否更新？" }, questions);
            Assert.Equal("获取配置成功 (版本: 9.9.9)", status);
        }

        [Fact]
        public async System.Threading.Tasks.Task LineFeedUpdateInfoIsReadLineByLine()
        {
            // YamlAPI is there, so only the line ends show that MidStrEx took the rest of the text.
            Host.UpdateInfo.Enqueue(string.Format(UpdateInfo, "9.9.9").Replace("\r\n", "\n") + "YamlAPI=https://updates.example/api.yaml\n");
            var manager = new UpdateManager();
            Assert.True(await manager.FetchUpdateInfoAsync());
            Assert.True(manager.CheckForUpdate());
        }

        [Theory]
        [InlineData(null, "获取更新信息失败")]
        [InlineData("1.0.0", "当前已是最新版本")]
        public async System.Threading.Tasks.Task ApplyUpdateMovesNothingWithoutANewerVersion(string version, string last)
        {
            Assert.Empty(Host.UpdateInfo); // nothing newer left over from another test
            if (version != null) Host.UpdateInfo.Enqueue(string.Format(UpdateInfo, version));
            var manager = new UpdateManager();
            var statuses = new List<string>();
            manager.OnStatusUpdate += statuses.Add;
            Assert.False(await manager.ApplyUpdateAsync());
            Assert.Equal(last, statuses.Last());
        }
    }
}
