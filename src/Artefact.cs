/*
 * Turns simulation objects into pooled records used for drawing. FromPiece and FromMortalParticle
 * both take an Artefact from a shared queue that starts with 2000 instances, then fill in its
 * fields. Retrieve and Return lock the pool and adjust Count, so Count tracks how many artefacts
 * are handed out and not yet returned. Callers must give each artefact back through Return, which
 * Layout does for a whole list at once.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace ChainPop.Simulation
{
  public class Particle
  {
    public double Radius { get; set; }
    public Point Center { get; set; }
    public Vector Vector { get; set; }
    public ArtefactType RenderAs { get; set; }
  }

  public class Artefact : Particle
  {
    /// <summary>
    /// Shared by all threads; every access goes through lock(Pool).
    /// </summary>
    private static readonly Queue<Artefact> Pool;

    public Color Color { get; set; }
    public ArtefactType Type { get; set; }
    public string Text { get; set; }
    public static int Count { get; set; }
    /// <summary>
    /// Ticks since the piece was born; null for mortal particles.
    /// </summary>
    public ulong? Age { get; set; }

    static Artefact()
    {
      Pool = new Queue<Artefact>(2000);

      for (int i = 0; i < 2000; i++)
      {
        Pool.Enqueue(new Artefact());
      }
    }

    public static Artefact FromPiece(Piece piece)
    {
      Artefact a = Retrieve();
      a.Radius = piece.Radius;
      a.Center = piece.Center;
      a.Color = GetPieceColor(piece.Type);
      a.Text = null;
      a.Type = piece.Type == PieceTypes.Mine ? ArtefactType.Mine : ArtefactType.ColoredParticle;
      // Pieces built without a SpaceTime have no birth tick, so their age is ulong.MaxValue.
      a.Age = piece.BornAt == null ? ulong.MaxValue : piece.SpaceTime.Tick - piece.BornAt;
      return a;
    }

    public static Artefact FromMortalParticle(MortalParticle particle)
    {
      Artefact a = Retrieve();
      a.Radius = particle.Radius;
      a.Center = particle.Center;
      a.Color = particle.Color;
      a.Type = particle.RenderAs;
      a.Text = particle.Text;
      a.Age = null;
      return a;
    }

    public static void Return(Artefact artefact)
    {
      lock (Pool)
      {
        Pool.Enqueue(artefact);
        Count--;
      }
    }

    public static Artefact Retrieve()
    {
      lock (Pool)
      {
        Count++;
        // If the pool is empty, a fresh instance is created, so Retrieve never runs dry; the new
        // instance joins the pool once it is returned.
        return Pool.Count > 0 ? Pool.Dequeue() : new Artefact();
      }
    }

    /// <summary>
    /// Piece types 0 to 4 each map to a distinct opaque color; any other type, such as the mine
    /// value 1000, is white.
    /// </summary>
    public static Color GetPieceColor(int type)
    {
      switch (type)
      {
        case 0: return Color.FromArgb(255, 255, 69, 0);
        case 1: return Color.FromArgb(255, 30, 144, 255);
        case 2: return Color.FromArgb(255, 124, 252, 0);
        case 3: return Color.FromArgb(255, 255, 215, 0);
        case 4: return Color.FromArgb(255, 255, 0, 255);
        default: return Color.FromArgb(255, 255, 255, 255);
      }
    }
  }
}
