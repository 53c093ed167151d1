using System;
using System.Linq;
using System.Threading;
using ChainPop.Simulation;

namespace ChainPop.Example
{
  /// <summary>
  /// Plays one game the way a game window does: it takes each Layout the time thread queues, hands
  /// it back, and now and then pops the chain at a piece, until the game is over.
  /// </summary>
  public static class Program
  {
    private const string BestScoreFile = "best-score.xml";

    public static void Main(string[] args)
    {
      int best = XmlSerializationHelper.Deserialize<int>(BestScoreFile);
      Console.WriteLine("Best score so far: {0}", best);

      var game = new Game(args.Length > 0 ? int.Parse(args[0]) : 5);
      game.StateChanged += (s, e) => Console.WriteLine("State: {0}", e.State);
      game.Start();

      var random = new Random();
      int frames = 0;
      while (game.State != GameState.Over)
      {
        Layout layout = null;
        lock (game.SpaceTime.Layouts)
          if (game.SpaceTime.Layouts.Count > 0)
            layout = game.SpaceTime.Layouts.Dequeue();
        if (layout == null)
        {
          Thread.Sleep(1);
          continue;
        }

        // A window draws the layout's artefacts here.
        layout.ClearLayout();
        frames++;

        if (frames == 200)
        {
          game.Pause();
          game.Resume();
        }

        if (frames % 40 == 0)
        {
          Piece piece;
          lock (game.SpaceTime)
          {
            var pieces = game.SpaceTime.BspTree.Items;
            piece = pieces.ElementAt(random.Next(pieces.Count));
          }
          RemoveResult result = game.RemovePiece(piece);
          Console.WriteLine("Pop: {0} of type {1} for {2}, score {3}", result.RemoveCount, result.Type, result.Score, game.Score);
        }
      }
      game.Stop();

      Console.WriteLine("Game over after {0} frames, score {1}", frames, game.Score);
      best = Math.Max(best, game.Score);
      XmlSerializationHelper.Serialize(BestScoreFile, best);
      Console.WriteLine("Best score: {0}", best);
    }
  }
}
