using ChatClientWPF.Class;
using System;
using System.Configuration;
using System.Windows;
using System.Windows.Input;

namespace ChatClientWPF
{
    public partial class MainWindow : Window
    {
        private Client client;

        public MainWindow()
        {
            InitializeComponent();

            client = new Client();
            client.OnMessageReceived += UpdateChat;
            client.OnErrorOccurred += ShowError;

            // Запрос никнейма у пользователя при запуске
            var nicknameWindow = new NicknameWindow();
            // ShowDialog blocks the constructor until the nickname window closes, so the main
            // window is not shown before a nickname exists.
            if (nicknameWindow.ShowDialog() == true)
            {
                NicknameDisplay.Text = $"Никнейм: {nicknameWindow.Nickname}";
            }
            else
            {
                // Если никнейм не был введён, закрываем окно
                this.Close();
                // Returning skips Connect, so a cancelled dialog never opens a connection;
                // OnClosed still calls Disconnect, which does nothing while not connected.
                return;
            }

            // Подключаемся к серверу с выбранным никнеймом
            client.Connect(ConfigurationManager.AppSettings["ServerAddress"], 8080, nicknameWindow.Nickname);
        }

        /// <summary>
        /// Обновление чата при получении новых сообщений.
        /// </summary>
        private void UpdateChat(string message)
        {
            // Обновляем интерфейс в UI потоке
            this.Dispatcher.Invoke(() =>
            {
                // Both handlers run on the receive thread, so UI access has to be marshalled
                // through the Dispatcher.
                MessageDisplay.AppendText($"{message}\n");
            });
        }

        /// <summary>
        /// Отображение ошибки в интерфейсе.
        /// </summary>
        private void ShowError(string error)
        {
            this.Dispatcher.Invoke(() =>
            {
                MessageBox.Show(error, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            });
        }

        /// <summary>
        /// Обработка нажатия клавиатуры в поле ввода сообщения.
        /// </summary>
        private void MessageInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return sends; the text is trimmed and empty input is ignored in SendMessage.
            if (e.Key == Key.Return)
            {
                SendMessage();
            }
        }

        /// <summary>
        /// Отправка сообщения по кнопке.
        /// </summary>
        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            SendMessage();
        }

        /// <summary>
        /// Метод для отправки текущего сообщения.
        /// </summary>
        private void SendMessage()
        {
            string message = MessageInput.Text.Trim();
            if (!string.IsNullOrEmpty(message))
            {
                client.SendMessage(message);
                // The input is cleared even if the send failed, because Client reports errors
                // through the event rather than by throwing.
                MessageInput.Clear();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Called after base.OnClosed so the socket is released when the window closes for any
            // reason.
            client.Disconnect();
        }
    }
}
