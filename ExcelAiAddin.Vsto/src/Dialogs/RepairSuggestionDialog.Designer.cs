namespace ExcelAiAddin.Vsto.Dialogs;

partial class RepairSuggestionDialog
{
    private System.ComponentModel.IContainer? components = null;
    private System.Windows.Forms.TextBox _messageBox;
    private System.Windows.Forms.Panel _bottomPanel;
    private System.Windows.Forms.Button _closeButton;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        _messageBox = new System.Windows.Forms.TextBox();
        _bottomPanel = new System.Windows.Forms.Panel();
        _closeButton = new System.Windows.Forms.Button();
        _bottomPanel.SuspendLayout();
        SuspendLayout();
        //
        // _messageBox
        //
        _messageBox.Dock = System.Windows.Forms.DockStyle.Fill;
        _messageBox.Location = new System.Drawing.Point(0, 0);
        _messageBox.Multiline = true;
        _messageBox.Name = "_messageBox";
        _messageBox.ReadOnly = true;
        _messageBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
        _messageBox.Size = new System.Drawing.Size(604, 377);
        _messageBox.TabIndex = 0;
        //
        // _bottomPanel
        //
        _bottomPanel.Controls.Add(_closeButton);
        _bottomPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
        _bottomPanel.Location = new System.Drawing.Point(0, 377);
        _bottomPanel.Name = "_bottomPanel";
        _bottomPanel.Size = new System.Drawing.Size(604, 44);
        _bottomPanel.TabIndex = 1;
        //
        // _closeButton
        //
        _closeButton.DialogResult = System.Windows.Forms.DialogResult.OK;
        _closeButton.Dock = System.Windows.Forms.DockStyle.Right;
        _closeButton.Location = new System.Drawing.Point(484, 0);
        _closeButton.Name = "_closeButton";
        _closeButton.Size = new System.Drawing.Size(120, 44);
        _closeButton.TabIndex = 0;
        _closeButton.Text = "关闭";
        _closeButton.UseVisualStyleBackColor = true;
        //
        // RepairSuggestionDialog
        //
        AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(604, 421);
        Controls.Add(_messageBox);
        Controls.Add(_bottomPanel);
        AcceptButton = _closeButton;
        Name = "RepairSuggestionDialog";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "执行失败修复建议";
        _bottomPanel.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
