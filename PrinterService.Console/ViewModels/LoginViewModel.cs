/*
 * Checks the printer auth value and password entered by the user, calls the auth service, and
 * reports the outcome either by raising LoginSuccessful or by setting ErrorMessage and HasError.
 * The constructor fills PrinterAuth from the saved config and leaves the password empty. IsLoading
 * is true only while the service call runs, because the finally block resets it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrinterService.Console.Services;
using System;
using System.Threading.Tasks;

namespace PrinterService.Console.ViewModels
{
    public partial class LoginViewModel : ObservableObject
    {
        private readonly IAuthService _authService;
        private readonly IConfigService _configService;

        public event EventHandler? LoginSuccessful;

        [ObservableProperty]
        private string _printerAuth = string.Empty;

        [ObservableProperty]
        private string _printerPwd = string.Empty;

        [ObservableProperty]
        private string _errorMessage = string.Empty;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private bool _hasError;

        public LoginViewModel(IAuthService authService, IConfigService configService)
        {
            _authService = authService;
            _configService = configService;

            // Kayıtlı printerId'yi yükle, password gösterilmez
            var config = _configService.LoadConfig();
            // Assigning the backing field skips the generated property setter, so no change
            // notification is raised during construction.
            _printerAuth = config.PrinterAuth;
        }

        [RelayCommand]
        private async Task LoginAsync()
        {
            // Failed checks return before IsLoading is set, so the service is never called with a
            // blank or whitespace-only value.
            if (string.IsNullOrWhiteSpace(PrinterAuth))
            {
                ShowError("Printer Auth boş olamaz.");
                return;
            }

            if (string.IsNullOrWhiteSpace(PrinterPwd))
            {
                ShowError("Printer Password boş olamaz.");
                return;
            }

            IsLoading = true;
            // Clearing the previous error here keeps an earlier message from showing while the new
            // attempt is in progress.
            HasError = false;
            ErrorMessage = string.Empty;

            try
            {
                var result = await _authService.LoginAsync(PrinterAuth, PrinterPwd);

                // A null result and a result with Success false both go to the error branch, which
                // shows the result's Error text or the default message.
                if (result?.Success == true)
                {
                    LoginSuccessful?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    ShowError(result?.Error ?? "Giriş başarısız.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the service become the shown error message instead of leaving
                // the command.
                ShowError(ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void ShowError(string message)
        {
            ErrorMessage = message;
            HasError = true;
        }
    }
}
