/*
 * Holds one immutable record whose instances compare equal when all five positional values match.
 */
namespace ClipGrid;

internal sealed record Shortcut(string Id, string Label, uint Mods, uint Key, bool Next);
