// Stand-in for WPF's PresentationCore under Mono, which does not have it: only the members of
// System.Windows.Media that ChainPop.Simulation calls.
namespace System.Windows.Media
{
  public struct Color
  {
    public byte A { get; set; }
    public byte R { get; set; }
    public byte G { get; set; }
    public byte B { get; set; }

    public static Color FromArgb(byte a, byte r, byte g, byte b)
    {
      return new Color { A = a, R = r, G = g, B = b };
    }
  }

  public static class Colors
  {
    public static Color DarkOrange
    {
      get { return Color.FromArgb(255, 255, 140, 0); }
    }
  }
}
