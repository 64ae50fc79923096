/*
 * Loads the key and value lines of Configure.txt into the shared configure table at start-up, and
 * fetches an access token once both keys are set. Setting_Click reopens the settings with GetToken
 * as its callback, and Select_Click fills the static Folder. Run_Click needs Folder, a non-empty
 * configure["Token"] and Score.xlsx beside the program, then runs ExcelControl on a pool task.
 * Status messages all go to the Print list.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using static BigAssistant.Setting;

namespace BigAssistant
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Called by Setting after Apply has written Configure.txt.
        /// </summary>
        public delegate void Apply();

        /// <summary>
        /// The screenshot folder chosen through Select; null until then.
        /// </summary>
        public static DirectoryInfo Folder;

        /// <summary>
        /// The program's own folder, which holds Configure.txt and Score.xlsx.
        /// </summary>
        public static string local = AppDomain.CurrentDomain.BaseDirectory;

        public MainWindow()
        {
            InitializeComponent();
            string path = Path.Combine(local, "Configure.txt");
            if (!File.Exists(path))
            {
                Print.Items.Add("Warning : Setting is empty, enter it through Setting");
                return;
            }
            // Each entry is a key line, a value line and a blank line, as Setting.Apply_Click writes it.
            string[] lines = File.ReadAllLines(path, Encoding.Unicode);
            // The i + 1 bound drops a last key that has no value line: with 7 lines, i runs 0, 3,
            // 6 and stops at 6 because 7 < 7 fails.
            for (int i = 0; i + 1 < lines.Length; i += 3)
            {
                configure[lines[i]] = lines[i + 1];
                // TimeDeviation is written only in any-time mode.
                if (lines[i] == "TimeDeviation")
                {
                    IsAnyTime = true;
                }
            }
            if (configure["APIKey"] != "" && configure["SecretKey"] != "")
            {
                GetToken();
            }
        }

        private void GetToken()
        {
            try
            {
                var token = AccessToken.GetToken(configure["APIKey"], configure["SecretKey"]);
                // A refused key pair comes back without access_token, so the service's
                // error_description is shown and the stored token is left as it was.
                if (token.access_token == null)
                {
                    Print.Items.Add("Error : " + token.error_description);
                    return;
                }
                configure["Token"] = token.access_token;
                Print.Items.Add("Token received");
            }
            catch (Exception ex)
            {
                // Thrown failures are reported by the message of the innermost exception.
                Print.Items.Add("Error : " + ex.GetBaseException().Message);
            }
        }

        private void Setting_Click(object sender, RoutedEventArgs e)
        {
            // GetToken fits the parameterless Apply delegate, and ShowDialog keeps this window
            // blocked until the dialog closes.
            new Setting(GetToken, Print).ShowDialog();
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Folder = new DirectoryInfo(dialog.SelectedPath);
                    Print.Items.Add(Folder.GetFiles().Length + " files in " + Folder.FullName);
                }
            }
        }

        private void Run_Click(object sender, RoutedEventArgs e)
        {
            string path = Path.Combine(local, "Score.xlsx");
            if (Folder == null)
            {
                Print.Items.Add("Warning : No folder selected");
                return;
            }
            if (configure["Token"] == "")
            {
                Print.Items.Add("Warning : No token");
                return;
            }
            if (!File.Exists(path))
            {
                Print.Items.Add("Error : " + path + " not found");
                return;
            }
            // Read here on the UI thread, because WPF controls may not be touched from the pool
            // thread; a null IsChecked counts as false.
            bool debug = Debug.IsChecked == true;
            Task.Run(() =>
            {
                string message = "Done";
                try
                {
                    // A missing or unparsable TimeDeviation leaves hours at 0, so no shift is
                    // applied.
                    double.TryParse(configure["TimeDeviation"], out double hours);
                    // The day comes from whichever file GetFiles lists first. A file written
                    // Sunday 23:00 with hours = 2 becomes Monday 01:00, so ScreenshotDay is 1,
                    // with Sunday as 0. An empty folder throws here and is reported as an error.
                    var excel = new ExcelControl(path)
                    {
                        DebugFlag = debug,
                        ScreenshotDay = (int)Folder.GetFiles()[0].LastWriteTime.AddHours(hours).DayOfWeek
                    };
                    excel.DataIOCR(Print);
                }
                catch (Exception ex)
                {
                    message = "Error : " + ex.Message;
                }
                // The task runs off the UI thread, so the one final message, Done or the error, is
                // added through Print's dispatcher.
                Print.Dispatcher.Invoke(new Action(() => Print.Items.Add(message)));
            });
        }
    }
}
