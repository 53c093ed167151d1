/*
 * Owns a SpaceTime, keeps a score and a game state, and raises StateChanged only when the state
 * actually changes. The constructor gives SpaceTime a hexagon initializer sized to the board, and
 * a bounds violation reported by SpaceTime ends the game. RemovePiece forwards to SpaceTime.Remove
 * and adds the result's score to the total.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace ChainPop.Simulation
{
  public class Game
  {
    public SpaceTime SpaceTime { get; private set; }
    public int Score { get; set; }
    public GameState State { get; private set; }

    public event EventHandler<GameStateChangedEventArgs> StateChanged;

    public Game(int gameSize)
    {
      SpaceTime = new SpaceTime(gameSize);
      // Fits the widest row of 2*gameSize-1 pieces into 0.65 of the unit width; gameSize 5 gives
      // 0.65/9/2, about 0.036.
      double pieceRadius = 0.65 / (gameSize * 2 - 1) / 2;
      SpaceTime.Initializer = () => CreateHexagon(new Point(0.5, 0.5), gameSize, pieceRadius);
      State = GameState.Title;
      SpaceTime.BoundsViolated += SpaceTime_BoundsViolated;
    }

    /// <summary>
    /// Calls that repeat the current state are ignored, so listeners see each transition only once.
    /// </summary>
    private void SetState(GameState state)
    {
      if (State == state)
      {
        return;
      }

      State = state;
      OnStateChanged(new GameStateChangedEventArgs(state));
    }

    protected void OnStateChanged(GameStateChangedEventArgs args)
    {
      var h = StateChanged;
      if (h != null) h(this, args);
    }

    public void Pause()
    {
      Stop(true);
    }

    public void Resume()
    {
      Start();
    }

    public void Start()
    {
      SpaceTime.StartTime();
      SetState(GameState.Started);
    }

    private void SpaceTime_BoundsViolated(object sender, EventArgs e)
    {
      SetState(GameState.Over);
    }

    public void Stop()
    {
      Stop(false);
    }

    public void Stop(bool pause)
    {
      SpaceTime.StopTime();
      SetState(pause ? GameState.Paused : GameState.Stopped);
    }

    public RemoveResult RemovePiece(Piece item)
    {
      RemoveResult result = SpaceTime.Remove(item);
      Score += result.Score;
      return result;
    }

    /// <summary>
    /// Yields pieces lazily in rows whose width grows from side to 2*side-1 and then shrinks back;
    /// side 3 gives rows of 3, 4, 5, 4 and 3, or 19 pieces.
    /// </summary>
    public IEnumerable<Piece> CreateHexagon(Point center, int side, double circleRadius)
    {
      int lineWidth = side;
      int lines = side * 2 - 1;
      double circleDiameter = circleRadius * 2;
      // In hexagonal packing, rows of touching circles sit r*sqrt(3) apart; the tiny addend keeps
      // neighbours from touching exactly.
      double yoffs = Math.Sqrt(circleDiameter * circleDiameter - circleRadius * circleRadius) + .0001;
      double xoffs = circleDiameter + .0001;
      double xo = center.X - ((side - 1) / 2d * circleDiameter);
      double y = center.Y - ((side - 1) * yoffs);

      for (int j = 0; j < lines; j++)
      {
        double x = xo;
        for (int i = 0; i < lineWidth; i++)
        {
          // A null SpaceTime leaves BornAt unset on these initial pieces.
          yield return Common.GetPiece(null, new Point(x, y), circleRadius);
          x += xoffs;
        }
        y += yoffs;

        // Each new row starts half a step further left while rows widen, then half a step further
        // right as they narrow.
        if (j < side - 1)
        {
          xo -= xoffs / 2d;
          lineWidth++;
        }
        else
        {
          xo += xoffs / 2d;
          lineWidth--;
        }
      }
    }
  }

  public class GameStateChangedEventArgs : EventArgs
  {
    public GameState State { get; set; }

    public GameStateChangedEventArgs(GameState state)
    {
      State = state;
    }
  }
}
