using System.Windows;

namespace WhaleVPN;

public partial class App : Application
{
}
