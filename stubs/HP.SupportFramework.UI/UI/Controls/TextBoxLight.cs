// Stand-in for the support framework's TextBoxLight: the framework's styled text box.
using System.Windows.Controls;

namespace IXVEVO.SupportFramework.UI.Controls
{
    public class TextBoxLight : TextBox
    {
    }
}
