/*
 * Wraps WPF MessageBox.Show with a fixed icon for errors, information, warnings and questions.
 * ShowException can first append the whole exception, with a timestamp, to a log file under the
 * local application data folder. Only IOException is swallowed while logging, so in that case the
 * box is still shown.
 */
using System;
using System.IO;
using System.Windows;

namespace RENDANOR.masp1.Shared
{
    /// <summary>
    /// Message boxes of the programs. Built into each WPF program, not into the library.
    /// </summary>
    public static class MessageBoxTools
    {
        /// <summary>
        /// Shows the exception's message; with logException, the whole exception is also
        /// appended to %LOCALAPPDATA%\RENDANOR\exceptions.log.
        /// </summary>
        public static void ShowException(Exception ex, bool logException = false)
        {
            if (logException)
            {
                try
                {
                    var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENDANOR");
                    // CreateDirectory does nothing if the folder already exists, so it can run on
                    // every call.
                    Directory.CreateDirectory(folder);
                    // The "o" format gives a sortable ISO 8601 timestamp, and formatting ex writes
                    // its full ToString text, stack trace included.
                    File.AppendAllText(Path.Combine(folder, "exceptions.log"), string.Format("{0:o} {1}{2}", DateTime.Now, ex, Environment.NewLine));
                }
                catch (IOException)
                {
                }
            }

            // The title is the exception type's short name, e.g. "FormatException".
            MessageBox.Show(ex.Message, ex.GetType().Name, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void ShowInformation(string title, string text)
        {
            MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static void ShowWarning(string title, string text)
        {
            MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public static MessageBoxResult ShowQuestion(string title, string text, MessageBoxButton button = MessageBoxButton.OKCancel)
        {
            // Callers compare the result with the OK result, so a closed box counts as cancel.
            return MessageBox.Show(text, title, button, MessageBoxImage.Question);
        }
    }
}
