using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GameLauncher.Forms
{
    /// <summary>
    /// Small dialog for the game folder: the path in a text box, a browse button, OK and Cancel.
    /// OK closes only with a non-blank path.
    /// </summary>
    public sealed class SettingsForm : Form
    {
        private readonly TextBox _txtGameRoot;

        public SettingsForm(string gameRoot)
        {
            var lblGameRoot = new Label();
            _txtGameRoot = new TextBox();
            var btnBrowse = new Button();
            var btnOk = new Button();
            var btnCancel = new Button();
            SuspendLayout();
            //
            // lblGameRoot
            //
            lblGameRoot.AutoSize = true;
            lblGameRoot.Location = new Point(12, 15);
            lblGameRoot.Name = "lblGameRoot";
            lblGameRoot.Text = "游戏目录:";
            //
            // _txtGameRoot
            //
            _txtGameRoot.Location = new Point(80, 12);
            _txtGameRoot.Name = "_txtGameRoot";
            _txtGameRoot.Size = new Size(330, 23);
            _txtGameRoot.Text = gameRoot ?? string.Empty;
            //
            // btnBrowse
            //
            btnBrowse.Location = new Point(416, 11);
            btnBrowse.Name = "btnBrowse";
            btnBrowse.Size = new Size(72, 25);
            btnBrowse.Text = "浏览...";
            btnBrowse.UseVisualStyleBackColor = true;
            btnBrowse.Click += BtnBrowseOnClick;
            //
            // btnOk
            //
            btnOk.Location = new Point(332, 50);
            btnOk.Name = "btnOk";
            btnOk.Size = new Size(75, 27);
            btnOk.Text = "确定";
            btnOk.UseVisualStyleBackColor = true;
            btnOk.Click += BtnOkOnClick;
            //
            // btnCancel
            //
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(413, 50);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(75, 27);
            btnCancel.Text = "取消";
            btnCancel.UseVisualStyleBackColor = true;
            //
            // SettingsForm
            //
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            ClientSize = new Size(500, 90);
            Controls.Add(lblGameRoot);
            Controls.Add(_txtGameRoot);
            Controls.Add(btnBrowse);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SettingsForm";
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "设置游戏目录";
            ResumeLayout(false);
            PerformLayout();
        }

        public string SelectedGameRoot
        {
            get { return _txtGameRoot.Text.Trim(); }
        }

        private void BtnBrowseOnClick(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "请选择游戏目录（例如 D:\\Games\\firerush）";
                dialog.ShowNewFolderButton = true;
                if (Directory.Exists(SelectedGameRoot))
                {
                    dialog.SelectedPath = SelectedGameRoot;
                }

                if (dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    _txtGameRoot.Text = dialog.SelectedPath;
                }
            }
        }

        private void BtnOkOnClick(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(SelectedGameRoot))
            {
                MessageBox.Show(this, "请填写游戏目录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            DialogResult = DialogResult.OK;
        }
    }
}
