/*
 * View model for the next-jobs view, built from the configuration service and the core printer
 * service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PrinterService.Console.Services;

namespace PrinterService.Console.ViewModels
{
    public partial class NextJobsViewModel : ObservableObject
    {
        public NextJobsViewModel(IConfigService configService, Core.PrinterService printerService)
        {
        }
    }
}
