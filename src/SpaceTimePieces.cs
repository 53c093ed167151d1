/*
 * Defines the simulated piece and the geometry helpers that the partition tree and the chain
 * search rely on. A piece carries its type, its birth tick when created inside a SpaceTime, and
 * the list of tree leaves it currently sits in; NeedsBspUpdate and IsAlone are computed from that
 * list. Geometry works in the unit square used by Game, with angles in radians.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;

namespace ChainPop.Simulation
{
  public class Piece : Particle
  {
    public ulong? BornAt { get; set; }
    public SpaceTime SpaceTime { get; private set; }

    public Piece(SpaceTime spaceTime)
    {
      Type = 0;
      BspNodes = new List<BspNode>();
      RenderAs = ArtefactType.Piece;
      SpaceTime = spaceTime;
      // Pieces created without a SpaceTime, such as those of the initial hexagon, have no birth
      // tick.
      BornAt = spaceTime == null ? (ulong?)null : SpaceTime.Tick;
    }

    public List<BspNode> BspNodes { get; set; }

    public bool NeedsBspUpdate
    {
      get { return GetNeedsBspUpdate(); }
    }

    public bool Remove { get; set; }
    public ulong LastCollision { get; set; }
    public bool IsAtRest { get; set; }
    public int Type { get; set; }

    /// <summary>
    /// True when no leaf holding this piece contains another piece; also true when the piece is in
    /// no leaf at all.
    /// </summary>
    public bool IsAlone
    {
      get
      {
        return BspNodes.All(bspNode => bspNode.Items.Count <= 1);
      }
    }

    /// <summary>
    /// As soon as any edge of the circle touches or crosses a leaf boundary, the piece must be
    /// re-indexed with BspTree.Update.
    /// </summary>
    private bool GetNeedsBspUpdate()
    {
      return BspNodes.Any(bspNode => !Geometry.IsInside(this, bspNode.Partition));
    }
  }

  public static class Geometry
  {
    public static readonly double Tolerance = 0.0000000001;

    public static Point GetPointOnCircumference(double angle, double radius)
    {
      Point center = new Point(0.5, 0.5);
      // Without a given centre, the circle is drawn around the middle of the unit square.
      return GetPointOnCircumference(center, angle, radius);
    }

    public static Point GetPointOnCircumference(Point center, double angle, double radius)
    {
      double cosAngle = Math.Cos(angle);
      double sinAngle = Math.Sin(angle);

      double x = (cosAngle * radius) + center.X;
      double y = (sinAngle * radius) + center.Y;

      return new Point(x, y);
    }

    public static bool IsOverlapping(Piece a, Piece b)
    {
      double radius = a.Radius + b.Radius;
      double radiusSquared = radius * radius;

      // Comparing squared values avoids a square root; circles that only touch do not count as
      // overlapping.
      return DistanceSquared(a, b) < radiusSquared;
    }

    /// <summary>
    /// The whole circle must lie strictly inside rect.
    /// </summary>
    public static bool IsInside(Piece item, Rect rect)
    {
      double right = item.Center.X + item.Radius;
      double left = item.Center.X - item.Radius;
      double top = item.Center.Y - item.Radius;
      double bottom = item.Center.Y + item.Radius;

      return right < rect.Right && left > rect.Left && top > rect.Top && bottom < rect.Bottom;
    }

    /// <summary>
    /// True when the circle's bounding box lies within the rectangle grown by the piece's diameter
    /// on every side. For the rectangle from x 0 to 0.5 and a radius of 0.03 the margin is 0.06, so
    /// a piece centred at x 0.52 still belongs to it, while a piece centred at 0.1 does not belong
    /// to the half from 0.5 to 1.
    /// </summary>
    public static bool IsOverlapping(Piece item, Rect rect)
    {
      double tolerance = item.Radius * 2;

      double right = item.Center.X + item.Radius;
      double left = item.Center.X - item.Radius;
      double top = item.Center.Y - item.Radius;
      double bottom = item.Center.Y + item.Radius;

      return right <= rect.Right + tolerance && left >= rect.Left - tolerance && top >= rect.Top - tolerance && bottom <= rect.Bottom + tolerance;

    }

    public static double DistanceSquared(Piece a, Piece b)
    {
      double dx = a.Center.X - b.Center.X;
      double dy = a.Center.Y - b.Center.Y;

      return dx * dx + dy * dy;
    }

    public static double Distance(Piece a, Piece b)
    {
      double dx = a.Center.X - b.Center.X;
      double dy = a.Center.Y - b.Center.Y;

      return Math.Sqrt(dx * dx + dy * dy);
    }

    public static double Distance(Point a, Point b)
    {
      double dx = a.X - b.X;
      double dy = a.Y - b.Y;

      return Math.Sqrt(dx * dx + dy * dy);
    }

    public static double Speed(Piece item)
    {
      double vx = item.Vector.X;
      double vy = item.Vector.Y;

      return Math.Sqrt(vx * vx + vy * vy);
    }
  }
}
