/*
 * Kinds of document that can be told apart; Unsupported is zero and the default.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Desktop.Mail;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.Documents;

public enum DocumentKind { Unsupported, Image, Text, Word, Pdf }
