using Brarafen.Core;

namespace Brarafen.UI;

/// <summary>
/// Sets up verification codes: the authenticator app scans the QR code of <see cref="Totp.SetupUrl"/>
/// (or takes the secret typed in), and a code from it confirms the setup before it takes effect.
/// </summary>
public sealed class CodeSetupForm : Form
{
    readonly byte[] _secret;
    readonly TextBox _code = new() { Width = 160, Font = new Font("Segoe UI", 16f), MaxLength = 7 };
    readonly Label _error = Theme.Label("", Theme.Small, Theme.Bad);

    public CodeSetupForm(string hostName, string hostID, byte[] secret)
    {
        _secret = secret;
        Text = "Set Up Verification Codes";
        var layout = Theme.Dialog(this);
        layout.Controls.Add(Theme.Label("Scan this code with an authenticator app", Theme.Title));
        layout.Controls.Add(new PictureBox { Image = Render(QrCode.Encode(Totp.SetupUrl(hostName, hostID, secret)), 5), SizeMode = PictureBoxSizeMode.AutoSize });
        layout.Controls.Add(Theme.Label("Or enter this key in the app:", Theme.Small, Theme.Secondary));
        layout.Controls.Add(Theme.Label(Base32.Grouped(Base32.Encode(secret)), new Font(FontFamily.GenericMonospace, 11f)));
        layout.Controls.Add(Theme.Label("Then type the six-digit code it shows:", Theme.Body));
        layout.Controls.Add(_code);
        layout.Controls.Add(_error);
        Theme.DialogButtons(this, layout, "Turn On", Confirm);
    }

    void Confirm()
    {
        if (Totp.IsValid(_secret, _code.Text, DateTimeOffset.UtcNow.ToUnixTimeSeconds())) { DialogResult = DialogResult.OK; return; }
        _error.Text = "That code doesn't match. Check the app's clock and try the newest code.";
    }

    /// <summary>A QR code's modules as a black-on-white picture, <paramref name="pixelsPerModule"/> pixels a module.</summary>
    public static Bitmap Render(bool[,] modules, int pixelsPerModule)
    {
        int size = modules.GetLength(0);
        var image = new Bitmap(size * pixelsPerModule, size * pixelsPerModule);
        using var g = Graphics.FromImage(image);
        g.Clear(Color.White);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                if (modules[x, y]) g.FillRectangle(Brushes.Black, x * pixelsPerModule, y * pixelsPerModule, pixelsPerModule, pixelsPerModule);
        return image;
    }
}
