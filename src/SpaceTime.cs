/*
 * Runs a 2D circle-physics simulation on a background thread and hands snapshots of it to
 * consumers through the Layouts queue. Each AdvanceTime step may spawn a piece at the rim. It then
 * moves every piece in the BspTree under gravity toward (0.5, 0.5), friction, a centring drift and
 * collisions, ages the decorative MortalParticles, and returns a Layout. RunTime keeps producing
 * Layouts until StopTime clears the thread field or the boundary is violated, resting while more
 * than seven are waiting. Remove, Explode, the Initializer setter and RunTime's call to
 * AdvanceTime lock on this instance, so those changes do not interleave with a tick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace ChainPop.Simulation
{
    public class SpaceTime
    {
        private const int Sections = 24;
        /// <summary>
        /// Angular width of one spawn slot in radians: 360/24 = 15 degrees, about 0.2618.
        /// </summary>
        private const double AngleStep = 360d/Sections/180* Math.PI;
        private Thread _timeThread;
        private readonly BspTree _bspTree;
        private readonly List<MortalParticle> _particles;
        /// <summary>
        /// All spawn slot indices 0 to 23; _spawnAnglesWorking draws from a copy without
        /// replacement, so each slot is used once before any repeats.
        /// </summary>
        private readonly List<int> _spawnAngles;
        private List<int> _spawnAnglesWorking;
        /// <summary>
        /// Tick of the most recent spawn, compared against GetAdditionFrequency to pace new pieces.
        /// </summary>
        private ulong _lastAddition;
        private readonly double _pieceRadius;
        private Func<IEnumerable<Piece>> _initializer;
        /// <summary>
        /// Set once a settled piece passes the playfield circle; RunTime then raises BoundsViolated
        /// and stops.
        /// </summary>
        public bool BoundsWereViolated { get; private set; }

        public Queue<Layout> Layouts { get; private set; }

        public double Friction { get; set; }
        public double Restitution { get; set; }
        public ulong Tick { get; set; }
        public Point Cursor { get; set; }
        public double Gravity { get; set; }
        public Rect Extent { get; set; }
        public Point Center { get; set; }
        public bool EnforceBounds { get; set; }
        public bool AddPieces { get; set; }
        /// <summary>
        /// Setting this at once replaces every piece in the tree with the pieces the function
        /// yields, under the same lock that RunTime takes around AdvanceTime.
        /// </summary>
        public Func<IEnumerable<Piece>> Initializer
        {
            get { return _initializer; }
            set
            {
                _initializer = value;
                lock (this)
                {
                    _bspTree.Clear();
                    IEnumerable<Piece> pieces = _initializer();
                    foreach (Piece piece in pieces)
                        _bspTree.Add(piece);
                }
            }
        }

        public BspTree BspTree
        {
            get { return _bspTree; }
        }
        /// <summary>
        /// Initialise the space time manager for use.
        /// </summary>
        public SpaceTime(int gameSize)
        {
            _spawnAngles = new List<int>();
            for (int i = 0; i < Sections; i++)
                _spawnAngles.Add(i);
            _spawnAnglesWorking = _spawnAngles.ToList();

            Extent = new Rect(0, 0, 1, 1);
            Center = new Point(0.5, 0.5);
            Friction = 0.005;
            Restitution = 0.45;
            Gravity = 0.00007;
            AddPieces = true;
            EnforceBounds = true;

            _timeThread = null;

            _particles = new List<MortalParticle>();

            _bspTree = new BspTree(Extent, 7);
            // Piece radius shrinks as the board grows; for example gameSize 5 gives 0.65/9/2,
            // about 0.0361.
            _pieceRadius = 0.65/(gameSize*2 - 1)/2;
            Layouts = new Queue<Layout>();
        }

        public void StartTime()
        {
            if (_timeThread == null)
            {
                _timeThread = new Thread(RunTime);
                _timeThread.Start();
            }
        }
        /// <summary>
        /// Clearing the field first is what ends the RunTime loop; Join then waits at most 500 ms,
        /// so the thread may still be finishing when this returns.
        /// </summary>
        public void StopTime()
        {
            if (_timeThread != null)
            {
                Thread thread = _timeThread;
                _timeThread = null;
                thread.Join(500);
            }
        }
        /// <summary>
        /// True while RunTime waits for consumers to drain the Layouts queue.
        /// </summary>
        bool _resting;
        /// <summary>
        /// Producer loop: once more than seven layouts wait it rests, polling every 50 ms until
        /// fewer than three remain, so it cannot run far ahead of whoever dequeues them.
        /// </summary>
        private void RunTime()
        {
            while (_timeThread != null)
            {
                if (_resting)
                {
                    if (Layouts.Count < 3)
                    {
                        _resting = false;
                        continue;
                    }
                    Thread.Sleep(50);
                    continue;
                }
                if (Layouts.Count > 7)
                {
                    _resting = true;
                    continue;
                }
                // BoundsViolated is raised on this background thread; clearing the field ends the
                // loop only after the current layout has still been computed and queued.
                if (BoundsWereViolated)
                {
                    OnBoundsViolated();
                    _timeThread = null;
                }
                Layout layout;
                lock (this)
                {
                    layout = AdvanceTime();
                }
                lock (Layouts)
                    Layouts.Enqueue(layout);
            }
        }

        public event EventHandler<EventArgs> BoundsViolated;
        protected void OnBoundsViolated()
        {
            var handler = BoundsViolated;
            if (handler != null) handler(this, new EventArgs());
        }

        /// <summary>
        /// Rotates by an angle in degrees, keeping the length; near-zero vectors come back
        /// unchanged because normalising them gives no direction.
        /// </summary>
        private Vector RotateVector(Vector vector, double angle)
        {
            if (Math.Abs(vector.Length) < Geometry.Tolerance) return vector;

            double angleInRadians = angle * Math.PI / 180;
            Vector direction = vector;
            direction.Normalize();
            double vectorAngle = Math.Atan2(direction.Y, direction.X);

            double newAngle = vectorAngle + angleInRadians;
            var newDirection = new Vector(Math.Cos(newAngle), Math.Sin(newAngle));
            var newVector = Vector.Multiply(newDirection, vector.Length);
            if (double.IsNaN(newVector.Y) || double.IsNaN(newVector.X)) Debugger.Break();
            return newVector;
        }
        /// <summary>
        /// Pushes p1 out of p2, then turns each velocity by twice its deviation from perpendicular
        /// to the contact direction and damps it.
        /// </summary>
        private void HandleCollision(Piece p1, Piece p2)
        {
            Separate(p1, p2);

            Point collisionPoint = p1.Center + (p2.Center - p1.Center)/2;
            Vector v1 = collisionPoint - p1.Center;
            Vector v2 = collisionPoint - p2.Center;
            double angle1 = (90d - Vector.AngleBetween(v1, p1.Vector))*2;
            double angle2 = (90d - Vector.AngleBetween(v2, p2.Vector))*2;

            // Applies half the restitution loss; with Restitution 0.45 the factor is 1 - 0.55/2 =
            // 0.725.
            double coefficient = 1 - (1 - Restitution)/2;
            Vector newVector1 = RotateVector(Vector.Multiply(p1.Vector, coefficient), angle1);
            Vector newVector2 = RotateVector(Vector.Multiply(p2.Vector, coefficient), angle2);

            if (double.IsNaN(newVector1.Y) || double.IsNaN(newVector1.X)) Debugger.Break();
            if (double.IsNaN(newVector2.Y) || double.IsNaN(newVector2.X)) Debugger.Break();

            p1.Vector = newVector1;
            p2.Vector = newVector2;

            p1.LastCollision = Tick;
            p2.LastCollision = p1.LastCollision;

        }

        /// <summary>
        /// Adds v to each piece's velocity, whatever its position.
        /// </summary>
        public void AddVectorToAll(Vector v)
        {
            foreach (Piece piece in _bspTree.Items)
                piece.Vector = Vector.Add(piece.Vector, v);
        }

        /// <summary>
        /// Pulls toward the fixed point (0.5, 0.5), not the Center property, with constant
        /// magnitude Gravity regardless of distance.
        /// </summary>
        private void ApplyGravity(Particle c)
        {
            Vector v = Point.Subtract(new Point(0.5, 0.5), c.Center);
            v.Normalize();
            v = Vector.Multiply(v, Gravity);
            c.Vector = Vector.Add(c.Vector, v);
        }

        /// <summary>
        /// Scales velocity by 1 - Friction per call; with the default 0.005 a piece keeps 99.5% of
        /// its speed each tick.
        /// </summary>
        private void ApplyFriction(Particle c)
        {
            c.Vector = Vector.Multiply(c.Vector, 1 - Friction);
        }
        /// <summary>
        /// For each side of Extent the piece crosses, a helper piece placed on that edge is used
        /// with Separate to push it back, and the matching velocity component is reversed; crossing
        /// both opposite sides flips it twice, leaving it unchanged.
        /// </summary>
        private void Limit(Piece c)
        {
            double right = c.Center.X + c.Radius;
            double left = c.Center.X - c.Radius;
            double top = c.Center.Y - c.Radius;
            double bottom = c.Center.Y + c.Radius;

            double x = c.Vector.X;
            double y = c.Vector.Y;

            var substitute = new Piece(null);
            if (right > Extent.Right)
            {
                substitute.Center = new Point(Extent.Right, c.Center.Y);
                
                Separate(c, substitute);
                x = -x;
            }
            if (left < Extent.Left)
            {
                substitute.Center = new Point(Extent.Left, c.Center.Y);

                Separate(c, substitute);
                x = -x;
            }
            if (top < Extent.Top)
            {
                substitute.Center = new Point(c.Center.X, Extent.Top);

                Separate(c, substitute);
                y = -y;
            }
            if (bottom > Extent.Bottom)
            {
                substitute.Center = new Point(c.Center.X ,Extent.Bottom);

                Separate(c, substitute);
                y = -y;
            }
            c.Vector = new Vector(x, y);
        }
        private static void Displace(Particle c)
        {
            c.Center = new Point(
                c.Center.X + c.Vector.X,
                c.Center.Y + c.Vector.Y
                );
        }
        /// <summary>
        /// Moves only a, along the line from b's centre, until the centres are 1.01 times the sum
        /// of the radii apart; radii 0.03 each at distance 0.05 give ratio 1.2 and a new distance
        /// of 0.05 × 1.2 × 1.01 = 0.0606.
        /// </summary>
        private static void Separate(Piece a, Piece b)
        {
            double distance = Geometry.Distance(a, b);
            double overlap = a.Radius + b.Radius;
            double ratio = overlap/distance;
            double x = (a.Center.X - b.Center.X)*ratio;
            double y = (a.Center.Y - b.Center.Y)*ratio;
            x *= 1.01; y *= 1.01;
            a.Center = new Point(b.Center.X + x, b.Center.Y + y);
        }


        /// <summary>
        /// The centring drift computed in one tick is applied in the next.
        /// </summary>
        private Vector? _offset = null;
        
        /// <summary>
        /// Spawn-interval curve: with x = (Tick - 3000)/1000 it returns 1 - (cos x + 1)(1 +
        /// x/100)·0.35, near 1 at Tick 0 and 0.3 at Tick 3000, while the slowly growing factor
        /// deepens later dips.
        /// </summary>
        double GrowingSine(double x)
        {
            x = (x - 3000)/1000;
            return 1 - ((Math.Sin(x + Math.PI/2) + 1)*(1 + x/100)*.35);
        }
        /// <summary>
        /// Ticks between spawns: 30 times GrowingSine, truncated and never below 2; Tick 3000 gives
        /// 30 × 0.3 = 9.
        /// </summary>
        private ulong GetAdditionFrequency()
        {
            double sineV = GrowingSine(Tick);
            double newFreq = 30*sineV;
            if (newFreq < 2) return 2;
            return (ulong)newFreq;
        }

        /// <summary>
        /// RunTime calls this under the lock on this instance, which Remove, Explode and the
        /// Initializer setter also take.
        /// </summary>
        public Layout AdvanceTime()
        {
            _bspTree.TestCounter = 0;
            #region Formation
            // Spawns only when AddPieces is set and strictly more ticks than the current interval
            // have passed since the last spawn.
            if (AddPieces && Tick - _lastAddition > GetAdditionFrequency())
            {
                int i = Common.Rnd.Next(_spawnAnglesWorking.Count);
                int si = _spawnAnglesWorking[i];
                _spawnAnglesWorking.RemoveAt(i);
                // Refill the slots once all 24 have been used.
                if (_spawnAnglesWorking.Count == 0)
                    _spawnAnglesWorking = _spawnAngles.ToList();
                Piece piece = Common.GetPiece(this, Geometry.GetPointOnCircumference(AngleStep * si, 0.45), _pieceRadius, new Vector(0, 0));
                _bspTree.Add(piece);
                _lastAddition = Tick;
            }
            #endregion
            // p sums the centres before this tick's movement; their mean sets the centring drift
            // applied next tick.
            var p = new Point();
            var processed = new HashSet<Piece>();
            foreach (var piece in _bspTree.Items)
            {
                p.X += piece.Center.X;
                p.Y += piece.Center.Y;
                // Moves each piece by 5% of the last offset, nudging the cluster's mean toward
                // Center.
                if (_offset != null)
                    piece.Center = Point.Add(piece.Center, Vector.Multiply(_offset.Value, 0.05));
                ApplyGravity(piece);
                ApplyFriction(piece);
                Displace(piece);
                // Only pieces older than 60 ticks count, giving rim spawns time to fall in; a
                // piece whose edge extends past the radius-0.5 circle around (0.5, 0.5) then sets
                // the flag, and nothing in this class resets it.
                ulong? age = (Tick - piece.BornAt);
                if (age > 60 && age != null && Geometry.Distance(piece.Center, new Point(0.5, 0.5)) > (0.5 - piece.Radius) && !BoundsWereViolated)
                    BoundsWereViolated = true;
                if (piece.NeedsBspUpdate)
                    _bspTree.Update(piece);
                // Pieces already handled as the other half of a collision this tick are skipped,
                // so each pair is resolved once per tick; only the detecting piece is marked as no
                // longer at rest.
                if (!piece.IsAlone && !processed.Contains(piece))
                {
                    var other = _bspTree.DetectCollision(piece);
                    if (other != null)
                    {
                        processed.Add(other);
                        piece.IsAtRest = false;
                        HandleCollision(piece, other);
                    }
                }
                if (EnforceBounds)
                    Limit(piece);

            }
            // An empty board has no mean, so it gives no offset.
            int count = _bspTree.Items.Count;
            double dx = Center.X - (p.X/count);
            double dy = Center.Y - (p.Y/count);

            _offset = count == 0 ? (Vector?)null : new Vector(dx, dy);
            // Particles whose Born tick is still ahead are not moved yet; dead ones are removed in
            // place, with i-- keeping the index on the next element.
            for (int i = 0; i < _particles.Count; i++)
            {
                MortalParticle particle = _particles[i];
                if (particle.Born > Tick) continue;
                ApplyFriction(particle);
                Displace(particle);
                if (particle.IsDead) _particles.RemoveAt(i--);
            }
            // The counter wraps to 0 one step before UInt64.MaxValue.
            Tick++;
            if (Tick == UInt64.MaxValue)
                Tick = 0;
            // Snapshot of pieces and particles that RunTime queues for consumers.
            var layout = new Layout();
            layout.AddPieces(_bspTree.Items);
            layout.AddMortalParticles(_particles);
            return layout;
        }

        /// <summary>
        /// Lazily yields every other piece in the tree whose Geometry.Distance from piece is under
        /// 0.25.
        /// </summary>
        public IEnumerable<Piece> FindAdjacent(Piece piece)
        {
            foreach (Piece p in BspTree.Items)
            {
                if (p == piece) continue;
                double distance = Geometry.Distance(piece, p);
                if (distance < 0.25)
                    yield return p;
            }
        }
        /// <summary>
        /// ChainRemove gives the chain's size and removed pieces; each is burst into particles, and
        /// each mine also pops its neighbours, which are gathered once into extra even when several
        /// mines share them.
        /// </summary>
        public RemoveResult Remove(Piece item)
        {
            lock (this)
            {
                List<Piece> pieces;
                int size = this.BspTree.ChainRemove(item, out pieces);
                var extra = new List<Piece>();
                if (pieces != null)
                {
                    int index = 0;
                    foreach (Piece piece in pieces)
                    {
                        if (piece.Type == PieceTypes.Mine)
                        {
                            PopMinePiece(piece);
                            var adj = FindAdjacent(piece);
                            foreach (var p in adj)
                            {
                                if (extra.Contains(p)) continue;
                                extra.Add(p);
                                PopPiece(p, 0);
                            }

                        }
                        else
                        {
                            // Non-mine pieces pass their position in the chain; mine neighbours
                            // pass 0.
                            PopPiece(piece, index);
                        }
                        index++;
                    }
                }
                if (pieces != null)
                {
                    // Neighbours popped by mines join the returned pieces and leave the tree.
                    pieces.AddRange(extra);

                    foreach (var piece in extra)
                        this.BspTree.Remove(piece);
                    
                }
                // A zero size or no piece list yields RemoveResult.Empty; a positive score puts a
                // floating label at the removed piece.
                var result = size != 0 && pieces != null ? new RemoveResult(pieces) : RemoveResult.Empty;
                if (result.Score > 0)
                    ShowScoreTake(item, result.Score);
                return result;
            }
        }

        /// <summary>
        /// The label starts on a random point of the piece's rim and drifts outward at 0.002 per
        /// tick.
        /// </summary>
        public void ShowScoreTake(Piece piece, int score)
        {
            Point c = piece.Center;
            double r = piece.Radius;
            double angle = Common.Rnd.NextDouble()*(2*Math.PI);
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            double x = (cos*r) + c.X;
            double y = (sin*r) + c.Y;
            MortalParticle particle = new MortalParticle(this, 50,
                new Point(x, y),
                new Vector(cos/500, sin/500),
                0.06, 
                Artefact.GetPieceColor(piece.Type),
                score.ToString());
            _particles.Add(particle);
        }
        /// <summary>
        /// Sixteen particles in the piece's colour start on random rim points and move outward at
        /// 0.002 per tick; each Born is delayed by Common.Rnd.Next(10) ticks so the burst is
        /// staggered.
        /// </summary>
        public void PopPiece(Piece piece, int index)
        {
            Point c = piece.Center;
            double r = piece.Radius;
            for (int i = 0; i < 16; i++)
            {
                double angle = Common.Rnd.NextDouble()*(2*Math.PI);
                double cos = Math.Cos(angle);
                double sin = Math.Sin(angle);
                double x = (cos*r) + c.X;
                double y = (sin*r) + c.Y;
                MortalParticle particle = new MortalParticle(this, 25,
                                                             new Point(x, y),
                                                             new Vector(cos/500, sin/500),
                                                             0.004,
                                                             Artefact.GetPieceColor(piece.Type),
                                                             null);
                particle.Born = Tick + (ulong) Common.Rnd.Next(10);
                _particles.Add(particle);
            }

        }
        /// <summary>
        /// Mine burst: 32 particles at twice the pop speed, each with a one-in-three chance of
        /// being faint translucent grey, otherwise dark orange.
        /// </summary>
        public void PopMinePiece(Piece piece)
        {
            Point c = piece.Center;
            double r = piece.Radius;
            Color greyish = Color.FromArgb(16, 128, 128, 128);
            Color darkOrange = Colors.DarkOrange;
            for (int i = 0; i < 32; i++)
            {
                double angle = Common.Rnd.NextDouble()*(2*Math.PI);
                double cos = Math.Cos(angle);
                double sin = Math.Sin(angle);
                
                double x = (cos*r) + c.X;
                double y = (sin*r) + c.Y;
                bool lesser = Common.Rnd.Next(3) == 0;
                MortalParticle particle = new MortalParticle(this, 25,
                                                             new Point(x, y),
                                                             new Vector(cos/250, sin/250),
                                                             lesser ? 0.02 : 0.004,
                                                             lesser ? greyish : darkOrange,
                                                             null);
                particle.Born = Tick + (ulong)Common.Rnd.Next(10);
                _particles.Add(particle);
            }

        }

        /// <summary>
        /// Pushes each piece within radius of the epicenter straight away from it with force × (1 -
        /// distance); force 0.01 at distance 0.1 adds a velocity of 0.009, and at the default edge
        /// 0.3 a piece still gets 0.7 of force.
        /// </summary>
        public void Explode(Point epicenter, double force, double radius = 0.3)
        {
            lock (this)
            {
                foreach (Piece piece in _bspTree.Items)
                {
                    double distance = Geometry.Distance(piece.Center, epicenter);
                    if (distance > radius) continue;
                    double normalized = (1 - distance);
                    double computedForce = force*normalized;
                    Vector forceVector = Point.Subtract(piece.Center, epicenter);
                    forceVector.Normalize();
                    forceVector = Vector.Multiply(forceVector, computedForce);
                    piece.Vector = Vector.Add(piece.Vector, forceVector);
                }
            }

        }
    }
}
