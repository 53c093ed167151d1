/*
 * A spatial index for pieces: a binary partition tree whose nodes halve their rectangle along the
 * longer side, down to a fixed depth. Each piece is stored in every leaf it overlaps and keeps a
 * list of those leaves in BspNodes, so removal and re-insertion only visit those leaves. BspTree
 * also holds a flat set of all items and a per-type set used for chain removal. Add, Remove,
 * Update and ChainRemove lock the tree, and DetectCollision compares a piece only with pieces that
 * share one of its leaves.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;

namespace ChainPop.Simulation
{
  public class BspNode
  {
    public HashSet<Piece> Items { get; private set; }
    public BspNode Left { get; set; }
    public BspNode Right { get; set; }
    public Rect Partition { get; set; }
    public BspNode Parent { get; private set; }

    public BspNode(Rect partition, BspNode parent)
    {
      Partition = partition;
      Parent = parent;
    }

    /// <summary>
    /// Recurses through depth levels and creates each node only when a piece reaches it; at depth 0
    /// the node acts as a leaf that holds items.
    /// </summary>
    public void Add(Piece item, int depth)
    {
      if (depth == 0)
      {
        if (Items == null)
        {
          Items = new HashSet<Piece>();
        }

        item.BspNodes.Add(this);
        Items.Add(item);
        return;
      }

      // Existing children keep their partition; the rectangle of a missing child is computed from
      // this node's rectangle.
      Rect left = Left != null ? Left.Partition : GetLeft();
      Rect right = Right != null ? Right.Partition : GetRight();

      // Both tests can pass, so a piece near the split line is stored in both halves.
      if (Geometry.IsOverlapping(item, left))
      {
        if (Left == null)
        {
          Left = new BspNode(left, this);
        }
        Left.Add(item, depth - 1);
      }
      if (Geometry.IsOverlapping(item, right))
      {
        if (Right == null)
        {
          Right = new BspNode(right, this);
        }
        Right.Add(item, depth - 1);
      }
    }

    /// <summary>
    /// Splitting along the longer side keeps partitions close to square; a square is split into
    /// left and right halves.
    /// </summary>
    private Rect GetLeft()
    {
      if (Partition.Width >= Partition.Height)
      {
        return new Rect(Partition.X, Partition.Y, Partition.Width / 2, Partition.Height);
      }

      return new Rect(Partition.X, Partition.Y, Partition.Width, Partition.Height / 2);
    }

    private Rect GetRight()
    {
      double f;
      if (Partition.Width >= Partition.Height)
      {
        return new Rect(Partition.X + (f = Partition.Width / 2), Partition.Y, f, Partition.Height);
      }

      return new Rect(Partition.X, Partition.Y + (f = Partition.Height / 2), Partition.Width, f);
    }
  }

  public class BspTree
  {
    private readonly int _depth;

    public HashSet<Piece> Items { get; private set; }
    public Dictionary<int, HashSet<Piece>> ItemsByType { get; set; }
    public HashSet<BspNode> Leaves { get; private set; }
    public BspNode Root { get; private set; }
    /// <summary>
    /// Counts the piece comparisons made by DetectCollision; nothing here resets it.
    /// </summary>
    public int TestCounter { get; set; }

    public BspTree(Rect partition, int depth)
    {
      Root = new BspNode(partition, null);
      _depth = depth;
      Leaves = new HashSet<BspNode>();
      Items = new HashSet<Piece>();
      ItemsByType = new Dictionary<int, HashSet<Piece>>();
    }

    public void Clear()
    {
      Items.Clear();
      ItemsByType.Clear();
      Leaves.Clear();
      // A fresh root drops all nodes, but pieces still list their old leaves in BspNodes.
      Root = new BspNode(Root.Partition, null);
    }

    private void AddByType(Piece item)
    {
      if (!ItemsByType.ContainsKey(item.Type))
      {
        ItemsByType.Add(item.Type, new HashSet<Piece>());
      }

      ItemsByType[item.Type].Add(item);
    }

    public void Add(Piece item)
    {
      lock (this)
      {
        Items.Add(item);
        AddByType(item);
        Root.Add(item, _depth);

        foreach (BspNode node in item.BspNodes)
        {
          if (!Leaves.Contains(node))
          {
            Leaves.Add(node);
          }
        }
      }
    }

    /// <summary>
    /// A depth-first flood fill over pieces of one type: each piece near the current one is added
    /// and then searched in turn, and the Contains check stops pieces from being visited twice. Two
    /// pieces count as neighbours when their centre distance is below the sum of their radii plus
    /// 0.01, or plus 0.15 when the tested piece is a mine; two regular pieces of radius 0.03
    /// connect below 0.07.
    /// </summary>
    private static void ChainRemoveInternal(Piece item, IEnumerable<Piece> items, List<Piece> remove)
    {
      if (remove == null)
      {
        throw new NullReferenceException();
      }

      if (remove.Contains(item))
      {
        return;
      }

      remove.Add(item);
      foreach (Piece test in items)
      {
        if (item == test)
        {
          continue;
        }

        double dist = Geometry.Distance(test, item);
        if (dist < test.Radius + item.Radius + (test.Type == PieceTypes.Mine ? 0.15 : 0.01))
        {
          ChainRemoveInternal(test, items, remove);
        }
      }
    }

    public int ChainRemove(Piece item, out List<Piece> removedPieces)
    {
      lock (this)
      {
        // Only pieces of the clicked type are searched, so a chain never crosses into another
        // type.
        HashSet<Piece> items = ItemsByType[item.Type];

        List<Piece> internalList = new List<Piece>();
        ChainRemoveInternal(item, items, internalList);

        // A lone regular piece stays in place and the call returns 0, while a mine is removed even
        // when alone.
        removedPieces = internalList.Count <= 1 && item.Type != PieceTypes.Mine ? null : internalList;
        int result = removedPieces != null ? internalList.Count : 0;

        if (removedPieces != null)
        {
          // Removal waits until the flood fill has finished, because changing the per-type set
          // while it is being enumerated would throw.
          foreach (var i in internalList)
          {
            Remove(i);
          }
        }
        return result;
      }
    }

    public void Remove(Piece item)
    {
      lock (this)
      {
        Items.Remove(item);
        ItemsByType[item.Type].Remove(item);

        List<BspNode> removeNodes = new List<BspNode>();

        foreach (BspNode node in item.BspNodes)
        {
          node.Items.Remove(item);
          // A leaf left empty is unlinked from its parent and dropped from Leaves; nodes higher up
          // stay even if they end up with no children.
          if (node.Items.Count == 0)
          {
            if (node.Parent.Left == node)
            {
              node.Parent.Left = null;
            }
            else
            {
              node.Parent.Right = null;
            }

            Leaves.Remove(node);
          }
          removeNodes.Add(node);
        }

        // The piece's leaf list is cleared in a second loop, because a list cannot be changed
        // inside its own foreach.
        foreach (BspNode node in removeNodes)
        {
          item.BspNodes.Remove(node);
        }
      }
    }

    /// <summary>
    /// Re-indexes a moved piece: it leaves all its current leaves, pruning empty ones as Remove
    /// does, and is then inserted again from the root.
    /// </summary>
    public void Update(Piece item)
    {
      lock (this)
      {
        List<BspNode> removeNodes = new List<BspNode>();
        foreach (BspNode node in item.BspNodes)
        {
          node.Items.Remove(item);
          if (node.Items.Count == 0)
          {
            if (node.Parent.Left == node)
            {
              node.Parent.Left = null;
            }
            else
            {
              node.Parent.Right = null;
            }

            Leaves.Remove(node);
          }
          removeNodes.Add(node);
        }

        foreach (BspNode node in removeNodes)
        {
          item.BspNodes.Remove(node);
        }

        Root.Add(item, _depth);

        foreach (BspNode node in item.BspNodes)
        {
          if (!Leaves.Contains(node))
          {
            Leaves.Add(node);
          }
        }
      }
    }

    /// <summary>
    /// Returns the first piece in a shared leaf whose circle overlaps this one, or null if there is
    /// none; it takes no lock.
    /// </summary>
    public Piece DetectCollision(Piece item)
    {
      foreach (BspNode node in item.BspNodes)
      {
        foreach (Piece test in node.Items)
        {
          TestCounter++;
          if (item == test)
          {
            continue;
          }

          if (Geometry.IsOverlapping(item, test))
          {
            return test;
          }
        }
      }
      return null;
    }
  }
}
