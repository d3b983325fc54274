/*
 * Builds a fixed-size, centred prompt for the USB key whose message says whether no key or a wrong
 * key was found. Each button carries a DialogResult, so ShowDialog returns OK or Cancel on a
 * click, and AcceptButton and CancelButton give Enter and Escape the same results.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PeldaLin.IEDP.Generic.Security.Token
{
    /// <summary>
    /// 提示插入USBKEY的对话框：确定为重新检测，取消为放弃
    /// </summary>
    public class TokenPrompt : Form
    {
        /// <summary>
        /// 创建提示对话框
        /// </summary>
        /// <param name="isWrongKey">是否为插入的USBKEY不正确</param>
        public TokenPrompt(bool isWrongKey)
        {
            Label message = new Label();
            message.Text = isWrongKey
                ? "插入的USBKEY不正确，请重新插入正确的USBKEY后点击确定。"
                : "没有检测到USBKEY，请插入USBKEY后点击确定。";
            // The label's 336 pixels plus 12 on each side fill the 360-pixel client width; the
            // cancel button also ends at 273 + 75 = 348.
            message.SetBounds(12, 12, 336, 48);

            Button ok = new Button();
            ok.Text = "确定";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(192, 72, 75, 25);

            Button cancel = new Button();
            cancel.Text = "取消";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(273, 72, 75, 25);

            Text = "插入USBKEY";
            ClientSize = new Size(360, 108);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { message, ok, cancel });
        }
    }
}
