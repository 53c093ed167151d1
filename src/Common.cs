/*
 * Provides a seeded shared random generator and a factory that creates pieces with a random type.
 */
using System.Windows;

namespace ChainPop.Simulation
{
  public static class Common
  {
    /// <summary>
    /// A fixed seed makes the sequence of piece types repeat from run to run; ResetRnd starts the
    /// sequence over.
    /// </summary>
    public static System.Random Rnd = new System.Random(1263517);

    public static void ResetRnd()
    {
      Rnd = new System.Random(1263517);
    }

    public static Piece GetPiece(SpaceTime spaceTime, Point center, double radius = 0.03, Vector velocity = new Vector())
    {
      // About one draw in 250 yields a mine; otherwise a second draw picks a regular type from 0
      // to 4.
      return new Piece(spaceTime) { Center = center, Radius = radius, Vector = velocity, Type = Rnd.Next(250) == 1 ? PieceTypes.Mine : Rnd.Next(5) };
    }
  }
}
