/*
 * Describes one removal: the removed pieces, their count, the type of the first piece and the
 * score earned. A regular chain scores the square of its length, so 4 pieces give 16; a mine
 * removal scores 25 per piece.
 */
using System.Collections.Generic;
using System.Linq;

namespace ChainPop.Simulation
{
  public class RemoveResult
  {
    public int RemoveCount { get; private set; }
    public List<Piece> RemovedPieces { get; private set; }
    public int Score { get; private set; }
    public int Type { get; private set; }

    /// <summary>
    /// All members stay at zero or null, so its score is 0.
    /// </summary>
    public static readonly RemoveResult Empty = new RemoveResult();

    private int GetScore(IEnumerable<Piece> pieces)
    {
      if (this == Empty)
      {
        return 0;
      }

      if (Type == PieceTypes.Mine)
      {
        return 25 * pieces.Count();
      }

      return (int)System.Math.Pow(RemoveCount, 2);
    }

    public RemoveResult(List<Piece> removedPieces)
    {
      RemovedPieces = removedPieces;
      RemoveCount = removedPieces.Count();
      // The list must not be empty, since First throws on an empty sequence.
      Type = removedPieces.First().Type;
      Score = GetScore(removedPieces);
    }

    private RemoveResult()
    {
    }
  }
}
