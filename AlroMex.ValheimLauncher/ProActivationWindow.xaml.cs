/*
 * Collects a PRO activation key in a password box. Confirming sets DialogResult to true only when
 * the trimmed key is non-empty, and Cancel sets it to false. reviewMode only changes wording:
 * outside review mode the storage notice is replaced at construction, and in review mode the
 * empty-key message also names the demo key.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
namespace AlroMex.ValheimLauncher;
public partial class ProActivationWindow : Window
{
    private readonly bool reviewMode;

    /// <summary>
    /// The key is trimmed, so input made only of spaces counts as empty.
    /// </summary>
    public string ActivationKey => ActivationKeyPasswordBox.Password.Trim();

    public ProActivationWindow(bool reviewMode = true)
    {
        this.reviewMode = reviewMode;
        InitializeComponent();
        if (!reviewMode)
        {
            ActivationStorageNoticeText.Text = "인증 서버에서 키를 확인하며 저장하지 않습니다. 프로그램을 새로 실행할 때마다 다시 활성화해 주세요.";
        }

        Loaded += delegate
        {
            ActivationKeyPasswordBox.Focus();
        };
    }

    /// <summary>
    /// Callers can wipe the input after reading it, and ActivationKey then returns an empty string.
    /// </summary>
    public void ClearActivationKey()
    {
        ActivationKeyPasswordBox.Clear();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // An empty key keeps the dialog open, turns the notice red and returns focus to the box.
        if (string.IsNullOrWhiteSpace(ActivationKey))
        {
            ActivationStorageNoticeText.Text = (reviewMode ? "PRO 활성화 키를 입력해주세요. 목업 체험 키는 T2-DEMO입니다." : "PRO 활성화 키를 입력해주세요.");
            ActivationStorageNoticeText.Foreground = Brushes.Firebrick;
            ActivationKeyPasswordBox.Focus();
        }
        else
        {
            base.DialogResult = true;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        base.DialogResult = false;
    }
}
