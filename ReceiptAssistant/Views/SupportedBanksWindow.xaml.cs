/*
 * Fills two lists, supported and coming-soon banks. Each line joins display name, status label and
 * description with full-width spaces.
 */
using System.Windows;
using ReceiptAssistant.Core;
using ReceiptAssistant.Core.Models;

namespace ReceiptAssistant.Views;

public partial class SupportedBanksWindow : Window
{
    public SupportedBanksWindow()
    {
        InitializeComponent();
        SupportedList.ItemsSource = SupportedBanks.Supported.Select(Describe);
        ComingSoonList.ItemsSource = SupportedBanks.ComingSoon.Select(Describe);
    }

    private static string Describe(SupportedBank bank) =>
        $"{bank.DisplayName}　{SupportedBanks.GetStatusLabel(bank.Level)}　{bank.Description}";
}
