/*
 * A particle that fades out over a fixed number of SpaceTime ticks after its creation. Its color
 * keeps the given RGB while the alpha falls linearly with age, and IsDead becomes true once the
 * age passes LifeSpan.
 */
using System.Windows;
using System.Windows.Media;

namespace ChainPop.Simulation
{
  public class MortalParticle : Particle
  {
    private readonly Color _color;
    private readonly SpaceTime _spaceTime;

    public ulong Born { get; set; }
    public uint LifeSpan { get; set; }
    public string Text { get; set; }

    public Color Color
    {
      get
      {
        return Color.FromArgb(GetAlpha(), _color.R, _color.G, _color.B);
      }
    }

    public bool IsDead
    {
      // At an age of exactly LifeSpan the particle is already fully transparent but not yet dead.
      get { return _spaceTime.Tick > Born + LifeSpan; }
    }

    public MortalParticle(SpaceTime spaceTime, uint lifeSpan, Point center, Vector vector, double radius, Color color, string text = null)
    {
      _spaceTime = spaceTime;
      Born = spaceTime.Tick;
      LifeSpan = lifeSpan;
      _color = color;
      Center = center;
      Vector = vector;
      Radius = radius;
      Text = text;
      RenderAs = ArtefactType.ColoredParticle;
    }

    private byte GetAlpha()
    {
      ulong age = _spaceTime.Tick - Born;

      if (age > LifeSpan)
      {
        return 0;
      }

      // A LifeSpan of 100 at age 25 gives percent 0.75 and an alpha of 191.
      double percent = 1 - age / (double)LifeSpan;
      return (byte)(255 * percent);
    }
  }
}
