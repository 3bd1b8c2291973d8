using System.Windows;

namespace MyGenarator
{
    public partial class App
    {
    }
}
