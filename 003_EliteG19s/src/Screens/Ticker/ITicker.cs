/*
 * A disposable ticker that draws each frame with click state, can be paused or set active, updates
 * its feed asynchronously and holds an optional animation.
 */
using SharpDX;
using System;
using System.Threading.Tasks;

namespace EliteG19s.Screens.Ticker
{
    public interface ITicker : IDisposable
    {
        ScrollItemTickerAnimation? ActiveAnimation { get; set; }
        public bool IsActive { get; set; }
        void Draw(Vector2 startPosition, long ticks, bool isClicked, Vector2 clickLocation);
        void Pause();
        Task UpdateFeedAsync();
    }
}
