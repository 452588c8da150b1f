using System.Windows;
using System.Windows.Controls;

namespace CommercialDictation.Windows;

/// <summary>One document that ships beside the program.</summary>
public readonly record struct LegalDocument(string File, string Title);

/// <summary>Shows the text of a legal document that ships beside the program.</summary>
public sealed class LegalDocumentWindow : Window
{
    public static readonly IReadOnlyList<LegalDocument> Documents =
    [
        new("Terms.md", "Terms of use"),
        new("Privacy.md", "Privacy"),
    ];

    public LegalDocumentWindow(string title, string file)
    {
        Title = title;
        Width = 560;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "Surface");
        SetResourceReference(ForegroundProperty, "Ink");
        string text;
        try
        {
            text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, Path.GetFileName(file)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write(ex, "legal");
            text = "This document could not be opened.";
        }

        Content = new ScrollViewer
        {
            Padding = new Thickness(24),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
        };
        WindowChrome.Attach(this);
    }
}
