/*
 * Modal dialog that tests the connection for one model configuration through the controller and
 * shows the result. The test runs once on its own when the dialog is first shown, and again each
 * time the test button or Enter is pressed. Each run disables the button, awaits the controller on
 * the UI thread, then writes a one-line summary to the top label and the endpoint, message and
 * detail to the read-only box.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Vsto.UI;

namespace ExcelAiAddin.Vsto.Dialogs
{
    public sealed class ModelTestDialog : Form
    {
        private readonly AddinController _controller;
        private readonly AIModelConfig _modelConfig;
        private IContainer components;
        private Label _statusLabel;
        private TextBox _detailBox;
        private Panel _bottomPanel;
        private Button _testButton;
        private Button _closeButton;

        public ModelTestDialog(AddinController controller, AIModelConfig modelConfig)
        {
            _controller = controller;
            // A null config is replaced by a default AIModelConfig, so RunTestAsync never hands
            // null to the controller.
            _modelConfig = modelConfig ?? new AIModelConfig();

            InitializeComponent();

            _testButton.Click += async (s, e) => await RunTestAsync().ConfigureAwait(true);
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            await RunTestAsync();
        }

        private async Task RunTestAsync()
        {
            // The constructor accepts a null controller; in that case each run only shows an error
            // in the status label.
            if (_controller == null)
            {
                _statusLabel.Text = "控制器不可用，无法执行模型测试。";
                return;
            }

            _testButton.Enabled = false;
            _statusLabel.Text = "正在测试模型，请稍候...";
            _detailBox.Text = string.Empty;

            ModelTestResult result = await _controller.TestModelConnectionAsync(_modelConfig).ConfigureAwait(true);
            _statusLabel.Text = result.Success
                ? $"测试成功 | Provider: {result.ProviderName} | Model: {result.Model} | 耗时: {result.ElapsedMs}ms"
                : $"测试失败 | Provider: {result.ProviderName} | Model: {result.Model} | 耗时: {result.ElapsedMs}ms";
            _detailBox.Text =
                "Endpoint: " + result.Endpoint + Environment.NewLine +
                "Message: " + result.Message + Environment.NewLine + Environment.NewLine +
                "Detail:" + Environment.NewLine + (result.Detail ?? string.Empty);

            _testButton.Enabled = true;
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
            _statusLabel = new Label();
            _detailBox = new TextBox();
            _bottomPanel = new Panel();
            _testButton = new Button();
            _closeButton = new Button();
            _bottomPanel.SuspendLayout();
            SuspendLayout();

            _statusLabel.Dock = DockStyle.Top;
            _statusLabel.Location = new Point(0, 0);
            _statusLabel.Name = "_statusLabel";
            _statusLabel.Size = new Size(744, 52);
            _statusLabel.TabIndex = 0;
            _statusLabel.Text = "点击“开始测试”后将调用当前模型并显示返回结果。";
            _statusLabel.TextAlign = ContentAlignment.MiddleLeft;

            _detailBox.Dock = DockStyle.Fill;
            _detailBox.Font = new Font("Consolas", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            _detailBox.Location = new Point(0, 52);
            _detailBox.Multiline = true;
            _detailBox.Name = "_detailBox";
            _detailBox.ReadOnly = true;
            _detailBox.ScrollBars = ScrollBars.Both;
            _detailBox.Size = new Size(744, 425);
            _detailBox.TabIndex = 1;

            _bottomPanel.Controls.Add(_testButton);
            _bottomPanel.Controls.Add(_closeButton);
            _bottomPanel.Dock = DockStyle.Bottom;
            _bottomPanel.Location = new Point(0, 477);
            _bottomPanel.Name = "_bottomPanel";
            _bottomPanel.Size = new Size(744, 44);
            _bottomPanel.TabIndex = 2;

            _testButton.Dock = DockStyle.Left;
            _testButton.Location = new Point(0, 0);
            _testButton.Name = "_testButton";
            _testButton.Size = new Size(120, 44);
            _testButton.TabIndex = 0;
            _testButton.Text = "开始测试";
            _testButton.UseVisualStyleBackColor = true;

            _closeButton.DialogResult = DialogResult.OK;
            _closeButton.Dock = DockStyle.Right;
            _closeButton.Location = new Point(624, 0);
            _closeButton.Name = "_closeButton";
            _closeButton.Size = new Size(120, 44);
            _closeButton.TabIndex = 1;
            _closeButton.Text = "关闭";
            _closeButton.UseVisualStyleBackColor = true;

            AcceptButton = _testButton;
            AutoScaleDimensions = new SizeF(9F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = _closeButton;
            ClientSize = new Size(744, 521);
            Controls.Add(_detailBox);
            Controls.Add(_bottomPanel);
            Controls.Add(_statusLabel);
            Name = "ModelTestDialog";
            StartPosition = FormStartPosition.CenterParent;
            Text = "模型连通性测试";
            _bottomPanel.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
