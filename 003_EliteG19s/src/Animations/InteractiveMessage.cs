/*
 * Presents a modal full-screen prompt with a header, an optional sender, a message body and a set
 * of option buttons, and reports the chosen option. The owner forwards hardware buttons, mouse
 * events and Activate calls to each unfinished InteractiveScene. The scene tracks the highlight,
 * the scroll position and the selection. On a selection it writes SelectedOption on the owner,
 * calls the owner's overridable Select hook and then the optional callback. Without dropdown mode
 * a selection ends the scene on the next frame. In dropdown mode a click on an option only records
 * it, and the Select and Cancel buttons close the scene.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

namespace EliteG19s.Animations
{
  public class InteractiveMessage : DisplayAnimation
  {
    protected class InteractiveScene : AnimationScene
    {
      private readonly InteractiveMessage msg;
      private readonly bool isDropdown;
      private readonly Action<string> onHighlight;

      private readonly DisplayText sender;
      private readonly DisplayText message;
      private readonly DisplayText header;
      private readonly DisplayText optionsText;
      private readonly AnimationButton[] options;
      private readonly AnimationButton selectButton;
      private readonly AnimationButton cancelButton;

      private readonly bool isHorizontal;
      private readonly float optionButtonWidth;

      /// <summary>
      /// Index into options, or -1 before anything is highlighted. Every use checks the range
      /// first, except ChangeHighlight, which wraps the value back into range.
      /// </summary>
      private int highlightedButton;
      private string selectedOption;
      /// <summary>
      /// First option drawn in the vertical list; optionsPerScreen caps how many rows follow it.
      /// </summary>
      private int topVisibleIndex;
      private int optionsPerScreen;

      public InteractiveScene(InteractiveMessage msg, string header, string sender, string message, string[] options, double duration, bool isDropdown, Action<string> onHighlight)
        : base(msg.Display)
      {
        this.msg = msg;
        this.isDropdown = isDropdown;
        this.onHighlight = onHighlight;

        if (sender != null)
        {
          this.sender = Display.CreateText(EliteFont.EuroCaps, FontSize.Large, sender, Display.Width - 10, float.MaxValue, TextAlignment.Leading);
        }

        this.message = Display.CreateText(EliteFont.Sintony, FontSize.Medium, message, Display.Width - 10, float.MaxValue, TextAlignment.Leading);
        this.header = Display.CreateText(EliteFont.Orbitron, FontSize.Medium, header, Display.Width - 10, float.MaxValue, TextAlignment.Leading);

        // Missing or empty options fall back to a single Respond button, so options[0] always
        // exists for the row height used in optionsPerScreen.
        if (options == null || options.Length == 0)
        {
          options = new string[] { "Respond" };
        }

        var optionLabel = isDropdown || options.Length > 3;
        if (optionLabel)
        {
          this.optionsText = Display.CreateText(EliteFont.Orbitron, FontSize.Small, "Available options:", Display.Width - 10, float.MaxValue, TextAlignment.Leading);
        }

        // Up to three options without dropdown mode sit side by side and share the width. With a
        // 320-pixel display, three buttons are 310 / 3 ≈ 103.3 wide, at x = 5, 108.3 and 211.7.
        // Otherwise each option spans the full width and the options stack vertically.
        this.isHorizontal = !isDropdown && options.Length <= 3;
        this.optionButtonWidth = this.isHorizontal ? (Display.Width - 10f) / options.Length : Display.Width - 10f;
        this.options = new AnimationButton[options.Length];

        // These positions are only a starting point, because RenderScene assigns each visible
        // option's Position again on every frame.
        var optionVector = new Vector2(5, 40 + this.message.Metrics.Height + (this.sender?.Metrics.Height ?? 0) + this.header.Metrics.Height);
        if (optionLabel)
        {
          optionVector.Y += this.optionsText.Metrics.Height;
        }
        var optionY = optionVector.Y;

        for (var t = 0; t < options.Length; t++)
        {
          var ox = this.isHorizontal ? 5 + (t * optionButtonWidth) : optionVector.X;
          this.options[t] = new AnimationButton(Display, options[t], this.optionButtonWidth, new Vector2(ox, optionVector.Y));
          if (!this.isHorizontal)
          {
            optionVector.Y += this.options[t].Height + 4;
          }
        }

        var buttonVector = new Vector2(5, ScreenHeight - 50);
        var buttonWidth = Display.Width / 3f;

        this.selectButton = new AnimationButton(Display, "Select", buttonWidth, new Vector2(buttonVector.X, buttonVector.Y));
        this.cancelButton = new AnimationButton(Display, "Cancel", buttonWidth, new Vector2(Display.Width - buttonWidth - buttonVector.X, buttonVector.Y));

        // In vertical mode this is how many option heights fit below the top of the list, minus
        // two. For example, ScreenHeight 240, optionY 100 and height 20 give 100 / 20 - 2 = 3. A
        // result of zero or less makes the render loop draw no options.
        this.optionsPerScreen = this.isHorizontal ? options.Length : (int)((ScreenHeight - 40 - optionY) / this.options[0].Height) - 2;
        this.highlightedButton = -1;

        SetDurationInSeconds(duration);
      }

      protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
      {
        // A non-dropdown selection ends the scene here, on the frame after it was made; the
        // current frame is still drawn.
        if (this.selectedOption != null && !isDropdown)
        {
          this.IsFinished = true;
        }

        // The layout stacks from top to bottom: the header centered at y = 5, then the sender, the
        // message, the optional label and the options. Each item advances vector.Y by its height
        // plus a gap.
        vector = new Vector2((ScreenWidth - this.header.Metrics.Width) / 2, 5);
        this.header.Draw(vector, this.Display.GetBrush(EliteBrush.Yellow));
        vector.X = 5;
        vector.Y += this.header.Metrics.Height + 10;

        if (this.sender != null)
        {
          this.sender.Draw(vector, this.Display.GetBrush(EliteBrush.LightBlue));
          vector.Y += this.sender.Metrics.Height + 5;
        }

        this.message.Draw(vector, this.Display.GetBrush(EliteBrush.Orange));
        vector.Y += this.message.Metrics.Height + 10;

        if (this.optionsText != null)
        {
          this.optionsText.Draw(vector, this.Display.GetBrush(EliteBrush.Orange));
          vector.Y += this.optionsText.Metrics.Height + 5;
        }

        if (this.isHorizontal)
        {
          for (var t = 0; t < this.options.Length; t++)
          {
            this.options[t].Position = new Vector2(5 + (t * optionButtonWidth), vector.Y);
            this.options[t].Draw();
          }
        }
        else
        {
          // Only the window starting at topVisibleIndex is drawn, at most optionsPerScreen rows.
          // Near the end of the list it may hold fewer rows.
          for (var t = this.topVisibleIndex; t < this.options.Length && (t - this.topVisibleIndex) < this.optionsPerScreen; t++)
          {
            this.options[t].Position = vector;
            this.options[t].Draw();
            vector.Y += this.options[t].Height + 4;
          }
        }

        if (isDropdown)
        {
          this.selectButton.Draw();
          this.cancelButton.Draw();
        }

        if (this.Display.SpeechAnimation != null)
        {
          // The speech animation is given absolute ticks, the scene's start plus the offset within
          // the scene.
          this.Display.SpeechAnimation.Render(Vector2.Zero, ticksInScene + this.StartTicks);
        }

        return vector;
      }

      /// <summary>
      /// Returns true when the press only moved the highlight. MENU and any other button end the
      /// scene and return false. MENU first selects the highlighted option if there is one, while
      /// other buttons leave without selecting. OK moves the highlight forward, like RIGHT and
      /// DOWN.
      /// </summary>
      public virtual bool OnButton(Calbelia.CalbeliaButtons button)
      {
        switch (button)
        {
          case Calbelia.CalbeliaButtons.LEFT:
          case Calbelia.CalbeliaButtons.UP:
          {
            this.ChangeHighlight(-1);
          }
          break;

          case Calbelia.CalbeliaButtons.RIGHT:
          case Calbelia.CalbeliaButtons.DOWN:
          case Calbelia.CalbeliaButtons.OK:
          {
            this.ChangeHighlight(1);
          }
          break;

          case Calbelia.CalbeliaButtons.MENU:
          {
            if (this.highlightedButton >= 0 && this.highlightedButton < this.options.Length)
            {
              this.SelectButton(options[this.highlightedButton]);
            }

            this.IsFinished = true;
            return false;
          }

          default:
          {
            this.IsFinished = true;
            return false;
          }
        }

        return true;
      }

      /// <summary>
      /// A null or empty option cancels: the owner's SelectedOption is cleared and its hook
      /// receives null. Otherwise the first option that matches case-insensitively is highlighted
      /// and selected, and text with no match changes nothing. A successful selection does not
      /// finish the scene here; RenderScene does that for non-dropdown prompts.
      /// </summary>
      public void Select(string option)
      {
        if (string.IsNullOrEmpty(option))
        {
          this.msg.SelectedOption = null;
          this.msg.Select(null);
          this.IsFinished = true;
          System.Diagnostics.Trace.TraceInformation("Selected CANCEL");
          return;
        }

        for (var t = 0; t < this.options.Length; t++)
        {
          if (this.options[t].Option.Equals(option, StringComparison.OrdinalIgnoreCase))
          {
            this.highlightedButton = t;
            this.SelectButton(options[this.highlightedButton]);
            return;
          }
        }
      }

      /// <summary>
      /// The owner's SelectedOption is set before its Select hook runs, so an override can already
      /// read it. The callback runs last, with the same option.
      /// </summary>
      private void SelectButton(AnimationButton button)
      {
        this.selectedOption = button.Option;
        this.msg.SelectedOption = this.selectedOption;
        this.msg.Select(this.selectedOption);
        if (this.onHighlight != null)
        {
          this.onHighlight(this.selectedOption);
        }
      }

      /// <summary>
      /// Works as hover tracking. Only options on screen are hit-tested (all of them in horizontal
      /// mode), and each option's highlight is set to whether it was hit, so a hit moves the
      /// highlight. The Select and Cancel buttons light up only in dropdown mode and only when no
      /// option was hit. If nothing was hit, the last highlighted option stays lit. The event is
      /// always reported as handled.
      /// </summary>
      public bool HandleMouseDown(int x, int y)
      {
        var sink = false;
        for (var t = 0; t < this.options.Length; t++)
        {
          var hit = (this.isHorizontal || (t >= this.topVisibleIndex && t - this.topVisibleIndex < this.optionsPerScreen)) && this.options[t].IsHit(x, y);
          sink = sink || hit;
          this.options[t].IsHighlighted = hit;

          if (hit)
          {
            this.highlightedButton = t;
          }
        }

        this.selectButton.IsHighlighted = !sink && this.isDropdown && this.selectButton.IsHit(x, y);
        this.cancelButton.IsHighlighted = !sink && this.isDropdown && this.cancelButton.IsHit(x, y);

        if (!sink && this.highlightedButton >= 0 && this.highlightedButton < this.options.Length)
        {
          this.options[this.highlightedButton].IsHighlighted = true;
        }

        return true;
      }

      public bool HandleMouseUp(int x, int y)
      {
        return false;
      }

      /// <summary>
      /// Checks run in this order: Cancel, then Select with a valid highlight, then an option that
      /// is both under the pointer and already highlighted by the mouse-down. A Select click with
      /// nothing highlighted falls through to the option check.
      /// </summary>
      public bool HandleMouseClick(int x, int y)
      {
        if (this.isDropdown && this.cancelButton.IsHit(x, y))
        {
          this.msg.SelectedOption = null;
          this.msg.Select(null);
          this.IsFinished = true;
          System.Diagnostics.Trace.TraceInformation("Selected CANCEL");
          return true;
        }

        if (this.isDropdown && this.selectButton.IsHit(x, y))
        {
          // Select records the highlighted option through SelectButton and closes the dropdown.
          if (this.highlightedButton >= 0 && this.highlightedButton < this.options.Length)
          {
            this.SelectButton(this.options[this.highlightedButton]);
            this.IsFinished = true;
            return true;
          }
        }

        foreach (var button in this.options)
        {
          if (button.IsHit(x, y) && button.IsHighlighted)
          {
            this.Select(button.Option);
            return true;
          }
        }

        return false;
      }

      /// <summary>
      /// Scrolls by a third of a screen, opposite to the wheel's sign, and wraps around the list.
      /// For example, optionsPerScreen 9, delta +120, top 1 and 10 options give a step of -3, then
      /// (1 - 3) % 10 = -2, plus 10 gives 8. With fewer than three rows per screen the step is 0.
      /// </summary>
      public bool HandleMouseWheel(int delta, int x, int y, Keys modifiers)
      {
        delta = Math.Sign(-delta) * optionsPerScreen / 3;
        var top = (this.topVisibleIndex + delta) % options.Length;
        if (top < 0)
        {
          top += options.Length;
        }

        this.topVisibleIndex = top;
        return true;
      }

      /// <summary>
      /// The highlight wraps past either end, so -1 from index 0 lands on the last option. A first
      /// call from -1 with delta -1 gives -2, which also wraps to the last option. The scroll
      /// window is then centered on the highlight and clamped to 0..Length-1: 10 options, 6 per
      /// screen and highlight 7 give a top of 7 - 3 = 4.
      /// </summary>
      public void ChangeHighlight(int delta)
      {
        if (this.highlightedButton >= 0 && this.highlightedButton < this.options.Length)
        {
          this.options[this.highlightedButton].IsHighlighted = false;
        }

        this.highlightedButton += delta;
        if (this.highlightedButton >= this.options.Length)
        {
          this.highlightedButton = 0;
        }

        if (this.highlightedButton < 0)
        {
          this.highlightedButton = this.options.Length - 1;
        }

        this.options[this.highlightedButton].IsHighlighted = true;
        this.topVisibleIndex = Math.Max(0, Math.Min(this.options.Length - 1, this.highlightedButton - (this.optionsPerScreen / 2)));
      }

      protected override void Dispose(bool disposing)
      {
        // Marking the scene finished first stops the owner from forwarding any more input to it.
        if (disposing)
        {
          this.IsFinished = true;
          this.sender?.Dispose();
          this.message?.Dispose();
          this.header?.Dispose();
          this.optionsText?.Dispose();
          for (var t = 0; t < this.options.Length; t++)
          {
            this.options[t].Dispose();
          }

          this.selectButton.Dispose();
          this.cancelButton.Dispose();
        }

        base.Dispose(disposing);
      }
    }

    public string SelectedOption { get; set; }

    public InteractiveMessage(Display display, string header, string sender, string message, string[] options, double duration, bool isDropdown = false, Action<string> OnHighlight = null)
      : base(display)
    {
      this.IsModal = true;
      this.IsFullScreen = true;
      var scene = new InteractiveScene(this, header, sender, message, options, duration, isDropdown, OnHighlight);
      this.Scenes.Add(scene);
    }

    public override bool OnButton(Calbelia.CalbeliaButtons button)
    {
      var consumed = false;
      // The || short-circuits, so once one scene consumes the input, later scenes are not called.
      foreach (var scene in this.Scenes.OfType<InteractiveScene>().Where(s => !s.IsFinished))
      {
        consumed = consumed || scene.OnButton(button);
      }

      return consumed;
    }

    public override bool HandleMouseDown(int x, int y)
    {
      var consumed = false;
      foreach (var scene in this.Scenes.OfType<InteractiveScene>().Where(s => !s.IsFinished))
      {
        consumed = consumed || scene.HandleMouseDown(x, y);
      }

      return consumed;
    }

    public override bool HandleMouseUp(int x, int y)
    {
      var consumed = false;
      foreach (var scene in this.Scenes.OfType<InteractiveScene>().Where(s => !s.IsFinished))
      {
        consumed = consumed || scene.HandleMouseUp(x, y);
      }

      return consumed;
    }

    public override bool HandleMouseClick(int x, int y)
    {
      var consumed = false;
      foreach (var scene in this.Scenes.OfType<InteractiveScene>().Where(s => !s.IsFinished))
      {
        consumed = consumed || scene.HandleMouseClick(x, y);
      }

      return consumed;
    }

    public override bool HandleMouseWheel(int delta, System.Drawing.Point location, Keys modifiers)
    {
      var consumed = false;
      foreach (var scene in this.Scenes.OfType<InteractiveScene>().Where(s => !s.IsFinished))
      {
        consumed = consumed || scene.HandleMouseWheel(delta, location.X, location.Y, modifiers);
      }

      return consumed;
    }

    /// <summary>
    /// Hook for subclasses, called with the chosen option, or with null on cancel. The base version
    /// does nothing.
    /// </summary>
    protected virtual void Select(string option)
    {
    }

    /// <summary>
    /// Lets other code choose an option by its text, or cancel with null or empty, just as the user
    /// could.
    /// </summary>
    public void Activate(string option)
    {
      foreach (var scene in this.Scenes.OfType<InteractiveScene>().Where(s => !s.IsFinished))
      {
        scene.Select(option);
      }
    }
  }
}
