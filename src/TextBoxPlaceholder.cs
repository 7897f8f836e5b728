/*
 * TextBox.PlaceholderText, which .NET Framework lacks: the text is kept per box and, on Windows,
 * shown as the box's cue banner (EM_SETCUEBANNER); other platforms only keep it.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MySQLFront;

internal static class TextBoxPlaceholder
{
    private static readonly ConditionalWeakTable<TextBox, string> Texts = new();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    private static void Show(TextBox box)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT && box.IsHandleCreated)
            SendMessage(box.Handle, 0x1501, IntPtr.Zero, box.PlaceholderText);
    }

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Texts.TryGetValue(box, out var text) ? text : "";
            set
            {
                if (!Texts.TryGetValue(box, out _)) box.HandleCreated += (_, _) => Show(box);
                Texts.Remove(box);
                Texts.Add(box, value);
                Show(box);
            }
        }
    }
}
