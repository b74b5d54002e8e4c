/*
 * Shows PRO activation completion; its confirm button closes the window and reports true under
 * ShowDialog.
 */
using System.Windows;
namespace AlroMex.ValheimLauncher;
public partial class ProActivationCompletedWindow : Window
{
    public ProActivationCompletedWindow()
    {
        InitializeComponent();
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        base.DialogResult = true;
        Close();
    }
}
