using System.Windows;
using System.Windows.Controls;
using CynoTra.Models;

namespace CynoTra.Views.Controls;

/// <summary>
/// Collapsed handle shown at the screen edge after the user docks the panel.
/// </summary>
public partial class CollapsedEdgeHandleControl : UserControl
{
    public CollapsedEdgeHandleControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Toggle visibility based on docked state + edge. Only one of the three
    /// handles is ever visible at a time.
    /// </summary>
    public void SetState(bool isCollapsed, DockEdge edge)
    {
        // Each edge enables exactly one handle, so at most one is visible; when isCollapsed is
        // false all three are hidden.
        LeftCollapsedHandle.Visibility  = (isCollapsed && edge == DockEdge.Right) ? Visibility.Visible : Visibility.Collapsed;
        RightCollapsedHandle.Visibility = (isCollapsed && edge == DockEdge.Left)  ? Visibility.Visible : Visibility.Collapsed;
        TopCollapsedHandle.Visibility   = (isCollapsed && edge == DockEdge.Top)   ? Visibility.Visible : Visibility.Collapsed;
    }
}
