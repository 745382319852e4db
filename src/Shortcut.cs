using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ClipGrid;

/// <summary>
/// Positional record: equality compares all five values, ToString lists them by name.
/// </summary>
internal sealed record Shortcut(string Id, string Label, uint Mods, uint Key, bool Next);
