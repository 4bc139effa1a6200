using System.Windows;

namespace RenderFarm
{
    public partial class App : Application
    {
    }
}
