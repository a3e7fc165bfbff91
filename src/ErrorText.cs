using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// The message under an input. Its rules check the nearest text or password box before it in
    /// the same panel; each rule returns a message, or null when the value passes.
    /// </summary>
    public sealed class ErrorText : TextBlock
    {
        readonly List<ValidationMethodAsync> Rules = new List<ValidationMethodAsync>();

        public ErrorText()
        {
            Foreground = Brushes.Red;
            TextWrapping = System.Windows.TextWrapping.Wrap;
        }

        public void AddRule(ValidationMethod rule) => Rules.Add(x => Task.FromResult(rule(x)));

        public void AddRule(ValidationMethodAsync rule) => Rules.Add(rule);

        /// <summary>
        /// Every one is checked, so each shows its message; true when any has one.
        /// </summary>
        public static async Task<bool> HasErrorsAsync(params ErrorText[] errorTexts)
        {
            var hasErrors = false;
            foreach (var errorText in errorTexts)
            {
                hasErrors |= await errorText.HasErrorAsync();
            }
            return hasErrors;
        }

        /// <summary>
        /// Shows the first rule's message, or clears the text when all pass.
        /// </summary>
        async Task<bool> HasErrorAsync()
        {
            var value = GetInputValue();
            foreach (var rule in Rules)
            {
                if (await rule(value) is string error)
                {
                    Text = error;
                    return true;
                }
            }
            Text = "";
            return false;
        }

        string GetInputValue()
        {
            var input = (Parent as Panel)?.Children.Cast<object>().TakeWhile(x => x != this).LastOrDefault(x => x is TextBox || x is PasswordBox);
            return input switch
            {
                TextBox textBox => textBox.Text,
                PasswordBox passwordBox => passwordBox.Password,
                _ => null,
            };
        }
    }
}
