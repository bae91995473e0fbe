/*
 * Code-behind for NextJobsView; it only loads the control's XAML content.
 */
using System.Windows.Controls;

namespace PrinterService.Console.Views
{
    public partial class NextJobsView : UserControl
    {
        public NextJobsView()
        {
            InitializeComponent();
        }
    }
}
