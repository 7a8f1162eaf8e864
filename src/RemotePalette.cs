/*
 * Immutable set of thirteen colours plus a dark flag; as a record, palettes with equal values
 * compare equal.
 */
using System.Drawing;

namespace Velravo;

internal sealed record RemotePalette(
    Color Background,
    Color Sidebar,
    Color Surface,
    Color Border,
    Color Text,
    Color Muted,
    Color Accent,
    Color AccentBackground,
    Color Editor,
    Color Hover,
    Color Active,
    Color Input,
    Color PrimaryText,
    bool Dark);
