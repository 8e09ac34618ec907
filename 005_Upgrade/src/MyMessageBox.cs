/*
 * Shows a modal message box; MessageBox.Show takes the message first, then the title.
 */
using System.Windows;

namespace Upgrade
{
    /// <summary>
    /// 模态消息框
    /// </summary>
    public static class MyMessageBox
    {
        public static void ShowDialog(string title, string message)
        {
            MessageBox.Show(message, title);
        }
    }
}
