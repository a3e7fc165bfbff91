/*
 * A window that shows the lines of an IConsoleContent and runs typed commands by name against the
 * public static methods of ConsoleCommands. The constructor redirects System.Console output
 * through LinesWriter, so each newline-ended text a command writes becomes a Secret line on the
 * same content. Window_Loaded binds the list to the content's Lines and subscribes to their
 * changes, and Window_Unloaded undoes both, so the two must stay paired. Pressing Enter in the
 * combo box clears it, scrolls down, and dispatches the text through ExecuteCommand. Window bounds
 * are restored on load and saved on each deactivation under the key "console".
 */
using TalroNix.OnePassword.Console;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Represents the window that displays application-level diagnostics and other low-level information.
    /// </summary>
    internal partial class ConsoleWindow : Window
    {
        private readonly IConsoleContent ConsoleControl;

        public ConsoleWindow(IConsoleContent consoleControl)
        {
            // Null is rejected here, before output is redirected to it.
            ConsoleControl = consoleControl ?? throw new ArgumentNullException(nameof(consoleControl));
            // Commands write with System.Console, which a windowed program has no console for.
            System.Console.SetOut(new LinesWriter(consoleControl));

            InitializeComponent();
        }

        /// <summary>
        /// Hands each written line to the console as a secret line: shown, never logged.
        /// </summary>
        private sealed class LinesWriter : TextWriter
        {
            private readonly IConsoleWriter Writer;
            /// <summary>
            /// Holds the characters of the current line until its newline arrives.
            /// </summary>
            private readonly StringBuilder Line = new StringBuilder();

            public LinesWriter(IConsoleWriter writer) => Writer = writer;

            /// <summary>
            /// TextWriter declares Encoding abstract; this writer never converts text to bytes.
            /// </summary>
            public override Encoding Encoding => Encoding.Unicode;

            /// <summary>
            /// Only Write(char) is overridden, because TextWriter's other Write and WriteLine
            /// overloads end up calling it. Text without a final '\n' stays buffered and is not
            /// shown yet.
            /// </summary>
            public override void Write(char value)
            {
                if (value != '\n')
                    Line.Append(value);
                else
                {
                    // The '\r' of a "\r\n" line ending is trimmed, so "ok\r\n" becomes the line
                    // "ok".
                    Writer.Secret(Line.ToString().TrimEnd('\r'));
                    Line.Clear();
                }
            }
        }

        #region Event handlers

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            App.Current.RestoreBounds(this, "console");
            LinesList.ItemsSource = ConsoleControl.Lines;
            ConsoleControl.Lines.CollectionChanged += Lines_CollectionChanged;
            // The list holds the sorted names of the public static methods declared directly on
            // ConsoleCommands, which is the same set that ExecuteCommand looks up.
            CommandComboBox.ItemsSource = typeof(ConsoleCommands).GetTypeInfo().GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly).Select(x => x.Name).OrderBy(x => x).ToList();
            CommandComboBox.Focus();

            ScrollViewer.ScrollToBottom();
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clearing ItemsSource and removing the handler drop the references that Lines, held
            // by ConsoleControl, would otherwise keep to this window.
            LinesList.ClearValue(ItemsControl.ItemsSourceProperty);
            ConsoleControl.Lines.CollectionChanged -= Lines_CollectionChanged;
        }

        private void Lines_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // This is measured before layout grows the extent for the new line. It is true only
            // when the view already sits at the bottom, e.g. offset 400 + viewport 200 >= extent
            // 600. A user who has scrolled up is left in place.
            var keepScrolledDown = ScrollViewer.VerticalOffset + ScrollViewer.ViewportHeight >= ScrollViewer.ExtentHeight;

            if (keepScrolledDown)
            {
                // The scroll is deferred at Background priority so it runs after layout has made
                // room for the new line.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)ScrollViewer.ScrollToBottom);
            }
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            App.Current.SaveBounds(this, "console");
        }

        private void TextBlock_Loaded(object sender, RoutedEventArgs e)
        {
            // Content that can render itself gets the TextBlock. Other content shows its ToString,
            // and null content shows "". A data context that is not a ConsoleLine clears the text.
            if (sender is TextBlock textBlock)
            {
                if (textBlock.DataContext is ConsoleLine consoleLine)
                {
                    if (consoleLine.Content is IConsoleLineRenderer renderer)
                    {
                        renderer.Render(textBlock);
                    }
                    else
                    {
                        textBlock.Text = consoleLine.Content?.ToString() ?? "";
                    }
                }
                else
                {
                    textBlock.ClearValue(TextBlock.TextProperty);
                }
            }
        }

        private void ComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                switch (e.Key)
                {
                    case Key.Enter:
                        // The text is read before the box is cleared, so the command runs with
                        // what was typed.
                        var text = comboBox.Text;
                        comboBox.Text = "";
                        ScrollViewer.ScrollToBottom();
                        ExecuteCommand(text);
                        break;

                    case Key.Escape:
                        // Escape is consumed only when it clears text. With an empty box it stays
                        // unhandled, so it can reach other handlers such as Window_KeyDown.
                        if (comboBox.Text != "")
                        {
                            comboBox.Text = "";
                            e.Handled = true;
                        }
                        break;
                }
            }
        }

        private void ClearConsole_Click(object sender, RoutedEventArgs e)
        {
            ConsoleControl.Clear();
        }

        private void DecreaseFont_Click(object sender, RoutedEventArgs e)
        {
            // Each click changes the font size by one, and the size stays within 8 to 18.
            if (FontSize > 8)
                FontSize--;
        }

        private void IncreaseFont_Click(object sender, RoutedEventArgs e)
        {
            if (FontSize < 18)
                FontSize++;
        }

        private void ScrollToBottom_Click(object sender, RoutedEventArgs e)
        {
            ScrollViewer.ScrollToBottom();
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.DataContext != null)
            {
                The.AppHost.CopyToClipboard(menuItem.DataContext.ToString());
            }
        }

        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            // Each line contributes its ToString, one per row, under a tab-separated header row.
            The.AppHost.CopyToClipboard("Type\tTimestamp\tAt\tThread name\tThread id\tMessage\n" + string.Join("\n", ConsoleControl.Lines));
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Ctrl+` and Escape both hand focus back through ActivatePreviousWindow.
                case Key.OemTilde when Keyboard.Modifiers == ModifierKeys.Control:
                case Key.Escape:
                    ActivatePreviousWindow();
                    e.Handled = true;
                    break;

                case Key.W when Keyboard.Modifiers == ModifierKeys.Control:
                    e.Handled = true;
                    this.Close();
                    break;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Activates the first entry of Application.Current.Windows, if there is one. It is
        /// deferred at Background priority so it runs after the current key event is finished.
        /// </summary>
        private void ActivatePreviousWindow()
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                var mainWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault();
                mainWindow?.Activate();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Splits the input at its first space into a command name and a trimmed argument string.
        /// For example, "  Find  foo bar " is trimmed to "Find  foo bar", which gives the name
        /// "Find" and the args "foo bar". Input with no space gives null args.
        /// </summary>
        private void ExecuteCommand(string command)
        {
            if (command == null)
                return;

            command = command.Trim();
            string args;
            var index = command.IndexOf(' ');
            if (index > 0)
            {
                args = index < command.Length ? command.Substring(index + 1).Trim() : null;
                command = command.Remove(index);
            }
            else
            {
                args = null;
            }

            // The dictionary is rebuilt on every call with an ordinal ignore-case comparer, so
            // "FIND" and "find" select the same method. ToDictionary throws ArgumentException if
            // two methods share a name, as overloads do.
            var commands = typeof(ConsoleCommands).GetTypeInfo().GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly).ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);

            // "?" and "help" are checked first, so a ConsoleCommands method named Help would not
            // be reached from here.
            if (command == "?" || "help".Equals(command, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var x in commands.Values.OrderBy(x => x.Name))
                    ConsoleControl.Secret($"\t{x.Name}");

                ConsoleControl.Secret("");
            }
            else if (commands.TryGetValue(command, out var method))
            {
                var parameters = method.GetParameters();
                if (parameters.Length == 0)
                {
                    method.Invoke(null, new object[] { });
                }
                else
                {
                    // A method with parameters receives the whole argument string, possibly null,
                    // as its single argument. A method with more parameters makes Invoke throw
                    // TargetParameterCountException.
                    method.Invoke(null, new object[] { args });
                }
            }
            else
            {
                ConsoleControl.Secret("Command is not recognized.");
            }
        }

        #endregion
    }
}
