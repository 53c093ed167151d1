/*
 * Checks the simulation rules directly on a SpaceTime with no running game: chain and mine removal
 * with their scores, how BspTree files pieces, gravity, friction, walls, collisions, the motion of
 * particles, and how the artefact pool recycles entries. Board builds a size-5 SpaceTime with
 * piece adding, gravity and friction off, so each rule can be seen on its own. The At helper comes
 * from JobTests through a static using. Each test clears every layout it takes, so the pool gets
 * its artefacts back.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Xunit;
using static ChainPop.Simulation.Tests.JobTests;

namespace ChainPop.Simulation.Tests
{
  /// <summary>
  /// The rules that the jobs rest on: chains, mines, the tree, the physics and the artefact pool.
  /// </summary>
  public class RuleTests
  {
    private static SpaceTime Board(params Piece[] pieces)
    {
      var spaceTime = new SpaceTime(5) { AddPieces = false, Gravity = 0, Friction = 0 };
      // The Initializer returns exactly the given pieces, which the tests then read back from
      // BspTree.Items.
      spaceTime.Initializer = () => pieces;
      return spaceTime;
    }

    [Fact]
    public void AChainTakesTouchingPiecesOfItsTypeOnly()
    {
      // a, b and c lie 0.065 apart in a row and form a chain. gap sits 0.08 past c, and otherType
      // overlaps a, yet neither joins.
      Piece a = At(0.2, 0.5, 2), b = At(0.265, 0.5, 2), c = At(0.33, 0.5, 2);
      Piece gap = At(0.41, 0.5, 2), otherType = At(0.2, 0.56, 3);
      SpaceTime spaceTime = Board(a, b, c, gap, otherType);

      RemoveResult result = spaceTime.Remove(a);

      Assert.Equal(new[] { a, b, c }, result.RemovedPieces.OrderBy(p => p.Center.X));
      // Three pieces score 9, where RemovePiece's pair scored 4.
      Assert.Equal(9, result.Score);
      Assert.Equal(2, result.Type);
      Assert.Equal(new[] { gap, otherType }, spaceTime.BspTree.Items);
    }

    [Fact]
    public void AMineGoesAloneWithEveryPieceWithinAQuarter()
    {
      // near lies 0.2 from the mine and touching 0.07, both within reach, while far lies 0.3 away.
      Piece mine = At(0.5, 0.45, PieceTypes.Mine), near = At(0.5, 0.25, 1), touching = At(0.57, 0.45, 4), far = At(0.5, 0.75, 1);
      SpaceTime spaceTime = Board(mine, near, touching, far);
      Layout layout = spaceTime.AdvanceTime();
      // The mine is drawn as Mine, and the three other pieces are expected as ColoredParticle.
      Assert.Equal("Mine ColoredParticle ColoredParticle ColoredParticle", string.Join(" ", layout.Select(x => x.Type)));
      layout.ClearLayout();

      RemoveResult result = spaceTime.Remove(mine);

      Assert.Equal(3, result.RemoveCount);
      // The mine and the two pieces in reach score 75 together.
      Assert.Equal(75, result.Score);
      Assert.Equal(new[] { far }, spaceTime.BspTree.Items);

      Piece mine2 = At(0.62, 0.45, PieceTypes.Mine), shared = At(0.56, 0.3, 1);
      // With a second mine and another piece within reach, removing the first mine still scores
      // 75.
      Assert.Equal(75, Board(mine, mine2, shared).Remove(mine).Score);
    }

    [Fact]
    public void TheTreeFilesMovesAndDropsPieces()
    {
      var tree = new BspTree(new Rect(0, 0, 1, 1), 7);
      Piece a = At(0.1, 0.1, 0), b = At(0.15, 0.1, 0);
      tree.Add(a);
      tree.Add(b);
      // b overlaps a, so DetectCollision returns it, and every node that lists a holds it in
      // Items.
      Assert.Same(b, tree.DetectCollision(a));
      Assert.All(a.BspNodes, n => Assert.Contains(a, n.Items));

      // Moving a flags it for refiling, and Update moves it into nodes that overlap its new place.
      a.Center = new Point(0.9, 0.9);
      Assert.True(a.NeedsBspUpdate);
      tree.Update(a);
      Assert.Null(tree.DetectCollision(a));
      Assert.All(a.BspNodes, n => Assert.True(Geometry.IsOverlapping(a, n.Partition)));

      tree.Remove(b);
      Assert.Empty(b.BspNodes);
      Assert.Equal(new[] { a }, tree.Items);
      Assert.Equal(new[] { a }, tree.ItemsByType[0]);
      // With b gone, a's nodes are exactly the tree's leaves.
      Assert.True(tree.Leaves.SetEquals(a.BspNodes));
    }

    [Fact]
    public void GravityPullsFrictionSlowsAndEdgesTurnPiecesBack()
    {
      Piece left = At(0.3, 0.5, 0), right = At(0.7, 0.5, 0);
      SpaceTime spaceTime = Board(left, right);
      // Gravity of 0.001 pulls the pair together, and friction of 0.1 leaves 0.001·0.9 = 0.0009
      // after one tick.
      spaceTime.Gravity = 0.001;
      spaceTime.Friction = 0.1;
      spaceTime.AdvanceTime().ClearLayout();
      Assert.Equal(0.0009, left.Vector.X, 12);
      Assert.Equal(-0.0009, right.Vector.X, 12);

      // Each piece sits 0.04 from an edge and moves 0.02 outward. The wall flips its vector and
      // keeps it inside the field.
      Piece top = At(0.5, 0.04, 0), bottom = At(0.5, 0.96, 0);
      spaceTime = Board(top, bottom);
      top.Vector = new Vector(0, -0.02);
      bottom.Vector = new Vector(0, 0.02);
      spaceTime.AdvanceTime().ClearLayout();
      Assert.Equal(new Vector(0, 0.02), top.Vector);
      Assert.Equal(new Vector(0, -0.02), bottom.Vector);
      Assert.True(top.Center.Y >= top.Radius && bottom.Center.Y <= 1 - bottom.Radius);
    }

    [Fact]
    public void CollidingPiecesBounceBackAlongTheirPath()
    {
      // The pieces start 0.12 apart and close at 0.02 a tick. After ten ticks each moves back
      // along its own line at 0.00725.
      Piece upper = At(0.5, 0.44, 0), lower = At(0.5, 0.56, 1);
      upper.Vector = new Vector(0, 0.01);
      lower.Vector = new Vector(0, -0.01);
      SpaceTime spaceTime = Board(upper, lower);

      for (int i = 0; i < 10; i++)
      {
        spaceTime.AdvanceTime().ClearLayout();
      }

      Assert.Equal(0, upper.Vector.X, 12);
      Assert.Equal(-0.00725, upper.Vector.Y, 12);
      Assert.Equal(0, lower.Vector.X, 12);
      Assert.Equal(0.00725, lower.Vector.Y, 12);
    }

    [Fact]
    public void AnEmptiedBoardLeavesLaterPiecesWhereTheyAre()
    {
      // Removing a pops both same-type pieces, which empties the board. After forty ticks, the one
      // added piece must have a real centre.
      Piece a = At(0.5, 0.47, 0), b = At(0.5, 0.53, 0);
      SpaceTime spaceTime = Board(a, b);
      spaceTime.AddPieces = true;
      spaceTime.Remove(a);
      for (int i = 0; i < 40; i++)
      {
        spaceTime.AdvanceTime().ClearLayout();
      }

      Piece added = spaceTime.BspTree.Items.Single();
      Assert.False(double.IsNaN(added.Center.X) || double.IsNaN(added.Center.Y));
      // A fresh game's first layout must hold no NaN centre either.
      Layout layout = new Game(5).SpaceTime.AdvanceTime();
      Assert.DoesNotContain(layout, x => double.IsNaN(x.Center.X));
      layout.ClearLayout();
    }

    [Fact]
    public void EveryLiveParticleMovesEveryTick()
    {
      // Removing a and b leaves a score label reading 4 with radius 0.06, which sets it apart from
      // the particles.
      Piece a = At(0.5, 0.47, 0), b = At(0.5, 0.53, 0), stay = At(0.2, 0.2, 1);
      SpaceTime spaceTime = Board(a, b, stay);
      spaceTime.Remove(a);

      Point? last = null;
      for (int i = 0; i < 45; i++)
      {
        Layout layout = spaceTime.AdvanceTime();
        Point label = layout.Single(x => x.Text == "4" && x.Radius == 0.06).Center;
        if (last != null)
        {
          // The label moves exactly 0.002 each tick over all 45 ticks.
          Assert.Equal(0.002, Geometry.Distance(last.Value, label), 9);
        }
        last = label;
        layout.ClearLayout();
      }
    }

    [Fact]
    public void RecycledArtefactsCarryNoOldTextOrAge()
    {
      // One label with the text "9" and the value 50 is added 5000 times to fill the pool with
      // labelled entries.
      var label = new MortalParticle(new SpaceTime(5), 50, new Point(), new Vector(), 0.06, new Color(), "9");
      var layout = new Layout();
      layout.AddMortalParticles(Enumerable.Repeat(label, 5000));
      layout.ClearLayout();

      // Drawing 10000 pieces reuses those entries, and none may keep their text.
      layout.AddPieces(Enumerable.Repeat(At(0.5, 0.5, 0), 10000));
      Assert.DoesNotContain(layout, x => x.Text != null);
      layout.ClearLayout();

      // A second, larger fill must show no Age on any artefact.
      layout.AddMortalParticles(Enumerable.Repeat(label, 20000));
      Assert.DoesNotContain(layout, x => x.Age != null);
      layout.ClearLayout();
    }

    [Fact]
    public void XmlHelperFailsSoftly()
    {
      string file = Path.GetTempFileName();
      try
      {
        // Unreadable XML gives null, a missing file gives the default 0, and a path under a file
        // makes Serialize return false rather than throw.
        File.WriteAllText(file, "not xml");
        Assert.Null(XmlSerializationHelper.Deserialize<int[]>(file));
        Assert.Equal(0, XmlSerializationHelper.Deserialize<int>(file + ".missing"));
        Assert.False(XmlSerializationHelper.Serialize(Path.Combine(file, "best.xml"), 1));
      }
      finally
      {
        File.Delete(file);
      }
    }
  }
}
