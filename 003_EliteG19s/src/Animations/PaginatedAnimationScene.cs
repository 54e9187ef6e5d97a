namespace EliteG19s.Animations;

using System.Collections.ObjectModel;
using SharpDX;
using SharpDX.Direct2D1;
using EliteG19s.Screens;

/// <summary>
/// Hosts one selectable page inside a persistent region and renders navigation indicators.
/// <para>
/// <typeparamref name="TPage"/> is the navigation-domain page identity. The hosted animation remains
/// an <see cref="AnimationScene"/>; presentation chrome is intentionally kept outside each concrete
/// page so ordinary pages, popups, and other individual animations can be reused later.
/// </para>
/// <para>
/// Implementations supply page construction and presentation policy. Page selection, navigation-domain
/// membership, touch geometry, dot geometry, and lifecycle ownership are provided by this base class.
/// Final suitability of a requested selection is decided by the supplied selection policy once and then
/// preserved until the domain changes.
/// </para>
/// </summary>
internal abstract class PaginatedAnimationScene<TPage> : AnimationScene, ILayoutBoundsAware, IContentOriginAware, IPaginatedAnimation
    where TPage : struct
{
    /// <summary>
    /// Supplies move, hit-test and dot geometry for the current page list; this class only tracks
    /// which page is selected.
    /// </summary>
    private readonly IPaginatedNavigation<TPage> navigation;
    private readonly PaginatedNavigationStyle style;
    /// <summary>
    /// Takes the requested page and the current page list and returns the page to select; the
    /// result is still checked for membership, so a page outside the list means nothing is
    /// selected.
    /// </summary>
    private readonly System.Func<TPage?, System.Collections.Generic.IReadOnlyList<TPage>, TPage?> selectionPolicy;

    private System.Func<TPage, AnimationScene> pageFactory;
    private System.Collections.Generic.IReadOnlyList<TPage> availablePages;

    private SolidColorBrush? selectedDotBrush;
    private SolidColorBrush? availableDotBrush;
    private RenderTarget? navigationResourceRenderTarget;
    private AnimationScene? pageScene;
    private bool pageStarted;
    private RectangleF panelBounds;

    private TPage? selectedPage;
    private Vector2 contentOrigin = new(0f, 0f);
    private bool hasContentOrigin;

    protected PaginatedAnimationScene(
        Display display,
        System.Collections.Generic.IReadOnlyList<TPage> availablePages,
        TPage? selectedPage,
        System.Func<TPage?, System.Collections.Generic.IReadOnlyList<TPage>, TPage?> selectionPolicy,
        IPaginatedNavigation<TPage> navigation,
        PaginatedNavigationStyle style,
        System.Func<TPage, AnimationScene> pageFactory,
        RectangleF initialBounds)
        : base(display)
    {
        // The pages are copied so that later changes to the caller's list cannot change the
        // navigation domain. A null list becomes an empty domain.
        this.availablePages = availablePages is null ? System.Array.Empty<TPage>() : new ReadOnlyCollection<TPage>(new System.Collections.Generic.List<TPage>(availablePages));
        this.navigation = navigation ?? throw new System.ArgumentNullException(nameof(navigation));
        this.style = style ?? throw new System.ArgumentNullException(nameof(style));
        this.selectionPolicy = selectionPolicy;
        this.pageFactory = pageFactory ?? throw new System.ArgumentNullException(nameof(pageFactory));
        // This check runs after earlier fields are assigned, but it still comes before the policy
        // is invoked on the next line.
        if (selectionPolicy is null)
        {
            throw new System.ArgumentNullException(nameof(selectionPolicy));
        }
        // The policy decides once here. NormalizeSelection then drops any answer that is not among
        // the available pages.
        this.selectedPage = NormalizeSelection(selectionPolicy(selectedPage, this.availablePages));
        this.panelBounds = initialBounds;
        // The host never finishes on its own; it lives until it is stopped or disposed.
        Duration = long.MaxValue;

        // Brushes and the first page are created on the display's synchronized path, so rendering
        // cannot see a half-built scene.
        ExecuteSynchronized(() =>
        {
            EnsureNavigationResources(Display?.RenderTarget);
            CreateSelectedPage();
        });
    }

    /// <summary>Gets the active page identity.</summary>
    internal TPage? SelectedPage => selectedPage;

    /// <summary>Gets the current navigation-domain page order.</summary>
    internal System.Collections.Generic.IReadOnlyList<TPage> NavigationPages => availablePages;

    /// <summary>Gets the currently assigned navigation region.</summary>
    internal RectangleF PanelBounds => panelBounds;

    /// <summary>
    /// Gets the currently hosted selected page scene.
    /// The returned object is owned by this hosting scene.
    /// </summary>
    internal AnimationScene? SelectedPageScene => pageScene;

    /// <summary>Updates the page factory used for future page replacement.</summary>
    internal void SetPageFactory(System.Func<TPage, AnimationScene> factory)
    {
        if (factory is null)
        {
            throw new System.ArgumentNullException(nameof(factory));
        }

        // The new factory is not applied to the current page. It takes effect only at the next
        // page replacement.
        ExecuteSynchronized(() =>
        {
            pageFactory = factory;
        });
    }

    /// <inheritdoc/>
    public override void Start()
    {
        ExecuteSynchronized(() =>
        {
            base.Start();
            // The flag is set before starting the page so that ReplaceSelectedPage knows whether a
            // newly built page must be started.
            pageStarted = true;
            pageScene?.Start();
        });
    }

    /// <inheritdoc/>
    public override void Stop()
    {
        ExecuteSynchronized(() =>
        {
            // The flag is cleared before the page is stopped, so no replacement that runs
            // afterwards starts a page.
            pageStarted = false;
            pageScene?.Stop();
            base.Stop();
        });
    }

    /// <summary>Attempts to select a page without changing the navigation domain.</summary>
    internal bool TrySelectPage(TPage page)
    {
        bool changed = false;
        ExecuteSynchronized(() =>
        {
            // Pages outside the current domain are ignored, and the call returns false.
            if (!ContainsPage(page))
            {
                return;
            }

            // Reselecting the current page returns false and keeps the existing page scene instead
            // of rebuilding it.
            if (selectedPage.HasValue && EqualityComparer<TPage>.Default.Equals(selectedPage.Value, page))
            {
                return;
            }

            selectedPage = page;
            ReplaceSelectedPage();
            changed = true;
        });

        return changed;
    }

    /// <summary>
    /// Moves through the active navigation domain.
    /// Empty domains, unavailable selections, and unsuitable candidates leave the scene unchanged.
    /// </summary>
    internal bool TryMovePage(int direction)
    {
        bool changed = false;
        ExecuteSynchronized(() =>
        {
            // The navigation layout may refuse the move, for example at an edge or when the domain
            // is empty; the scene then stays unchanged.
            if (!navigation.TryMove(selectedPage, availablePages, direction, out TPage page))
            {
                return;
            }

            // Membership is checked again, so a layout that returns a page outside the domain
            // cannot select it.
            if (!ContainsPage(page))
            {
                return;
            }

            if (selectedPage.HasValue && EqualityComparer<TPage>.Default.Equals(selectedPage.Value, page))
            {
                return;
            }

            selectedPage = page;
            ReplaceSelectedPage();
            changed = true;
        });

        return changed;
    }

    // Explicit interface implementation lets animations forward commands without knowing
    // the associated navigation page identity.
    bool IPaginatedAnimation.TryMovePage(int direction) => TryMovePage(direction);

    /// <summary>
    /// Returns the accepted page identity that would result from moving in the supplied direction.
    /// The method returns <see langword="null"/> when the navigation layout rejects the candidate.
    /// </summary>
    internal TPage? GetNextPage(int direction)
    {
        // Unlike TryMovePage, this does not check membership or equality with the current page; it
        // only reports what the layout returns.
        TPage? next = null;
        ExecuteSynchronized(() =>
        {
            if (navigation.TryMove(selectedPage, availablePages, direction, out TPage page))
            {
                next = page;
            }
        });

        return next;
    }

    /// <summary>Hit-tests the current dots against the current page domain and panel bounds.</summary>
    internal bool TryHitNavigation(int x, int y, out TPage page)
    {
        // The out value is captured inside the lambda and copied afterwards, because a lambda
        // cannot assign an out parameter.
        TPage hit = default!;
        bool result = false;

        ExecuteSynchronized(() =>
        {
            result = navigation.TryHit(panelBounds, availablePages, x, y, out hit);
        });

        page = hit;
        return result;
    }

    /// <summary>
    /// Replaces the navigation domain and asks the supplied selection policy to finalize any acceptable
    /// selection. The selected page is recreated when <paramref name="replaceSelectedPage"/> is
    /// <see langword="true"/> or the selected identity changes.
    /// </summary>
    internal void ReplacePages(System.Collections.Generic.IReadOnlyList<TPage> pages, TPage? requestedSelection = null, bool replaceSelectedPage = true)
    {
        ExecuteSynchronized(() =>
        {
            availablePages = pages is null ? System.Array.Empty<TPage>() : new ReadOnlyCollection<TPage>(new System.Collections.Generic.List<TPage>(pages));
            TPage? previous = selectedPage;
            // An explicit request takes precedence; otherwise the current selection is carried
            // into the new domain, if the policy and the membership check accept it.
            selectedPage = NormalizeSelection(selectionPolicy(requestedSelection ?? selectedPage, availablePages));
            // Equality on nullable values: going from a value to null, or from null to a value,
            // counts as a change.
            bool changed = !Equals(previous, selectedPage);

            // Passing false keeps the existing page scene when only the domain changed and the
            // selection stayed the same.
            if (replaceSelectedPage || changed)
            {
                ReplaceSelectedPage();
            }
        });
    }

    /// <summary>Updates the persistent navigation region and notifies a selected page that supports bounds.</summary>
    internal virtual void SetPanelBounds(RectangleF bounds)
    {
        ExecuteSynchronized(() =>
        {
            // The stored bounds are also used for dot geometry and hit-testing, not just for the
            // page.
            panelBounds = bounds;
            (pageScene as ILayoutBoundsAware)?.SetLayoutBounds(bounds);
        });
    }

    void ILayoutBoundsAware.SetLayoutBounds(RectangleF bounds) => SetPanelBounds(bounds);

    /// <summary>
    /// Updates the origin used for the selected page.
    /// This layer owns page chrome geometry and forwards an inset origin to the selected page.
    /// </summary>
    internal virtual void SetContentOrigin(Vector2 origin)
    {
        ExecuteSynchronized(() =>
        {
            contentOrigin = origin;
            // Until an origin has been set, pages receive none, so ForwardContentOrigin does
            // nothing.
            hasContentOrigin = true;
            ForwardContentOrigin();
        });
    }

    void IContentOriginAware.SetContentOrigin(Vector2 origin) => SetContentOrigin(origin);

    /// <summary>
    /// This layer owns page navigation, and it does not decide individual page-activation semantics.
    /// Pages that implement mouse behavior receive movement events.
    /// </summary>
    public override bool HandleMouseMove(System.Drawing.Point location)
    {
        bool handled = false;
        ExecuteSynchronized(() =>
        {
            // Mouse movement is not sent to a page that has already finished.
            if (pageScene is not null && !pageScene.IsFinished)
            {
                handled = pageScene.HandleMouseMove(location);
            }
        });

        return handled;
    }

    /// <summary>Renders the selected page and navigation indicators.</summary>
    protected override Vector2 RenderScene(Vector2 origin, long ticksInScene)
    {
        ExecuteSynchronized(() =>
        {
            // With no display or a disposed target, nothing is drawn, but the origin is still
            // returned.
            if (Display is null || Display.RenderTarget is null || Display.RenderTarget.IsDisposed)
            {
                return;
            }

            // Brushes are rebuilt when the render target has been replaced, because Direct2D
            // brushes are tied to the target that created them.
            EnsureNavigationResources(Display.RenderTarget);
            // The page is drawn inset by the style offsets, the same amounts ForwardContentOrigin
            // adds.
            pageScene?.Render(new Vector2(origin.X + style.ContentPadding, origin.Y + style.ContentTopOffset), ticksInScene);
            RenderNavigationDots();
        });

        return origin;
    }

    /// <summary>Disposes the selected page and navigation resources owned by this hosting scene.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The page and the brushes are released under the display lock so a concurrent render
            // cannot use them after disposal.
            ExecuteSynchronized(() =>
            {
                pageScene?.Dispose();
                pageScene = null;
                selectedDotBrush?.Dispose();
                availableDotBrush?.Dispose();
                selectedDotBrush = null;
                availableDotBrush = null;
                // Clearing this reference makes the next EnsureNavigationResources rebuild the
                // brushes.
                navigationResourceRenderTarget = null;
            });
        }

        base.Dispose(disposing);
    }

    private TPage? NormalizeSelection(TPage? candidate)
    {
        if (!candidate.HasValue || !ContainsPage(candidate.Value))
        {
            return null;
        }

        return candidate;
    }

    private bool ContainsPage(TPage page)
    {
        for (int index = 0; index < availablePages.Count; index++)
        {
            if (EqualityComparer<TPage>.Default.Equals(availablePages[index], page))
            {
                return true;
            }
        }
        return false;
    }

    private void CreateSelectedPage()
    {
        if (!selectedPage.HasValue)
        {
            return;
        }

        // The factory's page receives the bounds and origin before it is started, so it never
        // renders without them.
        pageScene = pageFactory(selectedPage.Value);
        (pageScene as ILayoutBoundsAware)?.SetLayoutBounds(panelBounds);
        ForwardContentOrigin();
    }

    private void ReplaceSelectedPage()
    {
        // The old page is stopped before it is disposed; the reference is cleared so that a
        // factory exception does not leave a disposed page in place.
        pageScene?.Stop();
        pageScene?.Dispose();
        pageScene = null;

        CreateSelectedPage();
        // A new page is started only if the host is running; otherwise Start will start it later.
        if (pageScene is not null && pageStarted)
        {
            pageScene.Start();
        }
    }

    private void ForwardContentOrigin()
    {
        if (!hasContentOrigin || pageScene is not IContentOriginAware contentOriginAware)
        {
            return;
        }

        contentOriginAware.SetContentOrigin(new Vector2(
            contentOrigin.X + style.ContentPadding,
            contentOrigin.Y + style.ContentTopOffset));
    }

    private void EnsureNavigationResources(RenderTarget? renderTarget)
    {
        if (Display is null || renderTarget is null || renderTarget.IsDisposed)
        {
            return;
        }

        // Reuse the brushes only when the target is unchanged and neither brush has been disposed.
        if (ReferenceEquals(navigationResourceRenderTarget, renderTarget) &&
            selectedDotBrush is not null && !selectedDotBrush.IsDisposed &&
            availableDotBrush is not null && !availableDotBrush.IsDisposed)
        {
            return;
        }

        selectedDotBrush?.Dispose();
        availableDotBrush?.Dispose();
        selectedDotBrush = Display.CreateBrush(style.SelectedDotColor);
        availableDotBrush = Display.CreateBrush(style.AvailableDotColor);
        navigationResourceRenderTarget = renderTarget;
    }

    private void RenderNavigationDots()
    {
        if (availablePages.Count == 0 || selectedDotBrush is null || availableDotBrush is null)
        {
            return;
        }

        System.Collections.Generic.IReadOnlyList<PaginatedNavigationDot> dots = navigation.GetDots(panelBounds, availablePages);
        for (int index = 0; index < dots.Count; index++)
        {
            // Assumes the dots come in the same order as the pages; dot at index i stands for
            // availablePages[i].
            bool selected = selectedPage.HasValue && EqualityComparer<TPage>.Default.Equals(availablePages[index], selectedPage.Value);
            SolidColorBrush brush = selected ? selectedDotBrush : availableDotBrush;
            PaginatedNavigationDot dot = dots[index];
            Display.RenderTarget.FillEllipse(
                new Ellipse(dot.Center, dot.Radius, dot.Radius),
                brush);
        }
    }

    private void ExecuteSynchronized(System.Action action)
    {
        // Without a display there is nothing to synchronize against, so the action runs inline.
        if (Display is null)
        {
            action();
            return;
        }

        Display.ExecuteSynchronized(action);
    }
}
