using System.Windows;

namespace V17Gui;

public partial class App : Application
{
}
