using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalroRia.ViewModels;

namespace ZalroRia.Controls;

/// <summary>
/// Interaction logic for SwitchLoginUserControl.xaml
/// </summary>
public partial class SwitchLoginUserControl : UserControl
{
    private readonly SwitchLoginViewModel _viewModel;

    public SwitchLoginUserControl(SwitchLoginViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel; // Set DataContext to the ViewModel
    }

    /// <summary>
    /// Activate and the subscription are undone in Unloaded, so a Loaded/Unloaded pair leaves the
    /// handler attached at most once.
    /// </summary>
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        _viewModel.Activate(); // Attach PropertyChanged handler
        // Subscribe to PropertyChanged to focus password box when view changes
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Force focus immediately
        FocusPasswordBox();
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        _viewModel.Deactivate(); // Detach PropertyChanged handler
        // Unsubscribe to prevent memory leaks
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Focus password box when returning to login view
        if (e.PropertyName == nameof(SwitchLoginViewModel.IsPasswordVisible) && !_viewModel.IsPasswordVisible)
        {
            FocusPasswordBox();
        }
    }

    /// <summary>
    /// Input priority runs after pending layout and render work, so focus is set once the
    /// PasswordBox can take it.
    /// </summary>
    private void FocusPasswordBox()
    {
        // Use Dispatcher to ensure focus after UI updates
        Dispatcher.BeginInvoke(new Action(() =>
        {
            PasswordBox.Focus();
            Keyboard.Focus(PasswordBox);
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Every call returns the same task, which completes only when the view model completes
    /// ShowLoginTask.
    /// </summary>
    public Task<bool> ShowLoginAsync()
    {
        return _viewModel.ShowLoginTask.Task;
    }

    public void CancelLoginIfIncomplete()
    {
        // The view model decides what counts as incomplete; this only forwards the request.
        _viewModel.CancelLogin();
    }
    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Update SecurePassword when PasswordBox changes
        if (DataContext is SwitchLoginViewModel viewModel)
        {
            // PasswordBox.Password is not a dependency property and cannot be bound, so the
            // SecurePassword is copied here on every change.
            viewModel.Password = ((PasswordBox)sender).SecurePassword;
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Execute the LoginCommand manually
            if (_viewModel.LoginCommand?.CanExecute(null) == true)
            {
                _viewModel.LoginCommand.Execute(null);
            }
            // Enter is marked handled even when LoginCommand cannot run, so it never reaches other
            // controls.
            e.Handled = true; // Prevent further handling
        }
    }
}
