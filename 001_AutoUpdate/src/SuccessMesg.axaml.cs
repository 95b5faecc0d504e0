/*
 * Code-behind for a message window: pressing the title bar drags it, and closing it by any means
 * ends the whole process.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace AutoUpdate;

public partial class SuccessMesg : Window
{
    public SuccessMesg()
    {
        InitializeComponent();
    }

    private void CloseButtonClicked(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
    private void TitleBar_PointerPressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        this.BeginMoveDrag(e);
    }

    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        try
        {
            // Exit code 0 ends the application, so the close button ends everything, not just this
            // window.
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine("@SuccesMessage-Close: " + ex.Message);
        }
    }
}
