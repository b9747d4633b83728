using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.IO;

namespace ChatClientWPF.Class
{
    public class Client
    {
        private TcpClient client;
        private NetworkStream stream;
        private string userName;
        private string logFilePath = "client_log.txt"; // Путь к файлу логов

        // События для уведомления GUI
        public event Action<string> OnMessageReceived;
        public event Action<string> OnErrorOccurred;

        /// <summary>
        /// Подключение к серверу с использованием имени пользователя.
        /// </summary>
        /// <param name="serverAddress">Адрес сервера (IP или домен)</param>
        /// <param name="serverPort">Порт сервера</param>
        /// <param name="nickname">Ник</param>
        public void Connect(string serverAddress, int serverPort, string nickname)
        {
            try
            {
                userName = nickname;
                // This constructor resolves and connects synchronously, so the UI thread blocks
                // until it succeeds or throws.
                client = new TcpClient(serverAddress, serverPort);
                stream = client.GetStream();
                LogMessage($"Connected to server {serverAddress}:{serverPort}");

                // A background thread does not keep the process alive after the main window
                // closes.
                Thread receiveThread = new Thread(ReceiveMessages) { IsBackground = true };
                receiveThread.Start(stream);

                // Raised on the caller's thread, before any server data, so this line is always
                // the first in the chat view.
                OnMessageReceived?.Invoke("Connected to server as " + userName);
            }
            catch (Exception ex)
            {
                LogMessage("Connection error: " + ex.Message);
                OnErrorOccurred?.Invoke("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Отправка сообщения с указанием имени пользователя.
        /// </summary>
        /// <param name="message">Текст сообщения</param>
        public void SendMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message) || !IsConnected) return;

            try
            {
                // The nickname is prepended here on every send, and a newline marks where the
                // message ends, so the server receives "name: text\n".
                string fullMessage = $"{userName}: {message}";
                byte[] data = Encoding.UTF8.GetBytes(fullMessage + "\n");
                stream.Write(data, 0, data.Length);
                LogMessage("Sent: " + fullMessage);
            }
            catch (Exception ex)
            {
                LogMessage("Error sending message: " + ex.Message);
                OnErrorOccurred?.Invoke("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Отключение от сервера.
        /// </summary>
        public void Disconnect()
        {
            // Checks client rather than IsConnected, which turns false once a send or read has
            // failed, so the socket of a broken connection is still closed.
            if (client != null)
            {
                // The field is cleared first, so the receive thread knows its stream was closed
                // on purpose.
                NetworkStream closing = stream;
                stream = null;
                closing?.Close();
                client.Close();
                LogMessage("Disconnected from server.");
            }
        }

        /// <summary>
        /// Получение сообщения от сервера.
        /// </summary>
        private void ReceiveMessages(object connection)
        {
            // Each Read returns whatever bytes have arrived, up to 1024, so one server message may
            // be split across reads or several merged into one. The text is gathered in pending
            // and each message is passed on once its newline has arrived. The decoder keeps the
            // first bytes of a multi-byte UTF-8 character cut at the boundary for the next Read.
            NetworkStream stream = (NetworkStream)connection;
            Decoder decoder = Encoding.UTF8.GetDecoder();
            byte[] data = new byte[1024];
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(data.Length)];
            string pending = "";
            try
            {
                while (true)
                {
                    int bytesRead = stream.Read(data, 0, data.Length);
                    if (bytesRead == 0)
                    {
                        break; // Сервер закрыл соединение
                    }

                    pending += new string(chars, 0, decoder.GetChars(data, 0, bytesRead, chars, 0));
                    int end;
                    while ((end = pending.IndexOf('\n')) >= 0)
                    {
                        string message = pending.Substring(0, end);
                        pending = pending.Substring(end + 1);
                        OnMessageReceived?.Invoke(message); // Отправка сообщения в GUI
                        LogMessage("Received: " + message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Closing the stream in Disconnect makes the blocked Read throw; that shutdown ends
                // quietly, and only a connection that breaks on its own is reported.
                if (stream != this.stream) return;
                LogMessage("Error receiving message: " + ex.Message);
                OnErrorOccurred?.Invoke("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Логирование сообщений в файл.
        /// </summary>
        /// <param name="message">Сообщение для записи в лог</param>
        private void LogMessage(string message)
        {
            try
            {
                string logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {message}";
                // The relative path resolves against the current working directory. Send and
                // receive threads can write at the same time, and a failed append is dropped
                // silently.
                File.AppendAllText(logFilePath, logEntry + Environment.NewLine);
            }
            catch
            {
                // Игнорируем ошибки логирования
            }
        }

        /// <summary>
        /// Свойство, проверяющее подключение к серверу.
        /// </summary>
        public bool IsConnected => client?.Connected ?? false;
    }
}
