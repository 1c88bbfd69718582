namespace PetCompanion.Core.Life;

/// <summary>
/// One floor of the Pixy Tower.
/// </summary>
public sealed class TowerFloor
{
    public int Number { get; init; }
    public double X { get; set; }
    public double Y { get; init; }
    public double Width { get; init; }
    public double Speed { get; set; }
    public bool Spring { get; init; }
}

/// <summary>Events <see cref="TowerGame.Step"/> queues, in order, for the shell.</summary>
public enum TowerEvent
{
    /// <summary>Bounced on an ordinary floor.</summary>
    Landed,

    /// <summary>Hit a spring floor (higher, taller jump).</summary>
    Boinged,

    /// <summary>Reached a new, higher floor.</summary>
    FloorUp,

    /// <summary>A quick jump through three or more floors "without touching anything between".</summary>
    Combo,

    /// <summary>Fell below the screen.</summary>
    GameOver,
}

/// <summary>
/// Pixy Tower: bounce up an endless vertical tower in a
/// 300×600 world, with floors that appear continuously as the camera rises.
///
/// Deterministic like <see cref="Moments"/>: every floor's placement comes from
/// this instance's random, so a seeded run (tests) is exact.
/// </summary>
public sealed class TowerGame
{
    public const double Width = 300;
    public const double Height = 600;
    public const double PetWidth = 48;
    public const double PetHeight = 52;
    public const double Gravity = 1_600;

    /// <summary>Normal jump speed, px/s.</summary>
    public const double BounceSpeed = 820;

    /// <summary>Spring-floor launch speed, px/s.</summary>
    public const double SpringSpeed = 1_250;

    /// <summary>Maximum horizontal speed, px/s.</summary>
    public const double SteerSpeed = 620;

    private readonly List<TowerFloor> _floors = [];
    private readonly Random _random;
    private int _nextNumber;
    private double _nextY;
    private int _jumpStartFloor;

    /// <summary>Non-null seed follows an exact sequence (tests); null is nondeterministic.</summary>
    public TowerGame(int? seed = null)
    {
        _random = seed is { } s ? new Random(s) : new Random();
        // Floor 0 spans the whole world width so the first landing always hits.
        _floors.Add(new TowerFloor { Number = 0, X = Width / 2, Y = 0, Width = Width });
        _nextNumber = 1;
        _nextY = 0;
        X = Width / 2;
        Y = 0;
        // The run starts mid-bounce from floor 0.
        VelocityY = BounceSpeed;
        Build();
    }

    public IReadOnlyList<TowerFloor> Floors => _floors;

    public double X { get; private set; }
    public double Y { get; private set; }
    public double VelocityY { get; private set; }
    public double Camera { get; private set; }
    public int Floor { get; private set; }
    public int LastCombo { get; private set; }
    public bool IsOver { get; private set; }

    /// <summary>Whether the pet is currently moving up.</summary>
    public bool IsRising => VelocityY > 0;

    /// <summary>How fast the world scrolls (px/s) once you're above floor 5.</summary>
    public double ScrollSpeed => Floor >= 5 ? Math.Min(190, 32 + Floor * 1.1) : 0;

    /// <summary>World Y to screen Y (top-down), relative to the camera.</summary>
    public double ScreenY(double worldY) => Height - (worldY - Camera);

    /// <summary>
    /// Advances the run by up to 0.25 s in 1/120 s sub-steps and returns the
    /// events in order. Does nothing once the run is over.
    /// </summary>
    public List<TowerEvent> Step(double seconds, double steerX)
    {
        List<TowerEvent> events = [];
        if (IsOver)
        {
            return events;
        }

        double remaining = Math.Clamp(seconds, 0, 0.25);
        while (remaining > 0 && !IsOver)
        {
            // Fixed sub-steps of at most 1/120 s keep the landing check from skipping through a
            // floor on a long frame.
            double dt = Math.Min(remaining, 1.0 / 120);
            remaining -= dt;
            Tick(dt, steerX, events);
        }
        return events;
    }

    private void Tick(double dt, double steerX, List<TowerEvent> events)
    {
        // Player steering — proportional, outruns any mover.
        double target = Math.Clamp(steerX, PetWidth / 2, Width - PetWidth / 2);
        // Steering is proportional: 10 px/s per pixel of distance, capped at SteerSpeed; e.g. 30
        // px away moves at 300 px/s.
        double desired = Math.Clamp((target - X) * 10, -SteerSpeed, SteerSpeed) * dt;
        X = Math.Clamp(X + desired, PetWidth / 2, Width - PetWidth / 2);

        // Floor movers bounce off the side walls.
        foreach (TowerFloor f in _floors)
        {
            if (f.Speed == 0)
            {
                continue;
            }
            f.X += f.Speed * dt;
            // Only the direction flips, so a floor may sit slightly past the wall for one step
            // before it comes back.
            if (f.X - f.Width / 2 < 0 || f.X + f.Width / 2 > Width)
            {
                f.Speed = -f.Speed;
            }
        }

        double prevY = Y;
        VelocityY -= Gravity * dt;
        Y += VelocityY * dt;

        // Only land on the way down — a floor never stops a jump going up.
        if (VelocityY < 0)
        {
            foreach (TowerFloor f in _floors)
            {
                // Lands only when this step crossed the floor's height going down, from at or
                // above it to at or below it.
                if (prevY < f.Y || Y > f.Y)
                {
                    continue;
                }
                // The landing zone extends 30% of the pet's width past each floor edge, about 14
                // px.
                if (Math.Abs(X - f.X) > f.Width / 2 + PetWidth * 0.3)
                {
                    continue;
                }

                Y = f.Y;
                VelocityY = f.Spring ? SpringSpeed : BounceSpeed;
                events.Add(f.Spring ? TowerEvent.Boinged : TowerEvent.Landed);

                if (f.Number > Floor)
                {
                    // The combo counts floor numbers gained since the last landing, e.g. floor 4
                    // to floor 7 is 3 and counts as a Combo.
                    LastCombo = f.Number - _jumpStartFloor;
                    Floor = f.Number;
                    events.Add(LastCombo >= 3 ? TowerEvent.Combo : TowerEvent.FloorUp);
                }
                // Updated on every landing, including lower floors, so a combo always measures
                // from the most recent touch.
                _jumpStartFloor = f.Number;
                break;
            }
        }

        // Camera only ever rises — falling never scrolls it back down.
        Camera = Math.Max(Camera + ScrollSpeed * dt, Math.Max(Camera, Y - Height * 0.45));

        // The run ends once the pet is a full pet height below the camera's bottom edge.
        if (Y < Camera - PetHeight)
        {
            IsOver = true;
            events.Add(TowerEvent.GameOver);
            return;
        }

        Build();
    }

    /// <summary>
    /// Spawn floors ahead of the camera and drop old ones behind it, keeping
    /// the floor the pet last reached.
    /// </summary>
    private void Build()
    {
        // Floors are generated up to 200 px above the top of the screen.
        while (_nextY < Camera + Height + 200)
        {
            int number = _nextNumber++;
            // Gaps are 72 to 110 px plus up to 40 more as numbers rise, capped from floor 160.
            double gap = 72 + _random.NextDouble() * 38 + Math.Min(40, number * 0.25);
            _nextY += gap;

            // Widths shrink from 118 px to a 58 px floor by number 120, then vary by ±15%.
            double width = Math.Max(58, 118 - number * 0.5) * (0.85 + _random.NextDouble() * 0.3);
            double x = width / 2 + _random.NextDouble() * (Width - width);
            // Moving floors appear after floor 30, with a chance rising 1% per floor to 45%, at 60
            // to 130 px/s in either direction.
            double speed = number > 30 && _random.NextDouble() < Math.Min(0.45, (number - 30) * 0.01)
                ? (60 + _random.NextDouble() * 70) * (_random.Next(2) == 0 ? -1 : 1)
                : 0;

            _floors.Add(new TowerFloor
            {
                Number = number,
                X = x,
                Y = _nextY,
                Width = width,
                Speed = speed,
                Spring = number > 8 && _random.NextDouble() < 0.06,
            });
        }

        // The floor the pet last reached is kept even when it is far below the camera.
        _floors.RemoveAll(f => f.Y < Camera - 120 && f.Number != Floor);
    }
}
