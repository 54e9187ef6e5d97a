/*
 * Runs an endless horizontal ticker over a queue of data items, drawing each one through a pooled
 * TRenderer. Render walks the visible renderers from left to right and moves any that report
 * themselves not visible into a pool. It then keeps starting renderers at the right end while
 * there is room and data. Each item it takes from the queue goes back on the end, so the content
 * loops until the queue is replaced or cleared. Renderers are reused through Initialize and then
 * Start. Clear and Dispose release the visible renderers and the pooled ones.
 */
using System;
using System.Collections.Generic;
using SharpDX;
using System.Linq;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using Brush = SharpDX.Direct2D1.Brush;
using Color = SharpDX.Color;

namespace EliteG19s.Animations
{
    public class TickerBand<TData, TRenderer> : IDisposable
        where TRenderer : TickerRenderer<TData>, new()
    {
        private readonly Display _display;
        /// <summary>
        /// Works as a round robin: every item shown is enqueued again, so the queue keeps its
        /// length.
        /// </summary>
        private readonly Queue<TData> _dataItems = new Queue<TData>();
        /// <summary>
        /// Ordered oldest (leftmost) first; the last node's right edge decides where the next item
        /// starts.
        /// </summary>
        private readonly LinkedList<TRenderer> _visibleRenderers = new LinkedList<TRenderer>();
        /// <summary>
        /// Pooled renderers stay alive until Clear and are reset with Initialize and Start before
        /// reuse.
        /// </summary>
        private readonly Stack<TRenderer> _rendererPool = new Stack<TRenderer>();

        private readonly long _itemDuration; // e.g., ticks to cross the screen

        /// <summary>
        /// Because shown items are enqueued again, this stays true until the queue is emptied by
        /// Clear or by a null or empty replacement with nothing left on screen.
        /// </summary>
        public bool HasItems => _dataItems.Count > 0 || _visibleRenderers.Count > 0;

        public TickerBand(Display display, long itemDuration)
        {
            _display = display;
            _itemDuration = itemDuration;
        }

        public void AddItem(TData item)
        {
            _dataItems.Enqueue(item);
        }

        public void ReplaceDataQueue(IEnumerable<TData> items)
        {
            ReplaceDataQueue(items, false);
        }

        public void ReplaceDataQueueAndFlush(IEnumerable<TData> items)
        {
            ReplaceDataQueue(items, true);
        }

        /// <summary>
        /// Without flushing, items already on screen keep scrolling and only the items waiting to
        /// appear change. Flushing disposes the visible renderers instead of pooling them. A null
        /// sequence leaves the queue empty.
        /// </summary>
        private void ReplaceDataQueue(IEnumerable<TData> items, bool flushVisibleRenderers)
        {
            if (flushVisibleRenderers)
            {
                DisposeVisibleRenderers();
            }

            _dataItems.Clear();
            if (items == null)
            {
                return;
            }

            foreach (TData item in items)
            {
                _dataItems.Enqueue(item);
            }
        }

        /// <summary>
        /// The band stays usable after Clear, because Render builds new renderers when the pool is
        /// empty.
        /// </summary>
        public void Clear()
        {
            _dataItems.Clear();
            DisposeVisibleRenderers();
            foreach (TRenderer renderer in _rendererPool)
            {
                renderer.Dispose();
            }
            _rendererPool.Clear();
        }

        private void DisposeVisibleRenderers()
        {
            foreach (TRenderer renderer in _visibleRenderers)
            {
                renderer.Dispose();
            }
            _visibleRenderers.Clear();
        }

        public float Render(float y, float displayWidth, long currentTicks)
        {
            // With nothing visible, or when the last visible renderer is recycled this frame, this
            // stays at displayWidth, so the next item starts at the right edge.
            float lastItemEndX = displayWidth;

            // 1. Render existing visible items
            var currentNode = _visibleRenderers.First;
            while (currentNode != null)
            {
                var nextNode = currentNode.Next; // Store next before potential removal
                float itemEndX = currentNode.Value.Render(y, currentTicks);
                // If an item is no longer visible (off-screen left), return it to the pool
                if (!currentNode.Value.IsVisible)
                {
                    _rendererPool.Push(currentNode.Value);
                    _visibleRenderers.Remove(currentNode);
                }
                else if (nextNode == null)
                {
                    lastItemEndX = itemEndX; // This is the last visible item
                }

                currentNode = nextNode;
            }

            // 2. Add new items from queue if there's space on the right
            while (lastItemEndX <= displayWidth && _dataItems.Count > 0)
            {
                TData item = _dataItems.Dequeue();
                TRenderer renderer;
                if (_rendererPool.Count > 0)
                {
                    renderer = _rendererPool.Pop();
                    renderer.Initialize(_display, item);
                }
                else
                {
                    renderer = new TRenderer();
                    renderer.Initialize(_display, item);
                }
                renderer.Start(currentTicks, lastItemEndX, _itemDuration);
                _visibleRenderers.AddLast(renderer);
                // Puts the item back at the tail so the ticker cycles; a queue of one item shows
                // that item again and again.
                _dataItems.Enqueue(item);

                lastItemEndX = renderer.Render(y, currentTicks);
            }

            // Returns the right edge of the rightmost item, or displayWidth when nothing is
            // visible and no data is queued.
            return lastItemEndX;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Clear();
            }
        }
    }

    /// <summary>
    /// Base class for the per-item drawers used by TickerBand. A renderer may be reused for many
    /// items: Initialize binds an item, then Start sets the start tick, start x and duration.
    /// TickerBand recycles a renderer as soon as IsVisible is false, so a subclass's Render must
    /// clear it once its item has left the screen.
    /// </summary>
    public abstract class TickerRenderer<TData> : IDisposable
    {
        protected Display Display { get; private set; }
        public bool IsVisible { get; protected set; }
        public float Width { get; protected set; }
        public float Height { get; protected set; }

        // These are set by the Start method
        protected float StartX;
        protected long StartTick;
        protected long Duration;
        protected float TargetEndX;
        /// <summary>
        /// Must return the x of the item's right edge; TickerBand starts the next item there.
        /// </summary>
        public abstract float Render(float y, long currentTicks);

        public TickerRenderer() { }

        /// <summary>
        /// Called for new and for pooled renderers alike, and sets IsVisible back to true for the
        /// new item.
        /// </summary>
        public virtual void Initialize(Display display, TData item)
        {
            this.Display = display;
            IsVisible = true;
        }

        public virtual void Start(long currentTicks, float startX, long duration)
        {
            StartTick = currentTicks;
            StartX = startX;
            // The target end is fixed at twice the display width left of the origin, whatever
            // StartX is; for example, width 320 gives -640.
            TargetEndX = -2 * Display.Width;
            Duration = duration;
            IsVisible = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Holds nothing to release; subclasses that own text or brushes override this.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
