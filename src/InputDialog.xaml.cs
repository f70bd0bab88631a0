/*
 * A modal text prompt. The constructor shows the prompt as the window title and prefills the box.
 * OK copies the text into Value and returns true. Cancel returns false and leaves Value unset.
 */
using System.Windows;
using System.Windows.Controls;

namespace CloudSentinel.Client
{
    /// <summary>
    /// 简易输入对话框
    /// </summary>
    public partial class InputDialog : Window
    {
        public string Value { get; private set; }

        public InputDialog(string prompt, string defaultValue = "")
        {
            InitializeComponent();
            Title = prompt;
            txtValue.Text = defaultValue;
            txtValue.Focus();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Value = txtValue.Text;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
