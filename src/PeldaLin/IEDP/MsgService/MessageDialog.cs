/*
 * Shows an exclamation message box captioned 提示信息, with the text that a numeric code selects from
 * a fixed table, and returns the button pressed.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace PeldaLin.IEDP.MsgService
{
    /// <summary>
    /// 按消息代码显示提示信息
    /// </summary>
    public static class MessageDialog
    {
        private static readonly Dictionary<int, string> messages = new Dictionary<int, string>
        {
            { 1010601, "没有找到USBKEY驱动文件TokenService.dll，请重新安装！" }
        };

        /// <summary>
        /// 显示消息代码对应的提示信息
        /// </summary>
        /// <param name="code">消息代码</param>
        /// <returns></returns>
        public static DialogResult Show(int code)
        {
            // A code missing from the table makes the indexer throw KeyNotFoundException before
            // any box appears.
            return MessageBox.Show(messages[code], "提示信息", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
    }
}
