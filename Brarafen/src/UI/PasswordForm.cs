using Brarafen.Core;

namespace Brarafen.UI;

/// <summary>
/// Asks for what a computer needs to let this PC in: its password, or its six-digit verification
/// code once the password is known, and, with the password, whether this is the person's own device
/// (remember the password, and be trusted so the code is not asked again).
/// </summary>
public sealed class PasswordForm : Form
{
    readonly TextBox _password = new() { Width = 320, UseSystemPasswordChar = true };
    readonly TextBox _code = new() { Width = 160, MaxLength = 7 };
    readonly CheckBox _remember = new() { Text = "This is my device", AutoSize = true };
    readonly Label _error = Theme.Label("", Theme.Small, Theme.Bad);
    readonly bool _askPassword, _askCode;

    public string Password => _password.Text;
    /// <summary>The code, digits only; null when none was asked for.</summary>
    public string? Code => _askCode ? Totp.CleanCode(_code.Text) : null;
    public bool Remember => _remember.Checked;

    /// <param name="message">Why it is asked again (a refusal), or null.</param>
    /// <param name="codeNeeded">The computer also wants a verification code, which the session asks
    /// for once signed in with the password; this device can't be trusted before that.</param>
    /// <param name="codeOnly">Only the code: the password is already known.</param>
    public PasswordForm(string computer, string? message, bool codeNeeded, bool codeOnly)
    {
        _askPassword = !codeOnly;
        _askCode = codeOnly;
        Text = "Connect to " + computer;
        var layout = Theme.Dialog(this);
        layout.Controls.Add(Theme.Label(computer, Theme.Title));
        if (message != null) layout.Controls.Add(Theme.Label(message, Theme.Small, Theme.Bad));
        if (_askPassword)
        {
            layout.Controls.Add(Theme.Label("Password shown in Skylight on that computer", Theme.Small, Theme.Secondary));
            layout.Controls.Add(_password);
        }
        if (_askCode)
        {
            layout.Controls.Add(Theme.Label("Verification code from the authenticator app", Theme.Small, Theme.Secondary));
            layout.Controls.Add(_code);
        }
        if (_askPassword && !codeNeeded) layout.Controls.Add(_remember);
        layout.Controls.Add(_error);
        Theme.DialogButtons(this, layout, "Connect", () =>
        {
            if (_askPassword && _password.Text.Length == 0) { _error.Text = "Enter the password."; return; }
            if (_askCode && Code == null) { _error.Text = "Enter the six digits the app shows."; return; }
            DialogResult = DialogResult.OK;
        });
    }
}
