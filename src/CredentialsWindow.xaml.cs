/*
 * Shows a modal dialog prefilled with the current login id and secret, and once it is shown it
 * focuses whichever field still needs typing. OK trims both values and strips every space from the
 * secret, then closes with a true result only when neither is empty. Close and Cancel both end it
 * with false.
 */
using System.Windows;
using System.Windows.Input;

namespace CyriNia;

/// <summary>Credentials dialog (draggable). Returns the entered login id + secret
/// via LoginId / Secret when DialogResult == true.</summary>
public partial class CredentialsWindow : Window
{
    public string LoginId { get; private set; } = "";
    public string Secret { get; private set; } = "";

    public CredentialsWindow(string id, string secret)
    {
        InitializeComponent();
        IdBox.Text = id ?? "";
        SecretBox.Password = secret ?? "";
        // Focus is set in Loaded because controls can't take keyboard focus before the window is
        // shown.
        Loaded += (_, _) =>
        {
            if (IdBox.Text.Length == 0)
            {
                IdBox.Focus();
            }
            else
            {
                SecretBox.Focus();
            }
        };
    }

    private void Header_Drag(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the primary mouse button is down, so the press is checked first.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var id = (IdBox.Text ?? "").Trim();
        // A secret pasted in groups, e.g. "ABCD EFGH", is kept as "ABCDEFGH"; LoadCfg strips
        // spaces the same way.
        var secret = (SecretBox.Password ?? "").Trim().Replace(" ", "");
        // Either value empty keeps the dialog open with a message.
        if (id.Length == 0 || secret.Length == 0)
        {
            StatusText.Text = "Enter both a login id and a secret.";
            return;
        }
        LoginId = id;
        Secret = secret;
        DialogResult = true;
    }
}
