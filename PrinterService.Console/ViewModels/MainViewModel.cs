/*
 * View model of the main window. The [RelayCommand] attribute generates LogoutCommand, which
 * raises LogoutRequested for whatever handles signing out.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrinterService.Console.Services;

namespace PrinterService.Console.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        public event EventHandler? LogoutRequested;

        public MainViewModel(IConfigService configService, IAuthService authService)
        {
        }

        [RelayCommand]
        private void Logout()
        {
            LogoutRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
