using System.Windows;
using System.Windows.Input;

namespace ChatClientWPF
{
    public partial class NicknameWindow : Window
    {
        public string Nickname { get; private set; }

        public NicknameWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Обработка нажатия Enter в поле ввода имени.
        /// </summary>
        private void NicknameInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                ApplyNickname();
            }
        }

        /// <summary>
        /// Обработка нажатия на кнопку "Применить".
        /// </summary>
        private void ApplyNickname_Click(object sender, RoutedEventArgs e)
        {
            ApplyNickname();
        }

        /// <summary>
        /// Заполнение имени и закрытие окна.
        /// </summary>
        private void ApplyNickname()
        {
            // The trimmed value is stored even when it is rejected, so Nickname can hold an empty
            // string until a valid one is applied.
            Nickname = NicknameInput.Text.Trim();
            if (!string.IsNullOrWhiteSpace(Nickname))
            {
                // Setting DialogResult closes a modal window by itself, so ShowDialog in the
                // caller returns true.
                DialogResult = true; // Закрыть окно с положительным результатом
                Close();
            }
            else
            {
                // The window stays open on invalid input, so the caller sees true only for a
                // non-blank nickname.
                MessageBox.Show("Введите корректный никнейм.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
