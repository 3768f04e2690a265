/*
 * Runs a dialog for creating a snippet or editing an existing one, covering its title, note,
 * content and pin scope. The constructor chooses the mode, decides once whether the content is
 * editable, fills the fields and selects the scope. The Loaded handler then picks which field gets
 * focus. Saving checks the content, copies the trimmed values into the Result properties and sets
 * DialogResult to true, while Cancel sets it to false. The scope travels through ComboBoxItem Tag
 * strings shared by SelectScope and SaveButton_Click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CynoTra.Models;
using CynoTra.Views.Controllers;
using CynoTra.Infrastructure;
using CynoTra.Services;

namespace CynoTra.Views;

public partial class SnippetEditorWindow : Window
{
    /// <summary>
    /// Fixed in the constructor; it drives read-only state, the focus target, save validation and
    /// whether ResultContent is null.
    /// </summary>
    private readonly bool _isContentEditable;

    public string ResultTitle { get; private set; } = string.Empty;
    public string ResultNote { get; private set; } = string.Empty;
    /// <summary>
    /// Null after saving when the content box was read-only.
    /// </summary>
    public string? ResultContent { get; private set; }
    public PinScope ResultPinScope { get; private set; } = PinScope.AppPinned;

    public SnippetEditorWindow(string currentAppDisplayName, ClipItem? editingItem = null, PinScope defaultScope = PinScope.AppPinned)
    {
        InitializeComponent();
        ThemeBridge.ApplyTitleBar(this);
        AppIconCoordinator.ApplyCurrentToWindow(this);
        CurrentAppScopeItem.Content = AppLocalization.F("Str_EditorScopeAppPinned", currentAppDisplayName);

        if (editingItem == null)
        {
            // New snippet mode
            Title = AppLocalization.T("Str_EditorTitleNew");
            _isContentEditable = true;
            SelectScope(defaultScope);
        }
        else
        {
            // Edit mode
            Title = AppLocalization.T("Str_EditorTitleEdit");
            TitleTextBox.Text = editingItem.Title ?? string.Empty;
            NoteTextBox.Text = editingItem.Note ?? string.Empty;

            // Relies on enum order: every content type up to and including Code counts as editable
            // text, so text-like types must stay at or before Code.
            _isContentEditable = editingItem.ContentType <= ClipContentType.Code;
            // When PlainText is null the preview text is shown instead.
            ContentTextBox.Text = editingItem.PlainText ?? editingItem.PreviewText;
            ContentTextBox.IsReadOnly = !_isContentEditable;

            if (!_isContentEditable)
            {
                ContentTextBox.Opacity = 0.72;
                BinaryHintText.Visibility = Visibility.Visible;
            }

            SelectScope(editingItem.PinScope);
        }

        // A new item focuses the title; an edited item focuses the content if editable, otherwise
        // the title.
        Loaded += (_, _) =>
        {
            if (editingItem == null)
            {
                TitleTextBox.Focus();
            }
            else
            {
                if (_isContentEditable)
                {
                    ContentTextBox.Focus();
                }
                else
                {
                    TitleTextBox.Focus();
                }
            }
        };
    }

    private void SelectScope(PinScope scope)
    {
        // These strings must match the Tags on the ScopeComboBox items and in SaveButton_Click;
        // any other PinScope maps to "None".
        string tag = scope switch
        {
            PinScope.AppPinned => "AppPinned",
            PinScope.GlobalPinned => "GlobalPinned",
            _ => "None"
        };

        foreach (ComboBoxItem item in ScopeComboBox.Items)
        {
            if (string.Equals(item.Tag as string, tag, StringComparison.Ordinal))
            {
                ScopeComboBox.SelectedItem = item;
                return;
            }
        }

        // No item carried the tag, so the first item is selected.
        ScopeComboBox.SelectedIndex = 0;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Only editable content is checked, and whitespace-only text passes because IsNullOrEmpty
        // is used.
        if (_isContentEditable && string.IsNullOrEmpty(ContentTextBox.Text))
        {
            MessageBox.Show(
                this,
                AppLocalization.T("Str_EditorEmptyContent"),
                AppLocalization.T("Str_PromptTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            ContentTextBox.Focus();
            return;
        }

        ResultTitle = TitleTextBox.Text.Trim();
        ResultNote = NoteTextBox.Text.Trim();
        // Content is kept untrimmed, unlike the title and note.
        ResultContent = _isContentEditable ? ContentTextBox.Text : null;

        string? selectedTag = (ScopeComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
        // No selection or an unknown tag gives PinScope.None.
        ResultPinScope = selectedTag switch
        {
            "GlobalPinned" => PinScope.GlobalPinned,
            "AppPinned" => PinScope.AppPinned,
            _ => PinScope.None
        };

        // The Result properties are filled before this, so they are ready when ShowDialog returns
        // true.
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // The Result properties keep their defaults on cancel.
        DialogResult = false;
        Close();
    }
}
