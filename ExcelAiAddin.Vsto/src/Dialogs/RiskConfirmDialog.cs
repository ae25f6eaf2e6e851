/*
 * Modal dialog that shows a risk assessment's level and its triggers read-only; Enter or the OK
 * button returns OK, and Esc or Cancel returns Cancel.
 */
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ExcelAiAddin.Contracts;

namespace ExcelAiAddin.Vsto.Dialogs
{
    public sealed class RiskConfirmDialog : Form
    {
        private IContainer components;
        private TextBox _messageBox;
        private Panel _bottomPanel;
        private Button _okButton;
        private Button _cancelButton;

        public RiskConfirmDialog(RiskAssessment assessment)
        {
            InitializeComponent();
            // The leading empty element puts each trigger on its own line after "- ", so triggers
            // A and B give "\r\n- A\r\n- B".
            var triggers = assessment?.Triggers == null ? string.Empty : string.Join("\r\n- ", new[] { string.Empty }.Concat(assessment.Triggers));
            _messageBox.Text = "检测到高风险操作，请确认是否继续。\r\n\r\n风险级别: " + assessment?.Level + "\r\n触发条件: " + triggers;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            _messageBox = new TextBox();
            _bottomPanel = new Panel();
            _okButton = new Button();
            _cancelButton = new Button();
            _bottomPanel.SuspendLayout();
            SuspendLayout();

            _messageBox.Dock = DockStyle.Fill;
            _messageBox.Location = new Point(0, 0);
            _messageBox.Multiline = true;
            _messageBox.Name = "_messageBox";
            _messageBox.ReadOnly = true;
            _messageBox.ScrollBars = ScrollBars.Vertical;
            _messageBox.Size = new Size(544, 317);
            _messageBox.TabIndex = 0;

            _bottomPanel.Controls.Add(_okButton);
            _bottomPanel.Controls.Add(_cancelButton);
            _bottomPanel.Dock = DockStyle.Bottom;
            _bottomPanel.Location = new Point(0, 317);
            _bottomPanel.Name = "_bottomPanel";
            _bottomPanel.Size = new Size(544, 44);
            _bottomPanel.TabIndex = 1;

            _okButton.DialogResult = DialogResult.OK;
            _okButton.Dock = DockStyle.Right;
            _okButton.Location = new Point(304, 0);
            _okButton.Name = "_okButton";
            _okButton.Size = new Size(120, 44);
            _okButton.TabIndex = 0;
            _okButton.Text = "确认执行";
            _okButton.UseVisualStyleBackColor = true;

            _cancelButton.DialogResult = DialogResult.Cancel;
            _cancelButton.Dock = DockStyle.Right;
            _cancelButton.Location = new Point(424, 0);
            _cancelButton.Name = "_cancelButton";
            _cancelButton.Size = new Size(120, 44);
            _cancelButton.TabIndex = 1;
            _cancelButton.Text = "取消";
            _cancelButton.UseVisualStyleBackColor = true;

            AcceptButton = _okButton;
            AutoScaleDimensions = new SizeF(9F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = _cancelButton;
            ClientSize = new Size(544, 361);
            Controls.Add(_messageBox);
            Controls.Add(_bottomPanel);
            Name = "RiskConfirmDialog";
            StartPosition = FormStartPosition.CenterParent;
            Text = "高风险确认";
            _bottomPanel.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
