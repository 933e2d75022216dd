/*
 * Immutable record holding one icon element's shape kind, path data, position, size, corner radii
 * and paint flags.
 */
namespace Jaltatec_App.Icons;

internal sealed record HugeIconElement(
  HugeIconShape Shape,
  string Data,
  double X,
  double Y,
  double Width,
  double Height,
  double RadiusX,
  double RadiusY,
  bool Stroke,
  bool Fill,
  double Opacity,
  bool EvenOdd
);
