/*
 * A fixed-size input form for a company authentication key. Clicking the button sets DialogResult
 * to OK and closes the form, after which the caller reads AuthKey. Closing the form any other way
 * leaves a DialogResult other than OK.
 */
using System;
using System.Windows.Forms;

namespace Signage_Launcher_PrisaNex
{
    public class AuthKeyDialog : Form
    {
        private TextBox textBox;
        private Button okButton;
        /// <summary>
        /// Trimmed, so spaces around a pasted key are dropped. An empty string is possible and is
        /// not rejected here.
        /// </summary>
        public string AuthKey => textBox.Text.Trim();

        public AuthKeyDialog()
        {
            Text = "会社認証キー入力";
            Width = 400;
            Height = 150;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;

            var label = new Label { Text = "会社認証キーを入力してください:", Left = 10, Top = 15, Width = 360 };
            textBox = new TextBox { Left = 10, Top = 40, Width = 360 };
            okButton = new Button { Text = "申請", Left = 290, Top = 70, Width = 80 };
            okButton.Click += (s, e) => {
                DialogResult = DialogResult.OK;
                Close();
            };

            Controls.Add(label);
            Controls.Add(textBox);
            Controls.Add(okButton);
        }
    }
}
