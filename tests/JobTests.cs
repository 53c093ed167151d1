/*
 * Exercises the simulation library end to end through Game and SpaceTime: building the starting
 * board, the time thread that fills the Layouts queue, adding pieces, popping chains, ending a
 * game on a bounds violation, pushing pieces, returning artefacts to the pool and XML round trips.
 * Several tests read static state such as Artefact.Count, so the assembly attribute below makes
 * xUnit run tests one at a time. At and WaitFor are shared helpers that RuleTests also imports.
 * Both tests that start the time thread stop it in a finally block, so a failed assertion leaves
 * no thread running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChainPop.Simulation.Tests
{
  /// <summary>
  /// One test a job of the library, through Game as a game window uses it.
  /// </summary>
  public class JobTests
  {
    /// <summary>
    /// Builds a loose piece with no SpaceTime, so test boards can be laid out by hand with a
    /// default radius of 0.03.
    /// </summary>
    internal static Piece At(double x, double y, int type, double radius = 0.03)
    {
      return new Piece(null) { Center = new Point(x, y), Radius = radius, Type = type };
    }

    /// <summary>
    /// Polls every 10 ms for at most 500 tries, about five seconds, then returns the condition's
    /// final value for the caller to assert. A condition with side effects, such as drainUntilOver,
    /// runs once more at the end.
    /// </summary>
    internal static bool WaitFor(Func<bool> condition)
    {
      for (int i = 0; i < 500 && !condition(); i++)
      {
        Thread.Sleep(10);
      }

      return condition();
    }

    [Fact]
    public void NewGameLaysTheSameHexagonAfterResetRnd()
    {
      // Resetting the random source before each construction is what makes the two boards
      // comparable.
      Common.ResetRnd();
      var game = new Game(5);
      List<Piece> pieces = game.SpaceTime.BspTree.Items.ToList();

      Assert.Equal(GameState.Title, game.State);
      // A size of 5 gives a hexagon of 61 pieces, 3·5·4+1.
      Assert.Equal(61, pieces.Count);
      Assert.All(pieces, p => Assert.Equal(0.65 / 9 / 2, p.Radius, 12));
      // The centres average to the middle of the unit field, to three decimals.
      Assert.Equal(0.5, pieces.Average(p => p.Center.X), 3);
      Assert.Equal(0.5, pieces.Average(p => p.Center.Y), 3);

      Common.ResetRnd();
      // The type and centre of every piece, in order, must repeat after a second reset.
      Assert.Equal(pieces.Select(p => p.Type + "@" + p.Center), new Game(5).SpaceTime.BspTree.Items.Select(p => p.Type + "@" + p.Center));
    }

    [Fact]
    public void TimeThreadQueuesLayoutsAndRestsThroughPauseAndResume()
    {
      var game = new Game(5);
      var states = new List<GameState>();
      game.StateChanged += (s, e) => states.Add(e.State);
      // This is the same queue the time thread fills, so every access locks it, as any consumer
      // must.
      Queue<Layout> layouts = game.SpaceTime.Layouts;
      Action<int> take = n =>
      {
        lock (layouts)
          for (int i = 0; i < n; i++)
            layouts.Dequeue().ClearLayout();
      };
      try
      {
        game.Start();
        // The thread is expected to stop filling at 8 queued layouts.
        Assert.True(WaitFor(() => layouts.Count == 8));
        take(4);
        // After four are taken, 200 ms pass with no refill, because four is not low enough. Taking
        // two more, down to two, makes the thread fill the queue to 8 again.
        Thread.Sleep(200);
        Assert.Equal(4, layouts.Count);
        take(2);
        Assert.True(WaitFor(() => layouts.Count == 8));
        game.Pause();
        game.Resume();
      }
      finally
      {
        game.Stop();
      }

      // Each call raises one StateChanged, in call order.
      Assert.Equal("Started Paused Started Stopped", string.Join(" ", states));
    }

    [Fact]
    public void AdvanceTimeAddsAPieceAfterThirtyTicksAndDrawsEachPiece()
    {
      Common.ResetRnd();
      SpaceTime spaceTime = new Game(5).SpaceTime;
      // Thirty ticks keep the starting 61 pieces, and the 31st tick adds one.
      for (int i = 0; i < 30; i++)
      {
        spaceTime.AdvanceTime().ClearLayout();
      }
      Assert.Equal(61, spaceTime.BspTree.Items.Count);

      Layout layout = spaceTime.AdvanceTime();

      Assert.Equal(62, spaceTime.BspTree.Items.Count);
      // The new piece is the only one whose SpaceTime is set.
      Piece added = spaceTime.BspTree.Items.Single(p => p.SpaceTime != null);
      Assert.Equal(0.45, Geometry.Distance(added.Center, new Point(0.5, 0.5)), 2);
      // The layout holds one artefact per piece, in tree order, coloured by the piece's type.
      Assert.Equal(spaceTime.BspTree.Items.Select(p => Artefact.GetPieceColor(p.Type)), layout.Select(a => a.Color));
      Assert.Equal(spaceTime.BspTree.Items.Select(p => p.Center), layout.Select(a => a.Center));
      layout.ClearLayout();
    }

    [Fact]
    public void RemovePiecePopsTheChainScoresItAndShowsFadingParticles()
    {
      var game = new Game(5);
      // a and b share a type and touch, other has a different type, and lone is too far away to
      // join.
      Piece a = At(0.40, 0.5, 0), b = At(0.46, 0.5, 0), other = At(0.52, 0.5, 1), lone = At(0.7, 0.5, 0);
      // With this Initializer the board holds these four pieces instead of a hexagon.
      game.SpaceTime.Initializer = () => new[] { a, b, other, lone };

      RemoveResult result = game.RemovePiece(a);

      Assert.Equal(2, result.RemoveCount);
      // A chain of two scores 4, and the game adds it to its running score.
      Assert.Equal(4, result.Score);
      Assert.Equal(4, game.Score);
      Assert.Equal(new[] { other, lone }, game.SpaceTime.BspTree.Items);
      // A piece with no partner scores nothing and stays on the board.
      Assert.Equal(0, game.RemovePiece(lone).Score);
      Assert.Equal(4, game.Score);
      Assert.Contains(lone, game.SpaceTime.BspTree.Items);

      Layout layout = game.SpaceTime.AdvanceTime();
      // The next layout holds the two remaining pieces, 32 particles and one score label reading
      // 4.
      Assert.Equal(2 + 32 + 1, layout.Count);
      Assert.Equal("4", layout.Single(x => x.Text != null).Text);
      layout.ClearLayout();
      // Sixty more ticks let every particle and the label fade, leaving one artefact per piece.
      for (int i = 0; i < 60; i++)
      {
        game.SpaceTime.AdvanceTime().ClearLayout();
      }
      Assert.Equal(game.SpaceTime.BspTree.Items.Count, game.SpaceTime.AdvanceTime().Count);
    }

    [Fact]
    public void APieceOlderThanSixtyTicksOutsideTheFieldEndsTheGame()
    {
      var game = new Game(5);
      SpaceTime spaceTime = game.SpaceTime;
      // With no new pieces and no gravity, the board stays as it was set.
      spaceTime.AddPieces = false;
      spaceTime.Gravity = 0;
      // The second piece is built with the SpaceTime, and the test expects it to break the bounds
      // once it is older than sixty ticks.
      spaceTime.Initializer = () => new[] { At(0.1, 0.1, 0), new Piece(spaceTime) { Center = new Point(0.9, 0.9), Radius = 0.03 } };
      int raised = 0;
      spaceTime.BoundsViolated += (s, e) => raised++;
      Func<bool> drainUntilOver = () =>
      {
        lock (spaceTime.Layouts)
          while (spaceTime.Layouts.Count > 0)
            spaceTime.Layouts.Dequeue().ClearLayout();
        return game.State == GameState.Over;
      };
      try
      {
        game.Start();
        // Draining keeps the queue from filling, so the time thread can reach the end of the game.
        Assert.True(WaitFor(drainUntilOver));
        // The later waits and drains show that no layouts arrive after the game is over, that
        // BoundsViolated fired once and that Tick stayed at 63.
        Thread.Sleep(100);
        drainUntilOver();
        Thread.Sleep(100);
        Assert.Empty(spaceTime.Layouts);
        Assert.Equal(1, raised);
        Assert.Equal(63ul, spaceTime.Tick);
      }
      finally
      {
        game.Stop();
      }
    }

    [Fact]
    public void ExplodePushesNearPiecesAwayAndAddVectorToAllAddsToEach()
    {
      var game = new Game(5);
      Piece near = At(0.6, 0.5, 0), far = At(0.9, 0.5, 1);
      game.SpaceTime.Initializer = () => new[] { near, far };

      // The explosion at the centre has strength 0.01 and reach 0.3. near, 0.1 away, gets 0.009
      // outward, and far, 0.4 away, is untouched.
      game.SpaceTime.Explode(new Point(0.5, 0.5), 0.01, 0.3);

      Assert.Equal(0.009, near.Vector.X, 12);
      Assert.Equal(new Vector(), far.Vector);

      // The same vector is added to every piece, whatever it already holds.
      game.SpaceTime.AddVectorToAll(new Vector(0, 0.002));
      Assert.Equal(0.002, near.Vector.Y, 12);
      Assert.Equal(new Vector(0, 0.002), far.Vector);
    }

    [Fact]
    public void ClearLayoutHandsEveryArtefactBackToThePool()
    {
      Layout layout = new Game(5).SpaceTime.AdvanceTime();
      // The count is read after the first layout, which holds 61 piece artefacts.
      int count = Artefact.Count;

      layout.ClearLayout();

      Assert.Empty(layout);
      // Clearing lowers Artefact.Count by the 61 returned artefacts.
      Assert.Equal(count - 61, Artefact.Count);
    }

    [Fact]
    public void SerializeWritesDataThatDeserializeReadsBack()
    {
      string file = Path.GetTempFileName();
      try
      {
        // Serialize reports success as a bool, and the list comes back in order.
        Assert.True(XmlSerializationHelper.Serialize(file, new List<int> { 3, 25 }));
        Assert.Equal(new[] { 3, 25 }, XmlSerializationHelper.Deserialize<List<int>>(file));
      }
      finally
      {
        File.Delete(file);
      }
    }
  }
}
