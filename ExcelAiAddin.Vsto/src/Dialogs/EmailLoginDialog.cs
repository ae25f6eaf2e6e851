/*
 * Shows a modal account dialog with a sign-in page and a registration page that share one panel
 * slot; the sign-in page offers a password tab and an emailed-code tab. The caller supplies four
 * async callbacks that do the real work, and each button handler checks its inputs before running
 * its callback through RunAsync, which disables the inputs while waiting and turns any exception
 * into status text. A callback that returns normally counts as success: FinishAuth shows its
 * message, sets DialogResult to OK and closes. An email typed in any of the three email boxes is
 * copied into the blank ones, so the address survives switching page or tab.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExcelAiAddin.Vsto.UI;

namespace ExcelAiAddin.Vsto.Dialogs
{
    /// <summary>
    /// All controls are created and placed in the constructor at fixed pixel coordinates inside a
    /// 470 by 420 client area.
    /// </summary>
    public sealed class EmailLoginDialog : Form
    {
        /// <summary>
        /// Receives an email and a purpose string, "login" or "register" as the two send-code
        /// handlers pass it, and returns a message for the status line.
        /// </summary>
        private readonly Func<string, string, Task<string>> _sendCodeAsync;
        /// <summary>
        /// Called with the email and the trimmed code; its returned message is shown just before
        /// the dialog closes with OK.
        /// </summary>
        private readonly Func<string, string, Task<string>> _verifyCodeAsync;
        /// <summary>
        /// Called with the trimmed email and the password as typed, untrimmed.
        /// </summary>
        private readonly Func<string, string, Task<string>> _passwordLoginAsync;
        /// <summary>
        /// Called with email, password and trimmed code, in that order.
        /// </summary>
        private readonly Func<string, string, string, Task<string>> _registerAsync;
        private readonly string _uiLanguage;
        /// <summary>
        /// _loginPanel and _registerPanel occupy the same rectangle, and SetPage makes exactly one
        /// of them visible.
        /// </summary>
        private readonly Panel _loginPanel;
        private readonly Panel _registerPanel;
        private readonly TabControl _loginTabs;
        private readonly TabPage _passwordLoginTab;
        private readonly TabPage _codeLoginTab;
        private readonly TextBox _passwordLoginEmailBox;
        private readonly TextBox _passwordLoginPasswordBox;
        private readonly TextBox _codeLoginEmailBox;
        private readonly TextBox _codeLoginCodeBox;
        private readonly TextBox _registerEmailBox;
        private readonly TextBox _registerPasswordBox;
        private readonly TextBox _registerCodeBox;
        private readonly Label _statusLabel;
        private readonly Button _loginSendCodeButton;
        private readonly Button _loginSubmitButton;
        private readonly Button _registerSendCodeButton;
        private readonly Button _registerSubmitButton;
        /// <summary>
        /// Both page-switch buttons sit at the same spot; SetPage shows only the one that leads to
        /// the other page.
        /// </summary>
        private readonly Button _showLoginButton;
        private readonly Button _showRegisterButton;
        /// <summary>
        /// Last page passed to SetPage; SetBusy reads it when it restyles the switch buttons.
        /// </summary>
        private AuthPage _currentPage;

        public EmailLoginDialog(
            string currentEmail,
            Func<string, string, Task<string>> sendCodeAsync,
            Func<string, string, Task<string>> verifyCodeAsync,
            Func<string, string, Task<string>> passwordLoginAsync,
            Func<string, string, string, Task<string>> registerAsync,
            string uiLanguage = null)
        {
            // Each callback is required, so a null one throws ArgumentNullException before any
            // control is built.
            _sendCodeAsync = sendCodeAsync ?? throw new ArgumentNullException(nameof(sendCodeAsync));
            _verifyCodeAsync = verifyCodeAsync ?? throw new ArgumentNullException(nameof(verifyCodeAsync));
            _passwordLoginAsync = passwordLoginAsync ?? throw new ArgumentNullException(nameof(passwordLoginAsync));
            _registerAsync = registerAsync ?? throw new ArgumentNullException(nameof(registerAsync));
            _uiLanguage = UiLanguage.Normalize(uiLanguage);

            Text = UiText.T(_uiLanguage, "邮箱登录 / 注册", "Email Sign In / Register");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(470, 420);
            Font = new Font("Microsoft YaHei UI", 9F);

            var brandLabel = new Label
            {
                Text = UiText.T(_uiLanguage, "Excel AI 账号", "Excel AI Account"),
                Location = new Point(22, 18),
                Size = new Size(420, 22),
                Font = new Font(Font, FontStyle.Bold)
            };
            var infoLabel = new Label
            {
                Text = UiText.T(
                    _uiLanguage,
                    "登录和注册分开处理；登录页可切换密码登录或验证码登录。",
                    "Sign in and registration are separate. Sign in can use password or code."),
                Location = new Point(22, 42),
                Size = new Size(420, 22),
                ForeColor = Color.FromArgb(142, 152, 166)
            };

            _loginPanel = new Panel
            {
                Location = new Point(22, 72),
                Size = new Size(426, 254)
            };
            _loginTabs = new TabControl
            {
                Location = new Point(0, 0),
                Size = new Size(426, 200)
            };
            _passwordLoginTab = new TabPage(UiText.T(_uiLanguage, "密码登录", "Password Sign In"));
            _codeLoginTab = new TabPage(UiText.T(_uiLanguage, "验证码登录", "Code Sign In"));
            _loginTabs.TabPages.Add(_passwordLoginTab);
            _loginTabs.TabPages.Add(_codeLoginTab);
            // Changing between the password and code tabs resets the submit button and clears the
            // status line; see LoginTabs_SelectedIndexChanged.
            _loginTabs.SelectedIndexChanged += LoginTabs_SelectedIndexChanged;

            // All three email boxes are seeded from currentEmail, and null becomes an empty string
            // so the copy helpers treat the box as blank.
            _passwordLoginEmailBox = new TextBox { Location = new Point(88, 28), Width = 285, Text = currentEmail ?? string.Empty };
            _passwordLoginPasswordBox = new TextBox { Location = new Point(88, 72), Width = 285, UseSystemPasswordChar = true };
            AddLabeledInput(_passwordLoginTab, UiText.T(_uiLanguage, "邮箱", "Email"), _passwordLoginEmailBox, 28);
            AddLabeledInput(_passwordLoginTab, UiText.T(_uiLanguage, "密码", "Password"), _passwordLoginPasswordBox, 72);

            _codeLoginEmailBox = new TextBox { Location = new Point(88, 28), Width = 285, Text = currentEmail ?? string.Empty };
            // The code box is narrower to leave room for the send-code button at x 258 on the same
            // row.
            _codeLoginCodeBox = new TextBox { Location = new Point(88, 72), Width = 160 };
            _loginSendCodeButton = new Button
            {
                Text = UiText.T(_uiLanguage, "发送验证码", "Send Code"),
                Location = new Point(258, 70),
                Size = new Size(115, 28)
            };
            _loginSendCodeButton.Click += LoginSendCodeButton_Click;
            AddLabeledInput(_codeLoginTab, UiText.T(_uiLanguage, "邮箱", "Email"), _codeLoginEmailBox, 28);
            AddLabeledInput(_codeLoginTab, UiText.T(_uiLanguage, "验证码", "Code"), _codeLoginCodeBox, 72);
            _codeLoginTab.Controls.Add(_loginSendCodeButton);

            // One submit button serves both login tabs; LoginSubmitButton_Click asks
            // IsPasswordLoginSelected which callback to call.
            _loginSubmitButton = new Button
            {
                Text = UiText.T(_uiLanguage, "登录", "Sign In"),
                Location = new Point(291, 212),
                Size = new Size(135, 32)
            };
            _loginSubmitButton.Click += LoginSubmitButton_Click;
            _loginPanel.Controls.Add(_loginTabs);
            _loginPanel.Controls.Add(_loginSubmitButton);

            // Takes the login panel's location and size so the two pages swap in place, and starts
            // hidden so only the login page can show before SetPage runs.
            _registerPanel = new Panel
            {
                Location = _loginPanel.Location,
                Size = _loginPanel.Size,
                Visible = false
            };
            _registerEmailBox = new TextBox { Location = new Point(88, 44), Width = 285, Text = currentEmail ?? string.Empty };
            _registerPasswordBox = new TextBox { Location = new Point(88, 88), Width = 285, UseSystemPasswordChar = true };
            _registerCodeBox = new TextBox { Location = new Point(88, 132), Width = 160 };
            _registerSendCodeButton = new Button
            {
                Text = UiText.T(_uiLanguage, "发送验证码", "Send Code"),
                Location = new Point(258, 130),
                Size = new Size(115, 28)
            };
            _registerSendCodeButton.Click += RegisterSendCodeButton_Click;
            _registerSubmitButton = new Button
            {
                Text = UiText.T(_uiLanguage, "注册", "Register"),
                Location = new Point(291, 212),
                Size = new Size(135, 32)
            };
            _registerSubmitButton.Click += RegisterSubmitButton_Click;
            AddLabeledInput(_registerPanel, UiText.T(_uiLanguage, "邮箱", "Email"), _registerEmailBox, 44);
            AddLabeledInput(_registerPanel, UiText.T(_uiLanguage, "密码", "Password"), _registerPasswordBox, 88);
            AddLabeledInput(_registerPanel, UiText.T(_uiLanguage, "验证码", "Code"), _registerCodeBox, 132);
            _registerPanel.Controls.Add(_registerSendCodeButton);
            _registerPanel.Controls.Add(_registerSubmitButton);

            _statusLabel = new Label
            {
                Location = new Point(22, 332),
                Size = new Size(426, 36),
                ForeColor = Color.FromArgb(142, 152, 166)
            };
            var cancelButton = new Button
            {
                Text = UiText.T(_uiLanguage, "取消", "Cancel"),
                DialogResult = DialogResult.Cancel,
                Location = new Point(196, 378),
                Size = new Size(74, 30)
            };
            // With CancelButton set, Esc clicks this button, which closes the dialog with
            // DialogResult.Cancel.
            CancelButton = cancelButton;

            _showLoginButton = new Button
            {
                Text = UiText.T(_uiLanguage, "登录", "Sign In"),
                Location = new Point(364, 378),
                Size = new Size(74, 30)
            };
            _showLoginButton.Click += (sender, args) => SetPage(AuthPage.Login);
            _showRegisterButton = new Button
            {
                Text = UiText.T(_uiLanguage, "注册", "Register"),
                Location = new Point(364, 378),
                Size = new Size(74, 30)
            };
            _showRegisterButton.Click += (sender, args) => SetPage(AuthPage.Register);

            Controls.Add(brandLabel);
            Controls.Add(infoLabel);
            Controls.Add(_loginPanel);
            Controls.Add(_registerPanel);
            Controls.Add(_statusLabel);
            Controls.Add(cancelButton);
            Controls.Add(_showLoginButton);
            Controls.Add(_showRegisterButton);

            // Must run last, because SetPage touches both panels, both submit buttons, both switch
            // buttons and the status label, and all of them have to exist by now.
            SetPage(AuthPage.Login);
        }

        /// <summary>
        /// Adds a right-aligned caption 60 pixels wide at x 18, placed 4 pixels below y to line up
        /// with the text box, and then the input. The input keeps the location it was created with,
        /// so y should match its own Y.
        /// </summary>
        private static void AddLabeledInput(Control parent, string labelText, Control input, int y)
        {
            var label = new Label
            {
                Text = labelText,
                Location = new Point(18, y + 4),
                Size = new Size(60, 20),
                TextAlign = ContentAlignment.MiddleRight
            };
            parent.Controls.Add(label);
            parent.Controls.Add(input);
        }

        /// <summary>
        /// Runs when the user changes login tab: makes the login submit button the Enter key target
        /// again, fills blank email boxes from any known email, and clears the status line, which
        /// removes the hint SetPage wrote.
        /// </summary>
        private void LoginTabs_SelectedIndexChanged(object sender, EventArgs e)
        {
            _loginSubmitButton.Text = UiText.T(_uiLanguage, "登录", "Sign In");
            AcceptButton = _loginSubmitButton;
            CopyKnownEmailToEmptyBoxes();
            SetStatus(string.Empty);
        }

        /// <summary>
        /// Compares the selected tab by reference with the password tab, so any other selection,
        /// the code tab included, counts as code login.
        /// </summary>
        private bool IsPasswordLoginSelected()
        {
            return ReferenceEquals(_loginTabs.SelectedTab, _passwordLoginTab);
        }

        /// <summary>
        /// Shows the chosen panel and points AcceptButton at that page's submit button so Enter
        /// submits it. It also shows the switch button for the other page and writes a hint for
        /// this page into the status line. Calling it again for the same page only rewrites these
        /// values.
        /// </summary>
        private void SetPage(AuthPage page)
        {
            _currentPage = page;
            _loginPanel.Visible = page == AuthPage.Login;
            _registerPanel.Visible = page == AuthPage.Register;
            AcceptButton = page == AuthPage.Login ? (IButtonControl)_loginSubmitButton : _registerSubmitButton;
            CopyKnownEmailToEmptyBoxes();
            _showLoginButton.Visible = page == AuthPage.Register;
            _showRegisterButton.Visible = page == AuthPage.Login;
            SetPageSwitchStyle(_showLoginButton, page == AuthPage.Login);
            SetPageSwitchStyle(_showRegisterButton, page == AuthPage.Register);
            SetStatus(
                page == AuthPage.Login
                    ? UiText.T(_uiLanguage, "登录页：密码登录只需要邮箱和密码；验证码登录只需要邮箱和验证码。", "Sign in: password mode needs email and password; code mode needs email and code.")
                    : UiText.T(_uiLanguage, "注册页：请输入邮箱、密码，并使用注册验证码完成注册。", "Register: enter email, password, and registration code."));
        }

        /// <summary>
        /// Gives a page-switch button a flat look with a fixed light background, grey text and a
        /// pale border; SetBusy reapplies it whenever the busy state changes.
        /// </summary>
        private static void SetPageSwitchStyle(Button button, bool active)
        {
            button.UseVisualStyleBackColor = false;
            button.BackColor = Color.FromArgb(246, 249, 252);
            button.ForeColor = Color.FromArgb(106, 119, 136);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Color.FromArgb(224, 230, 238);
        }

        /// <summary>
        /// Sends a sign-in code to the code-tab email. An event handler has to be async void, and
        /// RunAsync catches every exception, so a failing callback only changes the status text. A
        /// blank email stops here with focus on the box and no callback call.
        /// </summary>
        private async void LoginSendCodeButton_Click(object sender, EventArgs e)
        {
            await RunAsync(async () =>
            {
                var email = ReadEmail(_codeLoginEmailBox);
                if (string.IsNullOrWhiteSpace(email))
                {
                    SetStatus(UiText.T(_uiLanguage, "请输入邮箱。", "Please enter an email address."));
                    _codeLoginEmailBox.Focus();
                    return;
                }

                // ConfigureAwait(true) resumes on the UI thread, which SetStatus needs in order to
                // touch the label.
                var message = await _sendCodeAsync(email, "login").ConfigureAwait(true);
                SetStatus(message);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Same flow as LoginSendCodeButton_Click, but reads the register email box and passes
        /// "register" as the purpose.
        /// </summary>
        private async void RegisterSendCodeButton_Click(object sender, EventArgs e)
        {
            await RunAsync(async () =>
            {
                var email = ReadEmail(_registerEmailBox);
                if (string.IsNullOrWhiteSpace(email))
                {
                    SetStatus(UiText.T(_uiLanguage, "请输入邮箱。", "Please enter an email address."));
                    _registerEmailBox.Focus();
                    return;
                }

                var message = await _sendCodeAsync(email, "register").ConfigureAwait(true);
                SetStatus(message);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks and submits whichever login tab is selected. Fields are checked in screen order,
        /// email first, so the first missing one gets focus and the status text; a callback is
        /// awaited only when all fields are filled.
        /// </summary>
        private async void LoginSubmitButton_Click(object sender, EventArgs e)
        {
            await RunAsync(async () =>
            {
                string message;
                if (IsPasswordLoginSelected())
                {
                    var email = ReadEmail(_passwordLoginEmailBox);
                    // The password is not trimmed, so leading or trailing spaces reach the
                    // callback, but a password of only whitespace is rejected below.
                    var password = _passwordLoginPasswordBox.Text ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(email))
                    {
                        SetStatus(UiText.T(_uiLanguage, "请输入邮箱。", "Please enter the email address."));
                        _passwordLoginEmailBox.Focus();
                        return;
                    }
                    if (string.IsNullOrWhiteSpace(password))
                    {
                        SetStatus(UiText.T(_uiLanguage, "请输入密码。", "Please enter the password."));
                        _passwordLoginPasswordBox.Focus();
                        return;
                    }

                    message = await _passwordLoginAsync(email, password).ConfigureAwait(true);
                }
                else
                {
                    var email = ReadEmail(_codeLoginEmailBox);
                    // The code is trimmed, so " 123456 " is sent as "123456".
                    var code = (_codeLoginCodeBox.Text ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(email))
                    {
                        SetStatus(UiText.T(_uiLanguage, "请输入邮箱。", "Please enter the email address."));
                        _codeLoginEmailBox.Focus();
                        return;
                    }
                    if (string.IsNullOrWhiteSpace(code))
                    {
                        SetStatus(UiText.T(_uiLanguage, "请输入验证码。", "Please enter the verification code."));
                        _codeLoginCodeBox.Focus();
                        return;
                    }

                    message = await _verifyCodeAsync(email, code).ConfigureAwait(true);
                }
                // Reached only if the callback returned without throwing, and any returned
                // message, even one that describes a failure, closes the dialog with OK. A failure
                // therefore has to arrive as an exception, which RunAsync shows while the dialog
                // stays open.
                FinishAuth(message);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks email, password and code in that order, then calls the register callback; success
        /// closes the dialog the same way sign-in does.
        /// </summary>
        private async void RegisterSubmitButton_Click(object sender, EventArgs e)
        {
            await RunAsync(async () =>
            {
                var email = ReadEmail(_registerEmailBox);
                var password = _registerPasswordBox.Text ?? string.Empty;
                var code = (_registerCodeBox.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(email))
                {
                    SetStatus(UiText.T(_uiLanguage, "请输入邮箱。", "Please enter the email address."));
                    _registerEmailBox.Focus();
                    return;
                }
                if (string.IsNullOrWhiteSpace(password))
                {
                    SetStatus(UiText.T(_uiLanguage, "请输入密码。", "Please enter the password."));
                    _registerPasswordBox.Focus();
                    return;
                }
                if (string.IsNullOrWhiteSpace(code))
                {
                    SetStatus(UiText.T(_uiLanguage, "请输入验证码。", "Please enter the verification code."));
                    _registerCodeBox.Focus();
                    return;
                }

                var message = await _registerAsync(email, password, code).ConfigureAwait(true);
                FinishAuth(message);
            }).ConfigureAwait(false);
        }

        private string ReadEmail(TextBox textBox)
        {
            var email = (textBox.Text ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(email))
                CopyEmailToEmptyBoxes(email);
            return email;
        }

        /// <summary>
        /// Finds an email already typed in any box and copies it to the blank ones; nothing happens
        /// when all three are blank.
        /// </summary>
        private void CopyKnownEmailToEmptyBoxes()
        {
            var email = FirstNonEmptyEmail();
            if (!string.IsNullOrWhiteSpace(email))
                CopyEmailToEmptyBoxes(email);
        }

        private string FirstNonEmptyEmail()
        {
            foreach (var box in new[] { _passwordLoginEmailBox, _codeLoginEmailBox, _registerEmailBox })
            {
                var email = (box.Text ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(email))
                    return email;
            }
            return string.Empty;
        }

        /// <summary>
        /// Fills only boxes that are empty or hold only whitespace, so an address the user already
        /// typed in another box is never overwritten.
        /// </summary>
        private void CopyEmailToEmptyBoxes(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return;

            foreach (var box in new[] { _passwordLoginEmailBox, _codeLoginEmailBox, _registerEmailBox })
            {
                if (string.IsNullOrWhiteSpace(box.Text))
                    box.Text = email;
            }
        }

        /// <summary>
        /// Shows the callback's message, then ends the modal dialog; setting DialogResult to OK is
        /// what ShowDialog returns to its caller.
        /// </summary>
        private void FinishAuth(string message)
        {
            SetStatus(message);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Wraps every button action. It disables the inputs, awaits the action on the UI thread,
        /// shows the Message of any exception in the status line, and re-enables the inputs in
        /// finally. The Cancel button and the status label are not in SetBusy's list, so the dialog
        /// can still be dismissed while a call runs and error text stays readable.
        /// </summary>
        private async Task RunAsync(Func<Task> action)
        {
            try
            {
                SetBusy(true);
                await action().ConfigureAwait(true);
            }
            catch (Exception exc)
            {
                SetStatus(exc.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Switches the wait cursor and sets Enabled on the tab control, all seven text boxes and
        /// the send, submit and page-switch buttons.
        /// </summary>
        private void SetBusy(bool busy)
        {
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
            foreach (var control in new Control[] {
                _loginTabs, _passwordLoginEmailBox, _passwordLoginPasswordBox, _codeLoginEmailBox, _codeLoginCodeBox,
                _registerEmailBox, _registerPasswordBox, _registerCodeBox,
                _loginSendCodeButton, _loginSubmitButton, _registerSendCodeButton, _registerSubmitButton,
                _showLoginButton, _showRegisterButton })
            {
                control.Enabled = !busy;
            }
            SetPageSwitchStyle(_showLoginButton, _currentPage == AuthPage.Login);
            SetPageSwitchStyle(_showRegisterButton, _currentPage == AuthPage.Register);
        }

        private void SetStatus(string text)
        {
            // Null becomes an empty string, so a callback that returns null just clears the status
            // line.
            _statusLabel.Text = text ?? string.Empty;
        }

        /// <summary>
        /// Selects which of the two panels SetPage shows.
        /// </summary>
        private enum AuthPage
        {
            Login,
            Register
        }
    }
}
