using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace CommercialDictation.Windows;

/// <summary>
/// InsertOutcome lists the possible results of one insertion attempt.
/// </summary>
public enum InsertOutcome
{
    Inserted,
    TargetGone,
    CouldNotFocus,
    NotEditable,
    Interrupted,
    Failed,
    Administrator,
}

public enum InsertScope
{
    /// <summary>Selected text, or the text at the cursor when nothing is selected.</summary>
    Selection,

    /// <summary>The last item placed.</summary>
    LatestDictation,

    /// <summary>The whole document.</summary>
    All,
}

/// <summary>
/// Reaches into Microsoft Word itself, through the native object model Word
/// publishes on its document window.
/// </summary>
public static class WordInsertion
{
    // -- oleacc.dll ---------------------------------------------------------

    /// <summary>IDispatch, published by the application that owns the window.</summary>
    private static readonly Guid IDispatch = new("00020400-0000-0000-C000-000000000046");

    /// <summary>OBJID_NATIVEOM: the object Word publishes for it.</summary>
    private const uint ObjidNativeOm = 0xFFFFFFF0;

    /// <summary>wdSelectionIP: a cursor with nothing selected.</summary>
    private const int WdSelectionIp = 1;

    /// <summary>wdSelectionNormal: a run of selected text.</summary>
    private const int WdSelectionNormal = 2;

    /// <summary>
    /// Asking the window for OBJID_NATIVEOM with IDispatch returns Word's own object model, reached
    /// late-bound.
    /// </summary>
    [DllImport("oleacc.dll")]
    private static extern int AccessibleObjectFromWindow(
        nint window,
        uint objectId,
        ref Guid iid,
        [MarshalAs(UnmanagedType.IDispatch)] out object? result);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder name, int count);

    /// <summary>
    /// True when the executable at this path is Microsoft Word.
    /// </summary>
    public static bool IsWord(string executablePath) =>
        string.Equals(Path.GetFileName(executablePath), "WINWORD.EXE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the window is Word's document window, the one the native
    /// object model is published on.
    /// </summary>
    private static bool IsDocumentWindow(nint window)
    {
        // A null window handle has no class name to read.
        if (window == nint.Zero)
        {
            return false;
        }

        // Capacity 16 fits the expected class name; longer names come back truncated and so cannot
        // match.
        var name = new StringBuilder(16);
        GetClassName(window, name, name.Capacity);
        return name.ToString() == "_WwG";
    }
}
