/*
 * Declares the form's nested data types: a theme choice with a default name, update-check
 * preferences that record when a check last ran and for which executable path and version, and a
 * release description holding a version, tag, download URL, SHA-256 string, size and notes.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows.Forms;

namespace TCPViewerPro;

public sealed partial class MainForm : Form
{
    private readonly partial record struct ThemePalette;

    private sealed class ThemeSettingsData
    {
        public string Theme { get; set; } = GreenTheme;
    }

    private sealed class UpdatePreferences
    {
        public string Repository { get; set; } = "example-owner/TCPviewerPRO";

        public bool AutoCheck { get; set; } = true;

        /// <summary>
        /// Defaults to the earliest representable time, so it precedes any recorded check time.
        /// </summary>
        public DateTimeOffset LastCheckedUtc { get; set; } = DateTimeOffset.MinValue;

        public string LastCheckedExecutablePath { get; set; } = "";

        public string LastCheckedExecutableVersion { get; set; } = "";
    }

    private sealed record AvailableRelease(
        Version Version,
        string Tag,
        string AssetUrl,
        string Sha256,
        long Size,
        string Notes);
}
