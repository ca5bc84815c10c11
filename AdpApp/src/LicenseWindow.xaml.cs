/*
 * Shows whether a license is installed and, if not, lets the user paste a key to install one. The
 * constructor renders the current state once, and each successful activation renders it again.
 */
using System;
using System.Windows;
using AdpCore;

namespace AdpApp;

public partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
        Refresh();
    }

    private void Refresh()
    {
        var lic = License.Current();
        if (lic is null)
        {
            InfoText.Text = "Trial mode: 1 folder per scan, 3 levels deep, " +
                            "no report exports. Buy a license at vendor-store.example and paste the key below.";
            EntryPanel.Visibility = ActivateBtn.Visibility = Visibility.Visible;
            return;
        }
        InfoText.Text = $"Licensed to {lic.Email}. Thank you for supporting small software.";
        EntryPanel.Visibility = ActivateBtn.Visibility = Visibility.Collapsed;
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // If Install throws, its message goes into the error box and nothing else changes;
            // Refresh runs only after an install that returns normally.
            License.Install(KeyBox.Text);
            ErrorBox.Visibility = Visibility.Collapsed;
            Refresh();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
            ErrorBox.Visibility = Visibility.Visible;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
