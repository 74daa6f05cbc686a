using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace Delve.Desktop;

/// <summary>
/// Confetti in the brand's colours that falls over the account window once a licence activates;
/// it takes no input, so the settings stay usable while it plays, and hides itself when done.
/// </summary>
public sealed class LicenseCelebration : Control
{
    /// <summary>
    /// 150 frames at 16 ms per tick is about 2.4 seconds of animation.
    /// </summary>
    private const int Frames = 150;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    private readonly List<Piece> pieces = [];
    private int frame;

    private sealed class Piece
    {
        public Point Position;
        public Vector Velocity;
        public double Angle, Spin, Width, Height;
        public IBrush Brush = Brushes.White;
    }

    public LicenseCelebration()
    {
        IsHitTestVisible = false;
        IsVisible = false;
        timer.Tick += (_, _) => Step();
    }

    /// <summary>Starts a burst from the top centre, tinted from the brand colour; a running one restarts.</summary>
    public void Play(Color brand)
    {
        Stop();
        var random = new Random();
        var colors = new[] { brand, MapControl.Mix(brand, Colors.White, 0.45), MapControl.Mix(brand, Colors.Black, 0.25), Color.Parse("#F5B83D"), Color.Parse("#36A766") };
        // The floor of 1 still gives a spawn point when the control has not been measured yet and
        // its width is 0.
        var width = Math.Max(Bounds.Width, 1);
        for (var index = 0; index < 90; index++)
        {
            // The angle is between 0 and π, so the cosine spreads pieces left and right. Vertical
            // speed is sin × speed × 0.6 + 1, which is at least 1, so every piece starts moving
            // down.
            var direction = random.NextDouble() * Math.PI;
            var speed = 4 + random.NextDouble() * 8;
            pieces.Add(new Piece
            {
                Position = new Point(width / 2 + (random.NextDouble() - 0.5) * width * 0.3, -8),
                Velocity = new Vector(Math.Cos(direction) * speed, Math.Sin(direction) * speed * 0.6 + 1),
                Angle = random.NextDouble() * 360, Spin = (random.NextDouble() - 0.5) * 24,
                Width = 5 + random.NextDouble() * 5, Height = 3 + random.NextDouble() * 4,
                Brush = new SolidColorBrush(colors[index % colors.Length]),
            });
        }
        IsVisible = true;
        timer.Start();
        InvalidateVisual();
    }

    public void Stop()
    {
        timer.Stop();
        pieces.Clear();
        frame = 0;
        IsVisible = false;
    }

    private void Step()
    {
        // The 150th tick calls Stop, which clears the pieces and hides the control.
        if (++frame >= Frames) { Stop(); return; }
        foreach (var piece in pieces)
        {
            // Each frame applies 1.5% drag on both axes and adds 0.35 downward, acting as gravity.
            piece.Velocity = new Vector(piece.Velocity.X * 0.985, piece.Velocity.Y * 0.985 + 0.35);
            piece.Position += piece.Velocity;
            piece.Angle += piece.Spin;
        }
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        // The last third fades out.
        using var fade = context.PushOpacity(Math.Clamp((Frames - frame) / (Frames / 3.0), 0, 1));
        foreach (var piece in pieces)
        {
            // The piece rotates about its own centre first and is then moved into place; swapping
            // the two matrices would swing it around the origin instead.
            using var transform = context.PushTransform(Matrix.CreateRotation(piece.Angle * Math.PI / 180) *
                Matrix.CreateTranslation(piece.Position.X, piece.Position.Y));
            context.FillRectangle(piece.Brush, new Rect(-piece.Width / 2, -piece.Height / 2, piece.Width, piece.Height));
        }
    }
}
