using System.Windows;
using System.Windows.Controls;
using PrinterService.Console.ViewModels;

namespace PrinterService.Console.Views
{
    public partial class LoginWindow : Window
    {
        private readonly LoginViewModel _viewModel;

        public LoginWindow(LoginViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;
        }

        /// <summary>
        /// A PasswordBox can't bind, so its text is handed to the view model here.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            _viewModel.PrinterPwd = ((PasswordBox)sender).Password;
        }
    }
}
