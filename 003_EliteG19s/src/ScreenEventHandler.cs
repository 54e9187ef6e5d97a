namespace EliteG19s
{
    public delegate void ScreenEventHandler(object sender, EventArgs e);
}
