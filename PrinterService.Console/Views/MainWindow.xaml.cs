/*
 * This window's code-behind builds three view models from the injected services. The main one
 * becomes the window's DataContext, and the log and next-jobs ones are set on their own tab
 * panels. The main view model's logout event is passed on to the window's own listeners. Tabs are
 * plain panels switched by SwitchToTab: it collapses every panel, restyles every tab button as
 * inactive, then shows and highlights only the named one. The custom title bar drags the window,
 * and the close button hides it rather than closing it.
 */
using System;
using System.Windows;
using PrinterService.Console.Services;
using PrinterService.Console.ViewModels;

namespace PrinterService.Console.Views
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;
        private readonly LogViewModel _logViewModel;
        private readonly NextJobsViewModel _nextJobsViewModel;

        public event EventHandler? LogoutRequested;

        public MainWindow(IConfigService configService, IAuthService authService, LogCollectionService logCollectionService, Core.PrinterService printerService)
        {
            InitializeComponent();
            _viewModel = new MainViewModel(configService, authService);
            // Re-raises the view model's logout with this window as sender, so outside subscribers
            // only need to hook the window's event.
            _viewModel.LogoutRequested += (s, e) => LogoutRequested?.Invoke(this, e);
            _logViewModel = new LogViewModel(logCollectionService);
            LogTabContent.DataContext = _logViewModel;
            _nextJobsViewModel = new NextJobsViewModel(configService, printerService);
            NextJobsTabContent.DataContext = _nextJobsViewModel;
            // The two tab panels keep the view models set on them above, because a DataContext set
            // directly on an element takes precedence over the one inherited from the window.
            DataContext = _viewModel;
            
            // Initialize with Main tab active
            SwitchToTab("Main");
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a single click starts a drag, so the second press of a double-click does not
            // call DragMove.
            if (e.ClickCount == 1)
            {
                DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Hiding keeps this window and its view models in memory, so the same instance can be
            // shown again later.
            Hide();
        }

        private void MainTabButton_Click(object sender, RoutedEventArgs e)
        {
            SwitchToTab("Main");
        }
        
        private void NextJobsTabButton_Click(object sender, RoutedEventArgs e)
        {
            SwitchToTab("NextJobs");
        }

        private void LogTabButton_Click(object sender, RoutedEventArgs e)
        {
            SwitchToTab("Log");
        }
        
        /// <summary>
        /// Any name other than "Main", "NextJobs" or "Log" leaves every panel collapsed and no
        /// button highlighted. An exception part way through is swallowed, which can leave some
        /// panels hidden and some buttons restyled.
        /// </summary>
        private void SwitchToTab(string tabName)
        {
            try
            {
                // Hide all tabs
                if (MainTabContent != null)
                    MainTabContent.Visibility = Visibility.Collapsed;
                if (NextJobsTabContent != null)
                    NextJobsTabContent.Visibility = Visibility.Collapsed;
                if (LogTabContent != null)
                    LogTabContent.Visibility = Visibility.Collapsed;
                
                // Reset all tab buttons to default style
                if (MainTabButton != null)
                    ResetTabButtonStyle(MainTabButton);
                if (NextJobsTabButton != null)
                    ResetTabButtonStyle(NextJobsTabButton);
                if (LogTabButton != null)
                    ResetTabButtonStyle(LogTabButton);

                // Show selected tab and highlight its button
                switch (tabName)
                {
                    case "Main":
                        if (MainTabContent != null)
                            MainTabContent.Visibility = Visibility.Visible;
                        if (MainTabButton != null)
                            SetActiveTabButtonStyle(MainTabButton);
                        break;
                    case "NextJobs":
                        if (NextJobsTabContent != null)
                            NextJobsTabContent.Visibility = Visibility.Visible;
                        if (NextJobsTabButton != null)
                            SetActiveTabButtonStyle(NextJobsTabButton);
                        break;
                    case "Log":
                        if (LogTabContent != null)
                            LogTabContent.Visibility = Visibility.Visible;
                        if (LogTabButton != null)
                            SetActiveTabButtonStyle(LogTabButton);
                        break;
                }
            }
            catch (Exception)
            {
                // Ignore errors during tab switching
            }
        }

        private void SetActiveTabButtonStyle(System.Windows.Controls.Button button)
        {
            if (button == null) return;
            
            try
            {
                // Use the accent brush for the active tab
                var gradientBrush = FindResource("AccentGradient") as System.Windows.Media.Brush;
                if (gradientBrush != null)
                {
                    button.Background = gradientBrush;
                }
                else
                {
                    // Fallback to a solid orange
                    button.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(255, 140, 0));
                }
                // The foreground is set the same way whichever background branch ran, so the text
                // colour does not depend on the accent brush.
                button.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(26, 26, 46)); // dark text on orange
                // A border of 0 marks the active tab, while ResetTabButtonStyle gives inactive
                // tabs a border of 2.
                button.BorderThickness = new Thickness(0);
            }
            catch (Exception)
            {
                // Fallback if resource lookup fails
                button.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(255, 140, 0));
                button.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(26, 26, 46));
                button.BorderThickness = new Thickness(0);
            }
        }

        private void ResetTabButtonStyle(System.Windows.Controls.Button button)
        {
            if (button == null) return;
            
            try
            {
                // Reset to transparent background and secondary text color
                button.Background = System.Windows.Media.Brushes.Transparent;
                // As with the accent brush, a missing key throws and goes to the catch, while a
                // value that is not a Brush takes the grey else branch.
                var textSecondaryBrush = FindResource("TextSecondaryBrush") as System.Windows.Media.Brush;
                if (textSecondaryBrush != null)
                {
                    button.Foreground = textSecondaryBrush;
                }
                else
                {
                    button.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(128, 128, 128));
                }
                button.BorderThickness = new Thickness(2);
            }
            catch (Exception)
            {
                // Fallback if resource lookup fails
                button.Background = System.Windows.Media.Brushes.Transparent;
                button.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(128, 128, 128));
                button.BorderThickness = new Thickness(2);
            }
        }
    }
}
