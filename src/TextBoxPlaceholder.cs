/*
 * TextBox.PlaceholderText, which net48's Windows Forms lacks: the prompt is kept for each box and
 * shown as the native cue banner where the platform has one (Windows).
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TCPViewerPro;

static class TextBoxPlaceholder
{
    private const int EM_SETCUEBANNER = 0x1501;
    private static readonly ConditionalWeakTable<TextBox, string> prompts = new();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => prompts.TryGetValue(box, out var text) ? text : "";
            set
            {
                prompts.Remove(box);
                prompts.Add(box, value);
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                if (box.IsHandleCreated) SendMessage(box.Handle, EM_SETCUEBANNER, IntPtr.Zero, value);
                else box.HandleCreated += (_, _) => SendMessage(box.Handle, EM_SETCUEBANNER, IntPtr.Zero, box.PlaceholderText);
            }
        }
    }
}
