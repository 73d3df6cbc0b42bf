/*
 * Hosts a remote operator web page in a maximized WinForms window and adds a desktop alarm sound
 * to it. After each successful navigation, a script runs in the page every two seconds. It counts
 * the red alarm cards and posts a message when their number grows, and the message handler plays a
 * WAV file or a system sound. The sound switch is stored as "1" or "0" in a text file. A failed
 * navigation replaces the page with an inline notice, and closing the window asks for
 * confirmation.
 */
using System;
using System.Windows.Forms;
using System.Media;
using System.IO;
using System.Drawing;

namespace NorlaRex
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Run blocks until the main form closes, so the process lives exactly as long as the
            // console window.
            Application.Run(new MainForm());
        }
    }

    public class MainForm : Form
    {
        private Microsoft.Web.WebView2.WinForms.WebView2 webView;
        private SoundPlayer? alarmSound;
        private bool isSoundEnabled = true;
        private string settingsFile = "pcn_settings.txt";
        private string operatorUrl = "https://app.monitoring.example/operator.php";

        public MainForm()
        {
            this.Text = "Lanvonix ПЦН — АРМ Оператора";
            this.WindowState = FormWindowState.Maximized;
            // The handler is attached before anything else so that every way of closing the window
            // goes through the confirmation dialog.
            this.FormClosing += MainForm_FormClosing;
            
            // Загружаем иконку (если файла нет, форма стартует без иконки)
            if (File.Exists("ico.ico"))
            {
                this.Icon = new Icon("ico.ico");
            }

            // Читаем сохраненную настройку звука
            if (File.Exists(settingsFile))
            {
                // A missing file keeps the default of enabled, but any content other than "1"
                // after trimming, including an empty file, turns the sound off.
                isSoundEnabled = File.ReadAllText(settingsFile).Trim() == "1";
            }

            // Инициализируем движок звука
            if (File.Exists("alarm.wav"))
            {
                // Relative file names here and above resolve against the process working
                // directory, not necessarily the executable's folder. Without the file, alarmSound
                // stays null and the handler falls back to the system sound.
                alarmSound = new SoundPlayer("alarm.wav");
            }

            // The menu is added before the browser so that docking leaves the strip at the top and
            // the browser fills the rest.
            InitializeMenu();
            InitializeWebView();
        }

        private void InitializeMenu()
        {
            MenuStrip menu = new MenuStrip
            {
                BackColor = System.Drawing.Color.FromArgb(17, 24, 39),
                ForeColor = System.Drawing.Color.White
            };

            ToolStripMenuItem settingsMenu = new ToolStripMenuItem("Настройки программы");
            
            ToolStripMenuItem soundToggle = new ToolStripMenuItem("Звуковое оповещение о тревогах")
            {
                CheckOnClick = true,
                Checked = isSoundEnabled
            };
            soundToggle.CheckedChanged += (s, e) => 
            {
                isSoundEnabled = soundToggle.Checked;
                // Every toggle rewrites the whole settings file, so the choice survives restarts.
                File.WriteAllText(settingsFile, isSoundEnabled ? "1" : "0");
            };

            ToolStripMenuItem reloadButton = new ToolStripMenuItem("Перезагрузить страницу", null, (s, e) =>
            {
                // The notice page is a string document at about:blank; reloading it would bring back
                // only the notice, so the operator page is requested again instead.
                if (webView.Source?.AbsoluteUri == "about:blank")
                {
                    webView.Source = new Uri(operatorUrl);
                }
                else
                {
                    webView.Reload();
                }
            });

            settingsMenu.DropDownItems.Add(soundToggle);
            menu.Items.Add(settingsMenu);
            menu.Items.Add(reloadButton);
            
            this.MainMenuStrip = menu;
            this.Controls.Add(menu);
        }

        private async void InitializeWebView()
        {
            webView = new Microsoft.Web.WebView2.WinForms.WebView2
            {
                Dock = DockStyle.Fill
            };
            this.Controls.Add(webView);
            // Bringing the filled control to the front makes it dock last in WinForms, so it takes
            // only the space the menu strip leaves.
            webView.BringToFront();

            // CoreWebView2 is null until this completes, so handlers are attached afterwards and
            // before Source is set, which lets them see the first navigation.
            await webView.EnsureCoreWebView2Async(null);

            // Обработчик ошибок загрузки
            webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;

            // Прослушиваем сообщения от сайта о новых тревогах
            webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

            // Стартуем на рабочем URL пульта оператора
            webView.Source = new Uri(operatorUrl);
        }

        private void CoreWebView2_NavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                // ЕСЛИ ИНТЕРНЕТ ОТВАЛИЛСЯ — РИСУЕМ КРАСИВУЮ ЗАГЛУШКУ
                string htmlError = @"
                <html><body style='background:#090d16; color:#f3f4f6; font-family:sans-serif; display:flex; flex-direction:column; justify-content:center; align-items:center; height:100vh; margin:0;'>
                    <svg width='64' height='64' viewBox='0 0 24 24' fill='none' stroke='#ef4444' stroke-width='2' style='margin-bottom:20px;'><path d='M10.29 3.86L1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z'></path><line x1='12' y1='9' x2='12' y2='13'></line><line x1='12' y1='17' x2='12.01' y2='17'></line></svg>
                    <h1 style='color:#ef4444; margin:0 0 10px 0;'>Связь с сервером потеряна</h1>
                    <p style='color:#9ca3af; margin-bottom:30px;'>Проверьте подключение к интернету или доступность сервера Lanvonix.</p>
                    <button onclick='window.location.href=""" + operatorUrl + @"""' style='padding:12px 24px; background:#3b82f6; color:#fff; border:none; border-radius:6px; cursor:pointer; font-weight:bold; font-size:16px;'>Повторить попытку</button>
                </body></html>";
                
                // The early return keeps the alarm script from being injected into the notice. The
                // button on the notice navigates back to the operator URL.
                webView.CoreWebView2.NavigateToString(htmlError);
                return;
            }

            // Внедряем мониторинг
            string script = @"
                    let lastAlarmCount = 0;
                    setInterval(function() {
                        // Ищем красные карточки тревог со статусом ПРИНЯТЬ
                        const currentAlarms = document.querySelectorAll('.feed-card[style*=""rgba(239, 68, 68""] button.btn-take').length;
                        if (currentAlarms > lastAlarmCount) {
                            window.chrome.webview.postMessage('NEW_ALARM');
                        }
                        lastAlarmCount = currentAlarms;
                    }, 2000);
                ";
            // The script runs once per completed page load, and a new page starts with a fresh
            // counter. The task is not awaited, so script errors are not seen here. Only growth
            // triggers a message: 2 to 3 cards posts, 3 to 1 posts nothing but lowers the
            // baseline, so a later 1 to 2 posts again.
            webView.CoreWebView2.ExecuteScriptAsync(script);
        }

        private void CoreWebView2_WebMessageReceived(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            // A null result becomes an empty string, so the comparison below simply fails for it.
            string message = e.TryGetWebMessageAsString() ?? "";
            if (message == "NEW_ALARM")
            {
                // The switch is read when each message arrives, so a change in the menu applies to
                // the next alarm without reloading.
                if (isSoundEnabled)
                {
                    if (alarmSound != null)
                    {
                        alarmSound.Play();
                    }
                    else
                    {
                        SystemSounds.Exclamation.Play();
                    }
                }
            }
        }

        private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // Защита от случайного закрытия окна
            DialogResult result = MessageBox.Show(
                "Вы уверены, что хотите закрыть пульт оператора?\nКонтроль за объектами будет прекращен.", 
                "Подтверждение выхода", 
                MessageBoxButtons.YesNo, 
                MessageBoxIcon.Warning);
            
            if (result == DialogResult.No)
            {
                // Cancelling keeps the form and the page running, and answering Yes lets the close
                // go ahead.
                e.Cancel = true;
            }
        }
    }
}
