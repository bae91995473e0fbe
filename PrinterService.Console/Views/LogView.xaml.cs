using System.Collections.Specialized;
using System.Windows.Controls;
using PrinterService.Console.ViewModels;

namespace PrinterService.Console.Views
{
    public partial class LogView : UserControl
    {
        public LogView()
        {
            InitializeComponent();
            // While AutoScroll is on, each change of the list brings the newest entry into view.
            ((INotifyCollectionChanged)LogList.Items).CollectionChanged += (s, e) =>
            {
                if (DataContext is LogViewModel { AutoScroll: true } && LogList.Items.Count > 0)
                {
                    LogList.ScrollIntoView(LogList.Items[LogList.Items.Count - 1]);
                }
            };
        }
    }
}
