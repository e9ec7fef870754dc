/*
 * Declares five internal enum values; None is zero, the default.
 */
namespace NordeTra;

internal enum MetaKind { None, Image, Svg, Pdf, Media }
