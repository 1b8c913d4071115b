/*
 * Binds the support page to its view model, calling Activate on every Loaded and Deactivate on
 * every Unloaded.
 */
using ZalroRia.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZalroRia.Pages;

public partial class SupportPage : Page
{
    public SupportPage(SupportPageViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) => viewModel.Activate();
        Unloaded += (_, _) => viewModel.Deactivate();
    }
}
