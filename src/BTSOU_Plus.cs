/*
 * Starts a Windows Forms tool. Before the main window opens, it reads the registry for a .NET
 * Framework release number and checks that a fixed set of DLLs sits beside the executable. If
 * either check fails, it shows a dialog offering a download page and stops. Once the main form is
 * shown, it asks UpdateManager for update info and offers to apply a newer version. Plain data
 * classes hold user settings, per-source search rules, JSON field mappings and result rows. Every
 * dialog goes through CustomMessageBox, whose form builds its buttons, picks accept and cancel
 * buttons, and sizes itself to the measured message text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace BTSOU_Plus
{
    public partial class BTSOU_Plus : Form
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this instance exists when the
        /// status handler and the Shown handler below are attached.
        /// </summary>
        private readonly UpdateManager updateManager = new UpdateManager();

        public BTSOU_Plus()
        {
            InitializeComponent();
            // Subscribed in the constructor so the label already receives status text when the
            // fetch started from Shown reports progress.
            updateManager.OnStatusUpdate += status => toolStripStatusLabel_Status.Text = status;
            // ApplyUpdateAsync fetches and checks again by itself, so the user is asked here only.
            Shown += async (s, e) =>
            {
                // The three conditions short-circuit: a failed fetch skips the version check, and
                // when no newer version is reported no prompt appears. Because this runs on Shown,
                // the main window is already visible before any dialog opens.
                if (await updateManager.FetchUpdateInfoAsync() && updateManager.CheckForUpdate() &&
                    CustomMessageBox.Show($"发现新版本 {updateManager.Version}，是否更新？", "更新",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    await updateManager.ApplyUpdateAsync();
                }
            };
        }

        public partial class Settings
        {
            /// <summary>
            /// Starts empty, so a resource with no entry has no stored on/off state in this
            /// dictionary.
            /// </summary>
            public Dictionary<string, bool> ResourceEnabled { get; set; } = new Dictionary<string, bool>();
            public bool HKW { get; set; } = true;
            public bool Intelligence { get; set; } = true;
            public bool RemoveDuplicates { get; set; } = true;
            public string REPattern { get; set; } = "";
            public int ResultNumber { get; set; } = 20;
            public string SizeUnit { get; set; } = "GB";
            public string SortOption { get; set; } = "大小(GB) ↓";
            public string DownloaderFullPath { get; set; } = "";
            public List<string> KeywordHistory { get; set; } = new List<string>();
            public string LastSelectedDatabase { get; set; } = "";
            public int WindowLeft { get; set; } = -1;
            public int WindowTop { get; set; } = -1;
            public int WindowWidth { get; set; } = -1;
            public int WindowHeight { get; set; } = -1;
            public string LastUpdateVersion { get; set; } = "";
            public string PrivateSubscribeUrl { get; set; } = "";
        }

        public class ResourceConfig
        {
            public string Name { get; set; }
            public bool Enabled { get; set; }
            public bool NeedProxy { get; set; }
            public string SearchUrlTemplate { get; set; }
            public string ResultSeparator { get; set; }
            public string NextPageIndicator { get; set; }
            public string UseWebView2Raw { get; set; }
            public string LinkSelector { get; set; }
            public string TitleSelector { get; set; }
            public bool IsApi { get; set; }
            public string NavigationPage { get; set; }
            public string Container { get; set; }
            public bool FixedRules { get; set; }

            /// <summary>
            /// UseWebView2Raw holds up to two slash-separated flags, compared case-insensitively
            /// after trimming. For example "True/False" gives true here and false for
            /// DirectNavigate, while null or an empty string gives false for both.
            /// </summary>
            public bool UseWebView2Enabled => !string.IsNullOrEmpty(UseWebView2Raw) &&
                       UseWebView2Raw.Split('/')[0].Trim().Equals("True", StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// Reads the second slash-separated part, so a single value such as "True" gives false.
            /// A null raw value makes the lifted comparison null &gt; 1, which is false.
            /// </summary>
            public bool DirectNavigate => UseWebView2Raw?.Split('/').Length > 1 &&
                                     UseWebView2Raw.Split('/')[1].Trim().Equals("True", StringComparison.OrdinalIgnoreCase);
            /// <summary>
            /// Used as the encoding choice whenever the config does not set one.
            /// </summary>
            public string EncodeType { get; set; } = "UrlEncode";
        }


        public class ApiMapping
        {
            public string Name { get; set; }
            public string ListPath { get; set; }
            public string TitleField { get; set; }
            public string SizeField { get; set; }
            public string HashField { get; set; }
            public string DateField { get; set; }
            public string TotalField { get; set; }
            public string CodeField { get; set; }
            public string SuccessValue { get; set; }
            public string IdField { get; set; }
            public string DetailUrlTemplate { get; set; }
            public int PageSize { get; set; } = 20;
        }

        public class SearchResultItem
        {
            public string Title { get; set; }
            public string MagnetLink { get; set; }
            public string Size { get; set; }
            public string UpdateTime { get; set; }
            public string Popularity { get; set; }
            public string DetailUrl { get; set; }
        }

        /// <summary>
        /// The sequential Unicode layout matches the Windows RTL_OSVERSIONINFOW structure.
        /// szCSDVersion is marshalled inline as 128 UTF-16 characters, and dwOSVersionInfoSize must
        /// hold the marshalled size before the struct is passed to native code.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RTL_OSVERSIONINFOW
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
        }
    }

    public static class CustomMessageBox
    {
        /// <summary>
        /// Fills in the defaults and forwards with the first button as the default button.
        /// </summary>
        public static DialogResult Show(string text,
                                      string caption = "提示",
                                      MessageBoxButtons buttons = MessageBoxButtons.OK,
                                      MessageBoxIcon icon = MessageBoxIcon.None)
        {
            return Show(text, caption, buttons, icon, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Show(string text,
                                      string caption,
                                      MessageBoxButtons buttons,
                                      MessageBoxIcon icon,
                                      MessageBoxDefaultButton defaultButton)
        {
            // The form is disposed once the modal loop ends. ShowDialog returns the DialogResult
            // of the button that closed it, or Cancel when the window is closed from its title
            // bar.
            using (var form = new CustomMessageBoxForm(text, caption, buttons, icon, defaultButton))
            {
                return form.ShowDialog();
            }
        }
    }

    internal class CustomMessageBoxForm : Form
    {

        private readonly string _message;
        private readonly MessageBoxButtons _buttons;
        private readonly MessageBoxIcon _icon;
        private readonly MessageBoxDefaultButton _defaultButton;
        private DialogResult _result;

        private Label label_Message;
        private FlowLayoutPanel flowLayoutPanel_Buttons;

        private const int PaddingMargin = 20;
        private const int ButtonHeight = 30;
        private const int ButtonWidth = 75;
        private const int MaxFormWidth = 600;
        private const int MinFormWidth = 300;

        public CustomMessageBoxForm(string message,
                                  string caption,
                                  MessageBoxButtons buttons,
                                  MessageBoxIcon icon,
                                  MessageBoxDefaultButton defaultButton)
        {
            _message = message;
            _buttons = buttons;
            _icon = icon;
            _defaultButton = defaultButton;

            InitializeComponent();

            // 设置窗体属性
            this.Text = caption;
            // The label gets its text and font before sizing because AdjustSizeToContent measures
            // the message with this label font.
            label_Message.Text = message;
            label_Message.Font = new Font("微软雅黑", 10.5f, FontStyle.Regular);
            // SetupButtons must run before AdjustSizeToContent, which reads the height of the
            // button panel created here.
            SetupButtons();
            SetupIcon();
            //设置窗体大小
            AdjustSizeToContent();
        }


        /// <summary>
        /// The panel docks at the bottom and flows right to left, so the first button created sits
        /// at the far right. After the buttons are built, AcceptButton and CancelButton are chosen
        /// from the default-button option and the button set.
        /// </summary>
        private void SetupButtons()
        {
            // 初始化按钮面板
            flowLayoutPanel_Buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10),
                Margin = new Padding(0)
            };


            Button okButton = null;
            Button cancelButton = null;

            switch (_buttons)
            {
                case MessageBoxButtons.OK:
                    okButton = CreateButton("确定", DialogResult.OK);
                    break;

                case MessageBoxButtons.OKCancel:
                    okButton = CreateButton("确定", DialogResult.OK);
                    cancelButton = CreateButton("取消", DialogResult.Cancel);
                    break;

                case MessageBoxButtons.YesNo:
                    okButton = CreateButton("是", DialogResult.Yes);
                    // The No button is not kept in a variable. The panel's control list is the
                    // only way to reach it.
                    CreateButton("否", DialogResult.No);
                    break;

                case MessageBoxButtons.YesNoCancel:
                    okButton = CreateButton("是", DialogResult.Yes);
                    CreateButton("否", DialogResult.No);
                    cancelButton = CreateButton("取消", DialogResult.Cancel);
                    break;

                default:
                    okButton = CreateButton("确定", DialogResult.OK);
                    break;
            }

            // 设置默认按钮
            if (okButton != null)
            {
                // Controls are indexed in creation order, so for YesNo, Button2 selects No, and
                // for YesNoCancel, Button3 selects Cancel. For OK, which has one button, Button2
                // and Button3 fall through to the OK button.
                if (_defaultButton == MessageBoxDefaultButton.Button2 && flowLayoutPanel_Buttons.Controls.Count >= 2)
                {
                    AcceptButton = flowLayoutPanel_Buttons.Controls[1] as Button;
                }
                else if (_defaultButton == MessageBoxDefaultButton.Button3 && flowLayoutPanel_Buttons.Controls.Count >=3)
                {
                    AcceptButton = flowLayoutPanel_Buttons.Controls[2] as Button;
                }
                else
                {
                    AcceptButton = okButton;
                }
            }
            // Only OKCancel and YesNoCancel assign a cancel button, which the form triggers on
            // Escape.
            if (cancelButton != null)
            {
                CancelButton = cancelButton;
            }
            // 添加按钮面板到窗体
            Controls.Add(flowLayoutPanel_Buttons);
        }

        /// <summary>
        /// Adds the button to the panel as soon as it is created, which is why the panel's control
        /// order matches creation order in SetupButtons.
        /// </summary>
        private Button CreateButton(string text, DialogResult result)
        {
            var button = new Button
            {
                Text = text,
                DialogResult = result,
                Font = new Font("微软雅黑", 10.5f),
                Size = new Size(ButtonWidth, ButtonHeight),
                UseVisualStyleBackColor = true,
                Margin = new Padding(5, 0, 5, 0)
            };

            // A button with a DialogResult already ends a modal form when clicked. This handler
            // also stores the result in _result and calls Close.
            button.Click += (s, e) =>
            {
                _result = result;
                Close();
            };

            flowLayoutPanel_Buttons.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Only the four listed kinds change the form's title-bar icon. Enum aliases with the same
        /// values, such as Asterisk, Exclamation, Hand and Stop, match these cases too, and None
        /// keeps the default form icon.
        /// </summary>
        private void SetupIcon()
        {
            Icon icon = null;

            switch (_icon)
            {
                case MessageBoxIcon.Information:
                    icon = SystemIcons.Information;
                    break;
                case MessageBoxIcon.Warning:
                    icon = SystemIcons.Warning;
                    break;
                case MessageBoxIcon.Error:
                    icon = SystemIcons.Error;
                    break;
                case MessageBoxIcon.Question:
                    icon = SystemIcons.Question;
                    break;
            }

            if (icon != null)
            {
                this.Icon = icon;
            }
        }

        /// <summary>
        /// With the constants above, text is measured against a width of 600 − 2×20 = 560 pixels,
        /// and the form width is then clamped between 300 and 600.
        /// </summary>
        private void AdjustSizeToContent()
        {
            // 设置最大标签宽度
            int maxTextWidth = MaxFormWidth - PaddingMargin * 2;

            // 限制标签最大宽度并自动调整大小
            label_Message.MaximumSize = new System.Drawing.Size(maxTextWidth, 0);
            label_Message.AutoSize = true;


            // 计算理想的标签高度
            using (var g = CreateGraphics())
            {
                // Measuring against the width limit wraps long text, so it grows in height
                // rather than width.
                SizeF idealSize = g.MeasureString(_message, label_Message.Font, maxTextWidth);
                // Rounding up keeps the final partial pixel of the measured text inside the client
                // area.
                int idealTextHeight = (int)Math.Ceiling(idealSize.Height);
                // Example for the width clamp below: text measuring 180 wide gives 180 + 40 = 220,
                // raised to the 300 minimum. Text measuring 500 wide gives 540, and anything over
                // 560 ends at 600.
                int idealTextWidth = (int)Math.Ceiling(idealSize.Width);

                // 计算表单宽度（文本宽度 + 左右边距）
                int newFormWidth = Math.Min(Math.Max(idealTextWidth + PaddingMargin * 2, MinFormWidth), MaxFormWidth);

                // 如果文本宽度超过最大限制，使用最大宽度
                if (idealTextWidth > maxTextWidth)
                {
                    newFormWidth = MaxFormWidth;
                }

                // 计算按钮区域高度
                flowLayoutPanel_Buttons.PerformLayout();
                // PerformLayout makes the auto-sized panel compute its height now, before the form
                // is shown, so the value covers the 30-pixel buttons plus the panel's 10-pixel
                // padding.
                int buttonPanelHeight = flowLayoutPanel_Buttons.Height;

                // 计算总高度：上边距 + 文本高度 + 文本与按钮间距 + 按钮高度 + 下边距
                int newFormHeight = PaddingMargin + idealTextHeight + 15 + buttonPanelHeight + PaddingMargin;

                // 确保高度不超过屏幕的80%
                int maxScreenHeight = (int)(Screen.PrimaryScreen.WorkingArea.Height * 0.8);
                // Example: text 40 high with a 50-pixel panel gives 20 + 40 + 15 + 50 + 20 = 145.
                // On a working area 1000 pixels high, the cap is 800.
                if (newFormHeight > maxScreenHeight)
                {
                    newFormHeight = maxScreenHeight;
                }

                // 设置窗体大小
                this.ClientSize = new System.Drawing.Size(newFormWidth, newFormHeight);

                // 重新定位标签控件
                label_Message.Location = new Point(PaddingMargin, PaddingMargin);
            }
        }

        /// <summary>
        /// Sets up only the label and the fixed-dialog window style; the button panel is added
        /// later by SetupButtons. ResumeLayout(false) resumes layout without forcing an immediate
        /// pass, leaving sizing to the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label_Message = new Label();
            this.SuspendLayout();

            // 
            // label_Message
            // 
            this.label_Message.Location = new System.Drawing.Point(PaddingMargin, PaddingMargin);
            this.label_Message.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.label_Message.AutoSize = false;
            this.label_Message.TabIndex = 0;

            // 
            // CustomMessageBoxForm
            // 

            this.ClientSize = new System.Drawing.Size(440, 130);
            this.Controls.Add(this.label_Message);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }
    }
    
    static class Program
    {
        /// <summary>
        /// Windows Forms and its COM-based components require a single-threaded apartment on the UI
        /// thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Each check shows a dialog only on a path that returns false and ends Main. On
            // success no window has been created yet, which SetCompatibleTextRenderingDefault
            // requires.
            if (!CheckDotNetFramework())
            {
                return;
            }
            if (!CheckDependencies())
            {
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new BTSOU_Plus());
        }

        // 检测.NET Framework版本
        static bool CheckDotNetFramework()
        {
            try
            {
                // Reads the v4 Full setup key under HKEY_LOCAL_MACHINE. If the key is missing, no
                // 4.x Full install is recorded, and startup stops whether or not the user opens
                // the download page.
                using (var ndpKey = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    if (ndpKey == null)
                    {
                        var result = CustomMessageBox.Show(
                            "未检测到 .NET Framework 4.8 或更高版本。\n是否前往下载页面安装？",
                            "缺少 .NET Framework",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Error,
                            MessageBoxDefaultButton.Button1);

                        if (result == DialogResult.Yes)
                        {
                            OpenDownloadPage();
                        }
                        return false;
                    }

                    var releaseValue = ndpKey.GetValue("Release");
                    // Release must be stored as a DWORD that comes back boxed as an int. A missing
                    // value or one of another type goes to the else branch and blocks startup.
                    if (releaseValue != null && releaseValue is int releaseKey)
                    {
                        // .NET Framework 4.8 的 Release 值为 528040
                        if (releaseKey < 528040)
                        {
                            var result = CustomMessageBox.Show(
                                $"检测到 .NET Framework 版本较旧 (Release: {releaseKey})，" +
                                $"需要 .NET Framework 4.8 或更高版本。\n是否前往下载页面安装？",
                                ".NET Framework 版本过低",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Error);

                            if (result == DialogResult.Yes)
                            {
                                OpenDownloadPage();
                            }
                            return false;
                        }
                    }
                    else
                    {
                        var result = CustomMessageBox.Show(
                            "无法检测 .NET Framework 版本。\n请确保已安装 .NET Framework 4.8。\n是否前往下载页面？",
                            "版本检测失败",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Error);

                        if (result == DialogResult.Yes)
                        {
                            OpenDownloadPage();
                        }
                        return false;
                    }
                }
                // Reached only when Release is an int at or above the threshold.
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, for example denied registry access, also blocks startup after the
                // dialog.
                var result = CustomMessageBox.Show(
                    $"检查 .NET Framework 版本时出错：{ex.Message}\n是否前往下载页面？",
                    "错误",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Error);

                if (result == DialogResult.Yes)
                {
                    OpenDownloadPage();
                }
                return false;
            }
        }

        // 打开下载页面的方法
        static void OpenDownloadPage()
        {
            try
            {
                // UseShellExecute lets the shell open the address in the default browser instead
                // of treating it as an executable path.
                Process.Start(new ProcessStartInfo
                {
                    FileName =
                        "http://www.updates.example/u/UpData/BTSOU_Plus/4.8.html",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"无法打开浏览器: {ex.Message}", "错误", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Looks only in the application base directory and checks only that each file exists, not
        /// that it loads.
        /// </summary>
        static bool CheckDependencies()
        {
            // 检测dll是否齐全
            string currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            List<string> missingDlls = new List<string>();

            string[] requiredDlls = {
                    "WebView2Loader.dll",
                    "Microsoft.Web.WebView2.Core.dll",
                    "Microsoft.Web.WebView2.WinForms.dll",
                    "Newtonsoft.Json.dll",
                    "YamlDotNet.dll",
                    "RoamingHelper.dll"
                };

            foreach (string dll in requiredDlls)
            {
                // Every missing name is collected before any dialog, so a single message lists
                // them all, one per line.
                string dllPath = Path.Combine(currentDirectory, dll);
                if (!File.Exists(dllPath))
                {
                    missingDlls.Add(dll);
                }
            }

            if (missingDlls.Count > 0)
            {
                string missingList = string.Join("\n", missingDlls);
                var result = CustomMessageBox.Show(
                    $"程序缺少以下必需的依赖文件：\n\n{missingList}\n\n是否前往下载页面获取完整文件？",
                    "文件缺失",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Error);

                if (result == DialogResult.Yes)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName =
                                "https://www.updates.example/u/UpData/BTSOU_Plus/DllError.html",
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        CustomMessageBox.Show($"无法打开浏览器: {ex.Message}", "错误",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                // Startup stops whether or not the page opened.
                return false;
            }
            return true;
        }
    }
}
