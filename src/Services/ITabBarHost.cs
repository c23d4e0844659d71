/*
 * Gives tab bar code one contract for reaching the tab bar, its scroll viewer and two button
 * panels, the terminal, split and home screen views, the tab and shell style managers and
 * settings, plus callbacks that refresh the history sidebar, update home screen visibility and run
 * actions on the UI.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CyvaNor.Models;
using CyvaNor.Settings;
using CyvaNor.Terminal;

namespace CyvaNor.Services;

/// <summary>
/// Host interface for tab bar operations.
/// </summary>
public interface ITabBarHost
{
    // UI Elements
    ItemsControl TabBar { get; }
    ScrollViewer TabScrollViewer { get; }
    StackPanel InlineTabButtons { get; }
    StackPanel StickyTabButtons { get; }
    TerminalControl TerminalView { get; }
    SplitPaneHost SplitView { get; }
    FrameworkElement HomeScreen { get; }
    TabManager TabManager { get; }
    ShellStyleManager ShellStyleManager { get; }
    AppSettings Settings { get; }

    // Methods
    void RefreshHistorySidebar();
    void UpdateHomeScreenVisibility();
    void InvokeOnUI(Action action);
    void BeginInvokeOnUI(Action action);
}
