/*
 * Gives every dialog one layout: the title, a 480-wide window sized to its content's height, the
 * given controls stacked in order, and below them a right-aligned row of buttons, in the order
 * given, each calling its action when clicked.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace RenvoDex.Views;

/// <summary>A small dialog built in code: its controls above a row of buttons.</summary>
public class DialogBase : Window
{
    protected void Layout(string title, IEnumerable<Control> controls, params (string text, Action click)[] buttons)
    {
        Title = title;
        Width = 480;
        SizeToContent = SizeToContent.Height;
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var (text, click) in buttons)
        {
            Button button = new() { Content = text };
            button.Click += (_, _) => click();
            row.Children.Add(button);
        }
        StackPanel panel = new() { Margin = new Thickness(12), Spacing = 8 };
        panel.Children.AddRange(controls);
        panel.Children.Add(row);
        Content = panel;
    }
}
