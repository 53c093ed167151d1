/*
 * A list of pooled artefacts for one render pass: pieces and particles are converted through the
 * Artefact factories, and ClearLayout hands every entry back to the pool before emptying the list.
 */
using System.Collections.Generic;
using System.Linq;

namespace ChainPop.Simulation
{
  public class Layout : List<Artefact>
  {
    public void AddPieces(IEnumerable<Piece> pieces)
    {
      AddRange(pieces.Select(Artefact.FromPiece));
    }

    public void AddMortalParticles(IEnumerable<MortalParticle> particles)
    {
      AddRange(particles.Select(Artefact.FromMortalParticle));
    }

    /// <summary>
    /// Run this before the list is discarded, so the pooled artefacts go back and Count falls to
    /// match.
    /// </summary>
    public void ClearLayout()
    {
      foreach (var i in this)
      {
        Artefact.Return(i);
      }

      Clear();
    }
  }
}
