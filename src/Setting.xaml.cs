/*
 * A settings window that edits the static configure dictionary and IsAnyTime, which iOCR and
 * ExcelControl read. The constructor fills the fields from those values. Either button copies the
 * trimmed fields back through SaveAndClose, which also closes the window. Apply also requires
 * TemplateSign, APIKey and SecretKey, writes the settings to Configure.txt and then calls the
 * apply callback.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static BigAssistant.MainWindow;

namespace BigAssistant
{
    /// <summary>
    /// Setting.xaml 的交互逻辑
    /// </summary>
    public partial class Setting : Window
    {
        /// <summary>
        /// Application settings shared across classes and keyed by name. Token is filled at run
        /// time and is never written to Configure.txt.
        /// </summary>
        public static Dictionary<string, string> configure = new Dictionary<string, string>()
        {
            { "TemplateSign","" },
            { "APIKey",""            },
            { "SecretKey",""         },
            { "Token",""             },
            { "LowestScore",""       },
            { "TimeDeviation","" }
        };

        public static bool IsAnyTime;
        private Apply apply;
        ListBox Print;
        public Setting(Apply apply, ListBox listBox)
        {
            InitializeComponent();
            this.apply = apply;
            Print = listBox;
            TemplateSign.Text = configure["TemplateSign"];
            APIKey.Text = configure["APIKey"];
            SecretKey.Text = configure["SecretKey"];
            LowestScore.Text = configure["LowestScore"];
            TimeDeviation.Text = configure["TimeDeviation"];
            AnyTime.IsChecked = IsAnyTime;
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            SaveAndClose();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            SaveAndClose();

            // By this point the window is closed and configure is updated, so an empty required
            // field only skips the file write and the callback.
            if (TemplateSign.Text == "")
            {
                Print.Items.Add("Warning : TemplateSign is empty");
                return;
            }
            if (APIKey.Text == "")
            {
                Print.Items.Add("Warning : APIKey is empty");
                return;
            }
            if (SecretKey.Text == "")
            {
                Print.Items.Add("Warning : SecretKey is empty");
                return;
            }

            // The file is overwritten in UTF-16 as groups of three lines: key, value, then a blank
            // line. TimeDeviation is written only when IsAnyTime is set and the value is
            // non-empty.
            using (StreamWriter writer = new StreamWriter(Path.Combine(local,"Configure.txt"), false, Encoding.Unicode))
            {
                foreach (var setting in configure)
                {
                    if (setting.Key=="Token")
                    {
                        continue;
                    }
                    if (setting.Key=="TimeDeviation"&&(!IsAnyTime||setting.Value==""))
                    {
                        continue;
                    }
                    writer.WriteLine(setting.Key);
                    writer.WriteLine(setting.Value);
                    writer.WriteLine();
                }
            }

            apply();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }

        }

        private void SaveAndClose()
        {
            configure["TemplateSign"] = TemplateSign.Text.Trim();
            configure["APIKey"] = APIKey.Text.Trim();
            configure["SecretKey"] = SecretKey.Text.Trim();
            configure["LowestScore"] = LowestScore.Text.Trim();
            configure["TimeDeviation"] = TimeDeviation.Text.Trim();
            IsAnyTime = (bool)AnyTime.IsChecked;
            Close();
        }
    }
}
