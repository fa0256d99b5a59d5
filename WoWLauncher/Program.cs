using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WoWLauncher
{
    internal static class PipeKeyFix
    {
        private static bool _installed;

        public static void Install()
        {
            // Repeated calls must not register a second class handler, which would insert two
            // pipes per keystroke.
            if (_installed)
            {
                return;
            }
            _installed = true;
            // Registered on Window with handledEventsToo true, so the handler still runs when a
            // control has already marked the key handled.
            EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown), true);
        }

        private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!IsPipeCombination(e))
            {
                return;
            }

            if (Keyboard.FocusedElement is TextBox textBox && !textBox.IsReadOnly)
            {
                int start = textBox.SelectionStart;
                int length = textBox.SelectionLength;
                string text = textBox.Text ?? string.Empty;
                // Replaces any selection with the pipe, like normal typing.
                textBox.Text = text.Remove(start, length).Insert(start, "|");
                textBox.CaretIndex = start + 1;
                textBox.SelectionLength = 0;
                e.Handled = true;
                return;
            }

            if (Keyboard.FocusedElement is PasswordBox passwordBox)
            {
                // PasswordBox exposes no caret position, so the pipe is always appended at the
                // end.
                passwordBox.Password += "|";
                e.Handled = true;
            }
        }

        private static bool IsPipeCombination(KeyEventArgs e)
        {
            ModifierKeys modifiers = Keyboard.Modifiers;
            // AltGr arrives as Control plus Alt, so both flags must be set.
            bool altGr = (modifiers & ModifierKeys.Control) != 0 && (modifiers & ModifierKeys.Alt) != 0;
            bool shift = (modifiers & ModifierKeys.Shift) != 0;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;

            if (altGr && (key == Key.D1 || key == Key.NumPad1 || key == Key.OemBackslash || key == Key.OemPipe))
            {
                return true;
            }

            return shift && key == Key.OemPipe;
        }
    }

    internal static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                return new App { ShutdownMode = ShutdownMode.OnMainWindowClose }.Run();
            }
            catch (Exception ex)
            {
                // Logging failure is swallowed so the crash still returns -1 instead of throwing
                // again.
                try
                {
                    string logPath = Path.Combine(AppContext.BaseDirectory, "launcher_boot.log");
                    File.AppendAllText(logPath, ex?.ToString() + Environment.NewLine);
                }
                catch
                {
                }
                return -1;
            }
        }
    }
}
