/*
 * Supplies ViewCount pairs of small and expanded WPF user controls, fetched by index.
 */
using System.Windows.Controls;

namespace IXVEVO.ActiveHealth.Commons.Interfaces
{
    public interface IAgentViewController
    {
        int ViewCount { get; }

        UserControl GetSmallView(int index);

        UserControl GetExpandedView(int index);
    }
}
