/*
 * Shows a script read-only in a monospaced, scrollable box above two right-docked buttons.
 * Continuing returns DialogResult.OK and cancelling returns Cancel, and Enter and Esc map to these
 * two buttons.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ExcelAiAddin.Vsto.Dialogs
{
    public sealed class ScriptPreviewDialog : Form
    {
        private TextBox _editor = default!;
        private Panel _bottomPanel = default!;
        private Button _continueButton = default!;
        private Button _cancelButton = default!;

        public ScriptPreviewDialog(string taskId, string script)
        {
            InitializeComponent();
            // The task id is appended to the caption set in InitializeComponent, so this must run
            // after it.
            Text = "脚本预览与确认 - " + taskId;
            // A null script shows an empty editor.
            _editor.Text = script ?? string.Empty;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = default!;

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            _editor = new TextBox();
            _bottomPanel = new Panel();
            _continueButton = new Button();
            _cancelButton = new Button();
            _bottomPanel.SuspendLayout();
            SuspendLayout();
            // 
            // _editor
            // 
            _editor.Dock = DockStyle.Fill;
            _editor.Font = new Font("Consolas", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            _editor.Location = new Point(0, 0);
            _editor.Multiline = true;
            _editor.Name = "_editor";
            _editor.ReadOnly = true;
            _editor.ScrollBars = ScrollBars.Both;
            _editor.Size = new Size(784, 517);
            _editor.TabIndex = 0;
            // 
            // _bottomPanel
            // 
            _bottomPanel.Controls.Add(_continueButton);
            _bottomPanel.Controls.Add(_cancelButton);
            _bottomPanel.Dock = DockStyle.Bottom;
            _bottomPanel.Location = new Point(0, 517);
            _bottomPanel.Name = "_bottomPanel";
            _bottomPanel.Size = new Size(784, 44);
            _bottomPanel.TabIndex = 1;
            // 
            // _continueButton
            // 
            _continueButton.DialogResult = DialogResult.OK;
            _continueButton.Dock = DockStyle.Right;
            _continueButton.Location = new Point(544, 0);
            _continueButton.Name = "_continueButton";
            _continueButton.Size = new Size(120, 44);
            _continueButton.TabIndex = 0;
            _continueButton.Text = "继续执行";
            _continueButton.UseVisualStyleBackColor = true;
            // 
            // _cancelButton
            // 
            _cancelButton.DialogResult = DialogResult.Cancel;
            _cancelButton.Dock = DockStyle.Right;
            _cancelButton.Location = new Point(664, 0);
            _cancelButton.Name = "_cancelButton";
            _cancelButton.Size = new Size(120, 44);
            _cancelButton.TabIndex = 1;
            _cancelButton.Text = "取消";
            _cancelButton.UseVisualStyleBackColor = true;
            // 
            // ScriptPreviewDialog
            //
            AcceptButton = _continueButton;
            AutoScaleDimensions = new SizeF(9F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = _cancelButton;
            ClientSize = new Size(784, 561);
            Controls.Add(_editor);
            Controls.Add(_bottomPanel);
            Name = "ScriptPreviewDialog";
            StartPosition = FormStartPosition.CenterParent;
            Text = "脚本预览与确认";
            _bottomPanel.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
