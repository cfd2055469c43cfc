/*
 * Levels of symbol richness for display output, from plain ASCII to emoji.
 */
namespace Tunnel.ClientApp.Display;

public enum SymbolTier { Ascii, Unicode, Emoji }
