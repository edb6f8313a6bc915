/*
 * Supplies the program's icon, used for the window and the header image. The art is missing, so
 * the icon is a plain blank placeholder drawn in code: a white rounded square.
 */
using System.Windows;
using System.Windows.Media;

namespace ErasePdf {
  internal static class AppBrand {
    public static ImageSource LoadIcon() {
      DrawingImage image = new DrawingImage(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, 32, 32), 6, 6)));
      // Frozen, so the same image can serve as the window's icon and the header's source.
      image.Freeze();
      return image;
    }
  }
}
