/*
 * Modal dialog that collects a task name and description, both trimmed, and closes with a true
 * result only when the name is non-empty.
 */
using System.Windows;

namespace V17Gui;

public partial class TaskWindow : Window
{
    public TaskWindow()
    {
        InitializeComponent();
        // Focus waits for Loaded because the text box cannot take focus before the window is
        // shown.
        Loaded += (_, _) => TxtName.Focus();
    }

    public string TaskName => TxtName.Text.Trim();
    public string Description => TxtDesc.Text.Trim();

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // TaskName is trimmed, so whitespace-only input is refused here.
        if (TaskName.Length == 0)
        {
            MessageBox.Show("先填写任务名称", "V17人机合一剪辑提效");
            return;
        }
        // Setting DialogResult closes the window, and ShowDialog returns true to the caller.
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    private void TxtName_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in the name field moves on to the description instead of confirming.
        if (e.Key == System.Windows.Input.Key.Enter) TxtDesc.Focus();
    }
}
