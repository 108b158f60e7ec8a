/*
 * Shows a fixed-size dialog that asks for a login and a password, and closes with DialogResult.OK
 * only once both are non-empty. Controls sit at absolute pixel positions built from the constants.
 * Both the Save button and Enter in the password box run TrySave, and the caller reads Login and
 * Password after an OK result.
 */
namespace MuGuard.Launcher;

// The dialog that adds a saved account.
internal sealed class AccountForm : Form
{
    private const int WindowWidth = 360;
    private const int EdgeGap = 24;
    private const int LabelWidth = 90;
    private const int ButtonWidth = 100;
    private const int ButtonHeight = 34;

    /// <summary>
    /// MaxLength comes from the store's limits, so typing stops at 10 characters for the login and
    /// 20 for the password.
    /// </summary>
    private readonly TextBox _login = CreateTextBox(AccountStore.MaximumLoginLength, false);
    private readonly TextBox _password = CreateTextBox(AccountStore.MaximumPasswordLength, true);
    /// <summary>
    /// Stays blank until TrySave rejects the input, then shows its message in the strip between the
    /// password row and the buttons.
    /// </summary>
    private readonly Label _error = new()
    {
        AutoSize = false,
        BackColor = Color.Transparent,
        ForeColor = Color.FromArgb(225, 90, 80),
        Font = Theme.DetailFont,
    };

    public AccountForm()
    {
        Theme.Apply(this);
        Text = "Add account";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;

        AddRow("Login", _login, EdgeGap);
        AddRow("Password", _password, 64);
        _error.SetBounds(EdgeGap, 100, 312, 18);

        var save = new ThemedButton("Save", primary: false);
        var cancel = new ThemedButton("Cancel", primary: false);
        const int buttonTop = 124;
        cancel.SetBounds(236, buttonTop, ButtonWidth, ButtonHeight);
        save.SetBounds(124, buttonTop, ButtonWidth, ButtonHeight);
        save.Click += (_, _) => TrySave();
        cancel.Click += (_, _) => Close();

        Controls.AddRange([_error, save, cancel]);
        // Height is 124 + 34 + 24 = 182, which leaves one EdgeGap below the buttons.
        ClientSize = new Size(WindowWidth, buttonTop + ButtonHeight + EdgeGap);

        // Enter in the password box saves; there is no accept button.
        AcceptButton = null;
        _password.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Suppressing the key press keeps the Enter character from being passed on to the
                // text box.
                e.SuppressKeyPress = true;
                TrySave();
            }
        };
    }

    /// <summary>
    /// Trimmed, so a login of only spaces counts as empty in TrySave; the password is used exactly
    /// as typed.
    /// </summary>
    public string Login => _login.Text.Trim();

    public string Password => _password.Text;

    private static TextBox CreateTextBox(int maximumLength, bool password) => new()
    {
        MaxLength = maximumLength,
        UseSystemPasswordChar = password,
        BackColor = Theme.Panel,
        ForeColor = Theme.Text,
        BorderStyle = BorderStyle.FixedSingle,
    };

    private void AddRow(string label, Control control, int top)
    {
        var caption = new Label
        {
            Text = label,
            AutoSize = false,
            BackColor = Color.Transparent,
            ForeColor = Theme.TextDim,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        caption.SetBounds(EdgeGap, top, LabelWidth, 28);
        // The box is 24 high and starts 2 below the 28-high caption, which centres it; at x 114
        // with width 222 it ends at 336, leaving 24 to the 360 edge.
        control.SetBounds(EdgeGap + LabelWidth, top + 2, 222, EdgeGap);
        Controls.AddRange([caption, control]);
    }

    /// <summary>
    /// Leaves the dialog open with the error shown when either field is empty; otherwise it sets OK
    /// before closing so the caller sees the result.
    /// </summary>
    private void TrySave()
    {
        if (Login.Length == 0 || Password.Length == 0)
        {
            _error.Text = "Enter the login and the password.";
            return;
        }

        DialogResult = DialogResult.OK;
        Close();
    }
}
